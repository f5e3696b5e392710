/*
 * Exercises /fiscal/imprimir, /fiscal/estado and /fiscal/reporte on the shared test server with
 * the "simulador" brand. Bodies are built from anonymous objects serialized to JSON. Every reply
 * is expected to be HTTP 200, and rejections show up as an "error" field in the body. Each test
 * uses its own machine serial, because numbering and counters are kept per machine and persist for
 * the whole run.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RalveLor.Impresion.Tests
{
    public class FiscalTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, and each one reuses the already started shared
        /// server.
        /// </summary>
        readonly int puerto = Entorno.ServidorDePrueba();

        Dictionary<string, object> Pedir(string ruta, object cuerpo)
        {
            Respuesta r = Entorno.Pedir(puerto, "POST", ruta, Entorno.ORIGEN, Entorno.Json(cuerpo));
            Assert.Equal(200, r.estado);
            return r.Json();
        }

        static object Maquina(string serial) { return new { marca = "simulador", serial = serial }; }

        static object Renglon(double cantidad, int grupo) { return new { cantidad = cantidad, precio = 10.5, grupo_fiscal = grupo, descuento_pct = 0 }; }

        Dictionary<string, object> Documento(string serial, string tipo, string id, object referencia = null)
        {
            // One line of quantity 2 in fiscal group 1. referencia stays null except for credit
            // notes.
            return Pedir("/fiscal/imprimir", new { impresora = Maquina(serial), carga = new { tipo = tipo, documento_id = id, renglones = new[] { Renglon(2, 1) }, referencia = referencia } });
        }

        [Fact]
        public void Factura_numerada_por_maquina_y_una_vez_por_documento()
        {
            Dictionary<string, object> r = Documento("fac-1", "factura", "F-1");
            Assert.Equal(true, r["ok"]);
            // The serial comes back upper-cased, "fac-1" to "FAC-1", so the retry below with
            // "FAC-1" hits the same machine.
            Assert.Equal("FAC-1", r["serial"]);
            Assert.Equal("00000001", r["numero_fiscal"]);
            // Same machine, type and documento_id as before, so the stored number comes back and
            // no new one is issued.
            Assert.Equal("00000001", Documento("FAC-1", "factura", "F-1")["numero_fiscal"]);   // reintento
            Assert.Equal("00000002", Documento("fac-1", "factura", "F-2")["numero_fiscal"]);
            // A different serial has its own counter and starts again at 1.
            Assert.Equal("00000001", Documento("fac-2", "factura", "F-2")["numero_fiscal"]);   // otra máquina
            // Without documento_id there is nothing to match, so each request takes the next
            // number.
            Assert.Equal("00000003", Documento("fac-1", "factura", null)["numero_fiscal"]);     // sin documento_id, cada uno se imprime
            Assert.Equal("00000004", Documento("fac-1", "factura", null)["numero_fiscal"]);

            Dictionary<string, object> e = Pedir("/fiscal/estado", new { impresora = Maquina("fac-1") });
            // The state reports the last number per document type, null while no credit note
            // exists, and the Z counter, which stays at 1 until a Z report is run.
            Assert.Equal("00000004", e["ultima_factura"]);
            Assert.Null(e["ultima_nota_credito"]);
            Assert.Equal("00000001", e["z"]);
        }

        [Fact]
        public void Nota_de_credito_exige_la_factura_original_de_la_misma_maquina()
        {
            // The first request has no referencia. The second references an invoice from another
            // serial. Only the third, whose serial matches, is accepted.
            Assert.Contains("exige el número fiscal", (string)Documento("nc-1", "nota_credito", "N-1")["error"]);
            Assert.Contains("otra máquina", (string)Documento("nc-1", "nota_credito", "N-1", new { numero_fiscal = "00000001", serial = "OTRA" })["error"]);
            Dictionary<string, object> r = Documento("nc-1", "nota_credito", "N-1", new { numero_fiscal = "00000001", serial = "nc-1" });
            // Credit notes are numbered apart from invoices, so the first one is 1.
            Assert.Equal("00000001", r["numero_fiscal"]);
            Assert.Equal("nota_credito", r["tipo"]);
            Assert.Equal("00000001", Pedir("/fiscal/estado", new { impresora = Maquina("nc-1") })["ultima_nota_credito"]);
        }

        [Fact]
        public void Documento_invalido_o_sin_maquina_no_se_imprime()
        {
            // Sends any machine and payload and returns only the error text.
            System.Func<object, object, string> error = (maquina, carga) => (string)Pedir("/fiscal/imprimir", new { impresora = maquina, carga = carga })["error"];
            object m = Maquina("inv-1");
            Assert.Contains("no soportado", error(m, new { tipo = "recibo", renglones = new[] { Renglon(1, 1) } }));
            Assert.Contains("no tiene renglones", error(m, new { tipo = "factura", renglones = new object[0] }));
            // The rejected group value is echoed in the message.
            Assert.Contains("Grupo fiscal inválido (6)", error(m, new { tipo = "factura", renglones = new[] { Renglon(1, 6) } }));
            // Quantity 0 is rejected as an invalid line.
            Assert.Contains("Renglón inválido", error(m, new { tipo = "factura", renglones = new[] { Renglon(0, 1) } }));
            Assert.Contains("Falta el documento", error(m, null));
            // A brand without a serial is refused.
            Assert.Contains("Falta la máquina fiscal", error(new { marca = "simulador" }, new { tipo = "factura", renglones = new[] { Renglon(1, 1) } }));
            Assert.Contains("Bematech aún no está disponible", error(new { marca = "bematech", serial = "B1" }, new { tipo = "factura", renglones = new[] { Renglon(1, 1) } }));
            // None of the rejected documents used up a number for this machine.
            Assert.Null(Pedir("/fiscal/estado", new { impresora = m })["ultima_factura"]);
        }

        [Fact]
        public void Con_un_archivo_de_datos_ilegible_no_se_imprime_ni_se_pierde()
        {
            // The printed-documents register is keyed "SERIAL|tipo|id" (see the truncated sample),
            // and each simulated machine has its own counters file named after the upper-cased
            // serial.
            string registro = Path.Combine(Fiscal.CarpetaDatos(), "fiscal_impresos.json");
            string contadores = Path.Combine(Fiscal.CarpetaDatos(), "fiscal_sim_ILEG-1.json");
            Assert.Equal("00000001", Documento("ileg-1", "factura", "I-1")["numero_fiscal"]);
            string guardado = File.ReadAllText(registro), truncado = "{\"ILEG-1|factura|I-1\":{\"numero_fiscal\":\"0000";
            try
            {
                // Writes a cut-off JSON text in place of the register. The finally block puts the
                // saved content back so later tests still read a valid register.
                File.WriteAllText(registro, truncado);
                Assert.Contains("No se pudo leer el registro", (string)Documento("ileg-1", "factura", "I-1")["error"]);
                // The unreadable register is left exactly as it was, not overwritten.
                Assert.Equal(truncado, File.ReadAllText(registro));
            }
            finally { File.WriteAllText(registro, guardado); }

            // This serial is used by no other test, so the corrupt counters file is left behind. A
            // new documento_id gets past the register, so the counters must be read.
            File.WriteAllText(contadores, "{\"facturas\":1,\"no");
            Assert.Contains("No se pudieron leer los contadores", (string)Documento("ileg-1", "factura", "I-2")["error"]);
        }

        [Fact]
        public void Reporte_X_lee_y_Z_cierra_el_dia()
        {
            object m = Maquina("rep-1");
            // An X report returns the current Z number without advancing it. A Z report returns 1
            // and moves the state to 2.
            Assert.Equal("00000001", Pedir("/fiscal/reporte", new { impresora = m, tipo = "X" })["z"]);
            Dictionary<string, object> z = Pedir("/fiscal/reporte", new { impresora = m, tipo = "Z" });
            Assert.Equal("00000001", z["z"]);
            Assert.Equal("Z", z["tipo"]);
            Assert.Equal("00000002", Pedir("/fiscal/estado", new { impresora = m })["z"]);
            Assert.Contains("Reporte desconocido", (string)Pedir("/fiscal/reporte", new { impresora = m, tipo = "Y" })["error"]);
            // Brands other than the simulator are refused for reports as well.
            Assert.Contains("aún no está disponible", (string)Pedir("/fiscal/reporte", new { impresora = new { marca = "hka" }, tipo = "X" })["error"]);
        }
    }
}
