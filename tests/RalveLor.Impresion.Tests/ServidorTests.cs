/*
 * Checks the HTTP server through raw requests to the shared test server. Covered are origin
 * authorization and CORS on /estado, RSA signatures from /identidad checked against the returned
 * public key, and /imprimir producing real PDFs in the PDF queue. It also covers size limits,
 * OPTIONS preflight and unknown routes. An unauthorized origin gets reduced public data on GET
 * /estado and 403 on POST and OPTIONS.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RalveLor.Impresion.Tests
{
    public class ServidorTests
    {
        readonly int puerto = Entorno.ServidorDePrueba();

        Respuesta Pedir(string metodo, string ruta, string origen, string json)
        {
            return Entorno.Pedir(puerto, metodo, ruta, origen, json);
        }

        [Fact]
        public void Estado_solo_da_impresoras_y_equipo_al_origen_autorizado()
        {
            Dictionary<string, object> publico = Pedir("GET", "/estado", null, null).Json();
            Assert.Equal("1.4.0", publico["version"]);
            Assert.False((bool)publico["autorizado"]);
            // Without an authorized origin the reply omits the printer and MAC lists.
            Assert.False(publico.ContainsKey("impresoras") || publico.ContainsKey("macs"));
            // An origin that merely starts with the authorized one is refused, so the match is not
            // a prefix match.
            Assert.False((bool)Pedir("GET", "/estado", "https://app.proveedor.example.otro", null).Json()["autorizado"]);

            // An upper-case scheme, a trailing slash and a query string are still authorized, and
            // the CORS header echoes the origin exactly as sent.
            Respuesta r = Pedir("GET", "/estado?x=1", "HTTPS://app.proveedor.example/", null);
            Assert.Contains("Access-Control-Allow-Origin: HTTPS://app.proveedor.example/", r.cabeceras);
            Dictionary<string, object> d = r.Json();
            Assert.True((bool)d["autorizado"]);
            Assert.True((bool)d["identidad_firmada"]);
            // The PDF queue must exist and be the system default; Single throws if it appears zero
            // times or more than once.
            Dictionary<string, object> pdf = ((ArrayList)d["impresoras"]).Cast<Dictionary<string, object>>().Single(i => (string)i["nombre"] == "PDF");
            Assert.True((bool)pdf["predeterminada"]);
        }

        static byte[] Base64Url(object s)
        {
            // Base64url to standard Base64: '-' becomes '+', '_' becomes '/', then pad to a
            // multiple of 4. Length 6 gets (4 - 2) % 4 = 2 '=', and length 8 gets (4 - 0) % 4 = 0.
            string t = ((string)s).Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(t + new string('=', (4 - t.Length % 4) % 4));
        }

        [Fact]
        public void Identidad_firma_el_desafio_con_la_clave_del_equipo()
        {
            // A fresh challenge per run, so a signature could not match an earlier one.
            string desafio = "desafio-" + Guid.NewGuid();
            Dictionary<string, object> r = Pedir("POST", "/identidad", Entorno.ORIGEN, Entorno.Json(new { desafio = desafio })).Json();
            Dictionary<string, object> d = (Dictionary<string, object>)r["datos"];
            Dictionary<string, object> jwk = (Dictionary<string, object>)r["clave_publica"];
            Assert.Equal("RSA", jwk["kty"]);
            // Convert.ToString turns numbers and nulls into text, as they appear in the signed
            // string.
            Func<string, string> c = k => Convert.ToString(d[k]);
            // Rebuilds the signed text: a fixed first line, the challenge, then the data fields in
            // this order, one per line, with MAC and IP lists comma-joined. Any difference in
            // order or separators makes verification fail.
            string texto = "VZ1\n" + desafio + "\n" + c("equipo") + "\n" + c("usuario") + "\n" + string.Join(",", ((ArrayList)d["macs"]).ToArray()) + "\n"
                         + string.Join(",", ((ArrayList)d["ips"]).ToArray()) + "\n" + c("marca") + "\n" + c("modelo") + "\n" + c("id_equipo");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Base64Url(jwk["n"]), Exponent = Base64Url(jwk["e"]) });
                // RSACryptoServiceProvider verifies a PKCS#1 v1.5 signature over the SHA-256 hash
                // of the UTF-8 text.
                Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(texto), "SHA256", Convert.FromBase64String((string)r["firma"])));
            }
            // The key fingerprint is the same across requests with different challenges, so the
            // key is not made per request.
            Assert.Equal(r["huella_clave"], Pedir("POST", "/identidad", Entorno.ORIGEN, "{\"desafio\":\"otro-desafio-1\"}").Json()["huella_clave"]);

            Assert.Equal(400, Pedir("POST", "/identidad", Entorno.ORIGEN, "{\"desafio\":\"corto\"}").estado);
            // The challenge is long enough to be otherwise valid, so the 403 comes from the origin
            // alone.
            Assert.Equal(403, Pedir("POST", "/identidad", "https://otro.example", "{\"desafio\":\"abcdefghijkl12345\"}").estado);
        }

        /// <summary>
        /// An 80×40 solid red image as plain Base64 PNG.
        /// </summary>
        static string Png()
        {
            using (Bitmap b = new Bitmap(80, 40))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Red);
                b.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        [Fact]
        public void Imprimir_manda_las_hojas_a_la_impresora()
        {
            string[] antes = Entorno.Pdfs();
            // One page is plain Base64 and the other a data URL, and both must be accepted.
            Respuesta r = Pedir("POST", "/imprimir", Entorno.ORIGEN, Entorno.Json(new { impresora = "PDF", ancho_mm = 80, titulo = "dos", paginas = new[] { Png(), "data:image/png;base64," + Png() } }));
            Assert.Equal("{\"ok\":true,\"hojas\":2}", r.cuerpo);
            string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(Entorno.PdfNuevo(antes)));
            // Counts page objects in the PDF; \b keeps "/Pages" from matching.
            Assert.Equal(2, Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
        }

        [Fact]
        public void Imprimir_rechaza_lo_que_no_se_puede_imprimir()
        {
            Func<object, Respuesta> imprimir = t => Pedir("POST", "/imprimir", Entorno.ORIGEN, Entorno.Json(t));
            Respuesta r = imprimir(new { impresora = "PDF", paginas = new string[0] });
            Assert.Equal(500, r.estado);
            Assert.Contains("no trae hojas", r.cuerpo);
            // 301 pages is one more than the limit.
            Assert.Contains("máximo 300", imprimir(new { impresora = "PDF", paginas = Enumerable.Repeat(Png(), 301) }).cuerpo);
            Assert.Equal(500, imprimir(new { impresora = "NoExiste", paginas = new[] { Png() } }).estado);   // Mono falla antes del mensaje propio
            Assert.Equal(403, Pedir("POST", "/imprimir", "https://otro.example", "{}").estado);
            // Declares 61 MiB and sends no body, so the 413 comes from the Content-Length header
            // alone.
            Assert.Equal(413, Entorno.Pedir(puerto, "POST", "/imprimir", Entorno.ORIGEN, null, 61 * 1024 * 1024).estado);
        }

        [Fact]
        public void Preflight_y_rutas_desconocidas()
        {
            Respuesta r = Pedir("OPTIONS", "/imprimir", Entorno.ORIGEN, null);
            Assert.Equal(204, r.estado);
            Assert.Contains("Access-Control-Allow-Methods: GET, POST, OPTIONS", r.cabeceras);
            // A disallowed origin gets 403 and no Access-Control-Allow-Origin header.
            r = Pedir("OPTIONS", "/imprimir", "https://otro.example", null);
            Assert.Equal(403, r.estado);
            Assert.DoesNotContain("Access-Control-Allow-Origin", r.cabeceras);
            r = Pedir("GET", "/otra", Entorno.ORIGEN, null);
            Assert.Equal(404, r.estado);
            // Unknown routes answer 404 with a JSON error body.
            Assert.Equal("Ruta no encontrada", r.Json()["error"]);
        }
    }
}
