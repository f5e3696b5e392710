/*
 * Builds the target machine from the request's impresora object. It also supplies Txt, which the
 * fiscal code uses to read optional fields from deserialized JSON maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalveLor.Impresion
{
    // Màquina fiscal indicada a la sol·licitud (marca, model, serial i port).
    public class Maquina
    {
        public string marca;   // controlador: simulador, hka, bematech, rigaz
        public string modelo;
        public string serial;
        public string puerto;
        public Dictionary<string, object> config = new Dictionary<string, object>();

        public static Maquina De(object o)
        {
            var d = o as Dictionary<string, object>;
            var m = new Maquina();
            // Anything that is not a JSON object yields a machine with all fields null.
            if (d == null) return m;
            m.marca = Txt(d, "marca");
            m.modelo = Txt(d, "modelo");
            // Upper-cased so that later serial comparisons and simulator file names do not depend
            // on case; a missing serial becomes "".
            m.serial = (Txt(d, "serial") ?? "").ToUpperInvariant();
            m.puerto = Txt(d, "puerto");
            object c;
            if (d.TryGetValue("config", out c) && c is Dictionary<string, object>) m.config = (Dictionary<string, object>)c;
            return m;
        }

        public static string Txt(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key and a null value both give null. Other values are formatted with the
            // invariant culture, so 12.5 becomes "12.5".
            if (!d.TryGetValue(k, out v) || v == null) return null;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
