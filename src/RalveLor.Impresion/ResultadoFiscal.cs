using System.Collections.Generic;

namespace RalveLor.Impresion
{
    // Resposta que l'agent torna: tots els camps a nivell superior, el mateix per a imprimir, reporte i estado.
    public class ResultadoFiscal
    {
        public bool ok;
        public string serial;
        public string numero_fiscal;          // factura/nota de crédito correlativa
        public string z;                      // Z fiscal correlativa
        public string error;
        public string fecha;                  // fecha/hora de la máquina
        public string ultima_factura;
        public string ultima_nota_credito;
        public string tipo;                   // tipo de documento o reporte
        /// <summary>
        /// Every key is always present, nulls included, so clients get the same shape for every
        /// route.
        /// </summary>
        public Dictionary<string, object> ADiccionario()
        {
            var d = new Dictionary<string, object>();
            d["ok"] = ok;
            d["serial"] = serial;
            d["numero_fiscal"] = numero_fiscal;
            d["z"] = z;
            d["error"] = error;
            d["fecha"] = fecha;
            d["ultima_factura"] = ultima_factura;
            d["ultima_nota_credito"] = ultima_nota_credito;
            d["tipo"] = tipo;
            return d;
        }
        /// <summary>
        /// Only ok and error are set, and all other fields stay null.
        /// </summary>
        public static ResultadoFiscal Falla(string msg) { return new ResultadoFiscal { ok = false, error = msg }; }
    }
}
