/*
 * Turns a JSON request into a fiscal result. Atender reads the machine and the payload, picks a
 * controller by brand through Controlador, and under one process-wide lock prints, runs an X or Z
 * report or queries status, then serializes a ResultadoFiscal back. Prints that carry a
 * documento_id go through ImprimirUnaVez, which keeps a JSON record of printed documents so that a
 * repeated request returns the stored result instead of printing again. Only the simulator brand
 * does any work: it keeps invoice, credit-note and Z counters per serial in JSON files in the same
 * data folder, and every other brand answers with a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RalveLor.Impresion
{
    /// <summary>
    /// Each operation returns a ResultadoFiscal, with ok=false and an error for refusals. Simulador
    /// can also throw while reading its counter file, and Atender catches that.
    /// </summary>
    public interface IFiscal
    {
        ResultadoFiscal Imprimir(Maquina m, Dictionary<string, object> carga);
        ResultadoFiscal Reporte(Maquina m, string tipo);
        ResultadoFiscal Estado(Maquina m);
    }

    // Un controlador per marca. Les operacions fiscals es serialitzen amb un únic bloqueig.
    public static class Fiscal
    {
        /// <summary>
        /// Shared by every Atender call, so in this process only one controller operation and one
        /// read-modify-write of the printed-documents or counter files runs at a time.
        /// </summary>
        static readonly object cerrojo = new object();

        public static IFiscal Controlador(Maquina m)
        {
            // The brand is compared case-insensitively. A null brand becomes "" and falls to the
            // default branch, where it is reported as "desconocida". A new controller is built for
            // each request, so no controller object keeps state between calls.
            switch ((m.marca ?? "").ToLowerInvariant())
            {
                case "simulador": return new Simulador();
                case "hka": return new Pendiente("The Factory / HKA");
                case "bematech": return new Pendiente("Bematech");
                case "rigaz": return new Pendiente("Rigaz");
                default: return new Pendiente(m.marca ?? "desconocida");
            }
        }

        /// <summary>
        /// Called before every file access, so callers can write into the folder directly;
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        public static string CarpetaDatos()
        {
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CymeDor");
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        // Cos JSON -> resultat fiscal. Torna el JSON de resposta.
        public static string Atender(string ruta, string cuerpo)
        {
            // MaxJsonLength is raised to int.MaxValue so large documents are not rejected by the
            // serializer's default length limit.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // A body that deserializes to null, such as the literal null, becomes an empty map and
            // therefore an empty Maquina.
            var o = ser.Deserialize<Dictionary<string, object>>(cuerpo) ?? new Dictionary<string, object>();
            object obj;
            // Maquina.De accepts a missing or non-object impresora and returns a machine whose
            // serial is "".
            var m = Maquina.De(o.TryGetValue("impresora", out obj) ? obj : null);
            // Sense serial no s'imprimeix a cap màquina: es rebutja.
            if (ruta == "/fiscal/imprimir" && string.IsNullOrEmpty(m.serial))
                return ser.Serialize(ResultadoFiscal.Falla("Falta la máquina fiscal en la solicitud.").ADiccionario());

            ResultadoFiscal r;
            lock (cerrojo)
            {
                // Any exception from the controller ends up in the catch below as ok=false with
                // the exception message, for example a counter file that cannot be read or a
                // document line missing a key.
                try
                {
                var c = Controlador(m);
                if (ruta == "/fiscal/imprimir")
                {
                    var carga = o.TryGetValue("carga", out obj) ? obj as Dictionary<string, object> : null;
                    // A carga that is missing or is not a JSON object fails without reaching the
                    // controller.
                    r = carga == null ? ResultadoFiscal.Falla("Falta el documento a imprimir.") : ImprimirUnaVez(c, m, carga);
                }
                else if (ruta == "/fiscal/reporte")
                {
                    // Defaults to an X report when tipo is absent. A null tipo becomes "", which
                    // the simulator rejects as an unknown report.
                    r = c.Reporte(m, o.TryGetValue("tipo", out obj) ? Convert.ToString(obj) : "X");
                }
                else
                {
                    // Every other route, including an unrecognised one, is answered as a status
                    // query.
                    r = c.Estado(m);
                }
                // Si l'agent ha connectat una altra màquina, no torna resultat de "la" unidad
                if (r.ok && !string.IsNullOrEmpty(m.serial) && !string.IsNullOrEmpty(r.serial) &&
                    !string.Equals(r.serial, m.serial, StringComparison.OrdinalIgnoreCase))
                    r = ResultadoFiscal.Falla("El serial de la máquina conectada (" + r.serial + ") no coincide con el configurado (" + m.serial + ").");
                }
                catch (Exception e) { r = ResultadoFiscal.Falla(e.Message); }
            }
            return ser.Serialize(r.ADiccionario());
        }

        // Una impresión fiscal por máquina/documento aunque se reintente; sin documento_id no hay reintento que reconocer.
        static ResultadoFiscal ImprimirUnaVez(IFiscal c, Maquina m, Dictionary<string, object> carga)
        {
            // Without documento_id the print goes straight to the controller and is not recorded.
            if (string.IsNullOrEmpty(Maquina.Txt(carga, "documento_id"))) return c.Imprimir(m, carga);
            // Key example: serial SIM-COM3, tipo factura, documento_id 17 gives
            // "SIM-COM3|factura|17". The same id under another tipo or machine counts as a
            // different document.
            string idem = m.serial + "|" + Maquina.Txt(carga, "tipo") + "|" + Maquina.Txt(carga, "documento_id");
            string archivo = Path.Combine(CarpetaDatos(), "fiscal_impresos.json");
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            var mapa = new Dictionary<string, object>();
            // If the record cannot be read, nothing is printed and the read error is returned.
            try { if (File.Exists(archivo)) mapa = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(archivo, Encoding.UTF8)); } catch (Exception e) { return ResultadoFiscal.Falla("No se pudo leer el registro de documentos impresos: " + e.Message); }
            object previo;
            // A match returns the stored serial, number, Z and date with ok=true, without calling
            // the controller. tipo and the ultima_* fields are not part of this reply.
            if (mapa.TryGetValue(idem, out previo) && previo is Dictionary<string, object>)
            {
                var p = (Dictionary<string, object>)previo;
                return new ResultadoFiscal {
                    ok = true,
                    serial = Maquina.Txt(p, "serial"),
                    numero_fiscal = Maquina.Txt(p, "numero_fiscal"),
                    z = Maquina.Txt(p, "z"),
                    fecha = Maquina.Txt(p, "fecha")
                };
            }
            var r = c.Imprimir(m, carga);
            // Only a successful print that produced a fiscal number is recorded, so a failed
            // attempt prints again when it is retried.
            if (r.ok && !string.IsNullOrEmpty(r.numero_fiscal))
            {
                mapa[idem] = r.ADiccionario();
                // A failed write is ignored. The print result is still returned, but the document
                // stays unrecorded.
                try { File.WriteAllText(archivo, ser.Serialize(mapa), Encoding.UTF8); } catch { }
            }
            return r;
        }
    }

    // Marca amb protocol pendent: totes les operacions fallen i mai s'atribueix una impressió.
    public class Pendiente : IFiscal
    {
        readonly string marca;
        public Pendiente(string marca) { this.marca = marca; }
        /// <summary>
        /// Every operation of an unsupported brand returns this same failure naming the brand.
        /// </summary>
        ResultadoFiscal No() { return ResultadoFiscal.Falla("El controlador de la marca " + marca + " aún no está disponible en este agente."); }
        public ResultadoFiscal Imprimir(Maquina m, Dictionary<string, object> carga) { return No(); }
        public ResultadoFiscal Reporte(Maquina m, string tipo) { return No(); }
        public ResultadoFiscal Estado(Maquina m) { return No(); }
    }

    // Controlador de proves: 8 digits justificats a dreta per document,
    // serial de la màquina, Z = última Z + 1.
    public class Simulador : IFiscal
    {
        /// <summary>
        /// Persisted as JSON with fields facturas, notas and z. Each counter holds the last number
        /// issued and starts at zero when the machine has no file.
        /// </summary>
        class Contadores { public long facturas, notas, z; }

        static string Serial(Maquina m)
        {
            if (!string.IsNullOrEmpty(m.serial)) return m.serial;
            // Port example: "COM3" gives "SIM-COM3", "/dev/ttyS0" gives "SIM-DEVTTYS0", and an
            // empty port gives "SIM-0001".
            string puerto = (m.puerto ?? "").ToUpperInvariant().Replace("/", "").Replace("\\", "").Replace(":", "").Replace(".", "");
            return "SIM-" + (puerto.Length > 0 ? puerto : "0001");
        }
        static string Archivo(Maquina m)
        {
            // The trailing separator is trimmed so the folder compares equal to the
            // GetDirectoryName result below.
            string carpeta = Path.GetFullPath(Fiscal.CarpetaDatos()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string archivo = Path.GetFullPath(Path.Combine(carpeta, "fiscal_sim_" + Serial(m) + ".json"));
            // Rejects any serial that would place the file outside the data folder, such as one
            // containing a directory separator.
            if (!string.Equals(Path.GetDirectoryName(archivo), carpeta, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Serial de máquina inválido: " + Serial(m));
            return archivo;
        }
        static Contadores Leer(Maquina m)
        {
            try
            {
                // Any error here, including the ArgumentException from Archivo, is rethrown as an
                // IOException.
                string archivo = Archivo(m);
                if (File.Exists(archivo))
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Contadores>(File.ReadAllText(archivo, Encoding.UTF8));
            }
            catch (Exception e) { throw new IOException("No se pudieron leer los contadores de la máquina: " + e.Message, e); }
            // With no file yet, all counters start at zero.
            return new Contadores();
        }
        static void Guardar(Maquina m, Contadores e)
        {
            File.WriteAllText(Archivo(m), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e), Encoding.UTF8);
        }
        /// <summary>
        /// Pads to eight digits, so 42 becomes "00000042".
        /// </summary>
        static string Num(long n) { return n.ToString("D8", CultureInfo.InvariantCulture); }
        static double Dbl(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Uses local time with no zone offset.
        /// </summary>
        static string Ahora() { return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The reported Z is the one still open (last Z + 1). The ultima_* fields stay null until
        /// the first document of that kind is issued.
        /// </summary>
        ResultadoFiscal Base(Maquina m, Contadores e)
        {
            return new ResultadoFiscal {
                ok = true,
                serial = Serial(m),
                fecha = Ahora(),
                z = Num(e.z + 1),
                ultima_factura = e.facturas > 0 ? Num(e.facturas) : null,
                ultima_nota_credito = e.notas > 0 ? Num(e.notas) : null
            };
        }

        public ResultadoFiscal Estado(Maquina m) { return Base(m, Leer(m)); }

        public ResultadoFiscal Imprimir(Maquina m, Dictionary<string, object> carga)
        {
            string tipo = Maquina.Txt(carga, "tipo");
            // Only "factura" and "nota_credito" are accepted, and the comparison is
            // case-sensitive.
            if (tipo != "factura" && tipo != "nota_credito")
                return ResultadoFiscal.Falla("Tipo de documento no soportado: " + tipo);
            object o;
            // JavaScriptSerializer turns JSON arrays into ArrayList, so any other shape counts as
            // having no lines.
            var ren = carga.TryGetValue("renglones", out o) ? o as System.Collections.ArrayList : null;
            if (ren == null || ren.Count == 0) return ResultadoFiscal.Falla("El documento no tiene renglones.");
            double total = 0;
            foreach (var r in ren)
            {
                var line = r as Dictionary<string, object>;
                // A line missing cantidad, grupo_fiscal, precio or descuento_pct throws
                // KeyNotFoundException, which Atender turns into a failure.
                if (line == null || Dbl(line["cantidad"]) <= 0) return ResultadoFiscal.Falla("Renglón inválido.");
                int grupo = Convert.ToInt32(Dbl(line["grupo_fiscal"]));
                if (grupo < 0 || grupo > 5) return ResultadoFiscal.Falla("Grupo fiscal inválido (" + grupo + ").");
                // Example: cantidad 2, precio 10 and descuento_pct 5 adds 2 × 10 × 0.95 = 19.
                total += Dbl(line["cantidad"]) * Dbl(line["precio"]) * (1 - Dbl(line["descuento_pct"]) / 100.0);
            }
            if (tipo == "nota_credito")
            {
                var refd = carga.TryGetValue("referencia", out o) ? o as Dictionary<string, object> : null;
                if (refd == null || string.IsNullOrEmpty(Maquina.Txt(refd, "numero_fiscal")) || string.IsNullOrEmpty(Maquina.Txt(refd, "serial")))
                    return ResultadoFiscal.Falla("La nota de crédito exige el número fiscal y el serial de la factura original.");
                // The serial is compared case-insensitively with this machine's serial, so a
                // credit note is only issued on the machine that printed the original invoice.
                if (!string.Equals(Maquina.Txt(refd, "serial"), Serial(m), StringComparison.OrdinalIgnoreCase))
                    return ResultadoFiscal.Falla("La factura original se imprimió en otra máquina (" + Maquina.Txt(refd, "serial") + "): la nota de crédito debe hacerse en esa misma máquina.");
            }
            var cont = Leer(m);
            var r0 = Base(m, cont);
            // Base is built before the increment, so its ultima_* value for this type is replaced
            // by the new number. Example: facturas 41 produces numero_fiscal "00000042".
            if (tipo == "factura")
            {
                cont.facturas++;
                r0.numero_fiscal = Num(cont.facturas);
                r0.ultima_factura = r0.numero_fiscal;
            }
            else
            {
                cont.notas++;
                r0.numero_fiscal = Num(cont.notas);
                r0.ultima_nota_credito = r0.numero_fiscal;
            }
            r0.tipo = tipo;
            // Counters are saved only after every validation has passed, so a rejected document
            // consumes no number.
            Guardar(m, cont);
            return r0;
        }

        public ResultadoFiscal Reporte(Maquina m, string tipo)
        {
            var cont = Leer(m);
            var r = Base(m, cont);
            r.tipo = tipo;
            // A Z closes the open period. With z = 4, an X reports "00000005" and saves nothing,
            // while a Z saves 5 and reports "00000005". Any other tipo fails without saving.
            if (tipo == "Z")
            {
                cont.z++;
                Guardar(m, cont);
                r.z = Num(cont.z);
            }
            else if (tipo != "X")
                return ResultadoFiscal.Falla("Reporte desconocido (X o Z).");
            return r;
        }
    }
}
