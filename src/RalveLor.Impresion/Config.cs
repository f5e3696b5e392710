/*
 * Keeps the list of web origins allowed to call the local agent, stored as JSON under the user's
 * application-data folder. Cargar falls back to two built-in origins when the file is missing or
 * cannot be read. Guardar writes the current list back, and Permitido checks an incoming Origin
 * header against the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace RalveLor.Impresion
{
    /// <summary>
    /// Configuración del cliente: qué sitios pueden usarlo y dónde guarda el archivo.
    /// Vive en %AppData%\RalveLorImpresion\config.json
    /// </summary>
    public class Config
    {
        public List<string> origenes = new List<string>();

        public static string Carpeta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalveLorImpresion"); }
        }

        static string Archivo
        {
            get { return Path.Combine(Carpeta, "config.json"); }
        }

        public static Config Cargar()
        {
            try
            {
                // Any exception while reading or deserializing drops through to the built-in
                // defaults. The file on disk is not rewritten here.
                if (File.Exists(Archivo))
                    return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(Archivo, System.Text.Encoding.UTF8));
            }
            catch { /* config dañada: se toma la de fábrica */ }

            Config c = new Config();
            c.origenes.Add("https://app.proveedor.example");
            c.origenes.Add("https://cliente.proveedor.example");
            return c;
        }

        public void Guardar()
        {
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(Archivo, new JavaScriptSerializer().Serialize(this), System.Text.Encoding.UTF8);
        }

        public bool Permitido(string origen)
        {
            if (string.IsNullOrEmpty(origen)) return false;
            string o = origen.TrimEnd('/').ToLowerInvariant();
            foreach (string x in origenes)
                if (x.Trim().TrimEnd('/').ToLowerInvariant() == o) return true;
            return false;
        }
    }
}
