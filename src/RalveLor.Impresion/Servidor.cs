/*
 * Runs a minimal HTTP/1.1 server on the loopback interface. Allowed web origins can use it to read
 * printers and machine identity and to submit print jobs. Iniciar starts a background accept loop
 * and hands each connection to the thread pool. There, Atender reads the header and body, checks
 * Origin through Config.Permitido, and dispatches by method and path to the status, signed
 * identity, image printing or fiscal handlers. IdentidadFirmada signs the Identidad data plus a
 * caller challenge with a per-user RSA key in the Windows key store, and Responder writes every
 * reply with CORS headers only when an origin is passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalveLor.Impresion
{
    /// <summary>
    /// Servidor HTTP mínimo (solo la biblioteca del sistema: nada que instalar).
    /// Escucha en 127.0.0.1:17345. Solo entrega datos e imprime para los orígenes
    /// autorizados en la configuración.
    /// </summary>
    public class Servidor
    {
        /// <summary>
        /// PUERTO is a mutable static read by Iniciar, so a different port must be set before
        /// calling it.
        /// </summary>
        public static int PUERTO = 17345;
        /// <summary>
        /// Reported by /estado and added to the signed identity payload as "agente".
        /// </summary>
        public const string VERSION = "1.4.0";

        /// <summary>
        /// Created by Iniciar and stopped by Detener. It stays null until Iniciar runs.
        /// </summary>
        TcpListener escucha;
        Config config;
        /// <summary>
        /// Called from thread-pool threads, so the supplied log callback can run concurrently.
        /// </summary>
        Action<string> registrar;

        // ============================================================
        //   IDENTIDAD DEL EQUIPO
        // ============================================================
        static string Reg(string clave, string valor)
        {
            // Returns "" for a missing key or value and for any access error, so callers treat
            // absence and failure alike.
            try
            {
                object o = Microsoft.Win32.Registry.GetValue(clave, valor, null);
                return o == null ? "" : o.ToString().Trim();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Turning CR and LF into spaces keeps a value from adding lines to the newline-separated
        /// text built by TextoFirmado.
        /// </summary>
        static string Limpio(string t) { return (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        public static Dictionary<string, object> Identidad()
        {
            Dictionary<string, object> r = new Dictionary<string, object>();

            string usuario = "";
            try { usuario = Environment.UserDomainName + "\\" + Environment.UserName; }
            catch (Exception) { }

            // Varios adaptadores por equipo, solo los reales.
            List<string> macs = new List<string>();   // Ethernet/Wi‑Fi reales con puerta de enlace, primero
            List<string> ips = new List<string>();
            List<string> macsOtras = new List<string>();  // virtuales o sin puerta de enlace, al final
            List<string> ipsOtras = new List<string>();

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down, loopback or tunnel are skipped. So is any adapter
                    // whose physical address is not 12 hex characters, which rules out empty or
                    // non-6-byte addresses.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    string m = ni.GetPhysicalAddress().ToString();
                    if (m.Length != 12) continue;
                    // Inserts a dash after every pair except the last. Example: "AABBCCDDEEFF"
                    // becomes "AA-BB-CC-DD-EE-FF".
                    string mac = Regex.Replace(m, "(.{2})(?=.)", "$1-");
                    IPInterfaceProperties prop = ni.GetIPProperties();

                    // Solo cuenta si tiene puerta de enlace: filtra túneles, reservas de
                    // hotspot móvil y adaptadores virtuales que se encienden solos.
                    bool conRed = false;
                    foreach (GatewayIPAddressInformation gw in prop.GatewayAddresses)
                        if (gw.Address.ToString() != "0.0.0.0") conRed = true;

                    // An adapter counts as real only when it has a physical type and neither its
                    // description nor its name matches the keyword pattern, compared without
                    // regard to case.
                    bool real = (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                              || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                              || ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                        && !Regex.IsMatch((ni.Description ?? "") + " " + (ni.Name ?? ""),
                            "virtual|vmware|hyper-v|vethernet|zerotier|radmin|tap-|tun |tunnel|bluetooth|wan miniport|loopback|vpn|npcap|wsl",
                            RegexOptions.IgnoreCase);

                    bool estable = conRed && real;   // Ethernet/Wi‑Fi real, con puerta de enlace

                    if (estable) macs.Add(mac); else macsOtras.Add(mac);
                    // Only IPv4 addresses are collected. Each goes into the same group, main or
                    // side, as its adapter's MAC.
                    foreach (UnicastIPAddressInformation ua in prop.UnicastAddresses)
                        if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            if (estable) ips.Add(ua.Address.ToString()); else ipsOtras.Add(ua.Address.ToString());
                        }
                }
            }
            catch (Exception) { }

            // Las estables primero: son las que no cambian entre reinicios.
            macs.AddRange(macsOtras);
            // After this, each list holds stable adapters first. The order matters because
            // TextoFirmado joins the lists in order, and the signed text changes if it shifts.
            ips.AddRange(ipsOtras);

            // Marca y modelo del equipo: de fábrica, los graba el BIOS y no se tocan.
            string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
            // When the system manufacturer or product value is empty, the baseboard value is used
            // instead.
            string marca = Limpio(Reg(bios, "SystemManufacturer"));
            string modelo = Limpio(Reg(bios, "SystemProductName"));
            if (marca == "") marca = Limpio(Reg(bios, "BaseBoardManufacturer"));
            if (modelo == "") modelo = Limpio(Reg(bios, "BaseBoardProduct"));

            // The raw MachineGuid is never returned. The ID is the SHA-256 of "ralvelor|" plus the
            // GUID, in lowercase hex, cut to 16 characters (64 bits). It stays empty when the GUID
            // cannot be read.
            string guid = Reg(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            string idEquipo = "";
            if (guid != "")
                using (SHA256 sha = SHA256.Create())
                    idEquipo = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("ralvelor|" + guid))).Replace("-", "").ToLowerInvariant().Substring(0, 16);

            r["equipo"] = Environment.MachineName;   // descripción
            r["usuario"] = usuario;
            r["macs"] = macs;
            r["ips"] = ips;
            r["marca"] = marca;
            r["modelo"] = modelo;
            // TextoFirmado reads these same keys, so renaming one changes the signed text.
            r["id_equipo"] = idEquipo;
            return r;
        }

        /// <summary>
        /// Copies every Identidad field except "equipo" into the /estado reply, which has already
        /// set "equipo", and then sets identidad_firmada to true.
        /// </summary>
        static void InfoEquipo(Dictionary<string, object> r)
        {
            // Lo mismo que firma el endpoint de identidad.
            foreach (KeyValuePair<string, object> kv in Identidad())
                if (kv.Key != "equipo") r[kv.Key] = kv.Value;
            r["identidad_firmada"] = true;
        }

        static string TextoFirmado(string desafio, Dictionary<string, object> d)
        {
            // Any key that is absent or null becomes an empty line.
            Func<string, string> c = delegate(string k) { return Limpio(d.ContainsKey(k) ? Convert.ToString(d[k]) : ""); };
            // The casts need "macs" and "ips" to be List<string>, which is what Identidad builds.
            string macs = string.Join(",", (List<string>)d["macs"]);
            string ips = string.Join(",", (List<string>)d["ips"]);
            // The text has nine newline-separated lines with no trailing newline: a fixed first
            // line, the challenge, then equipo, usuario, comma-joined MACs, comma-joined IPs,
            // marca, modelo and id_equipo. A verifier must rebuild it exactly.
            return "VZ1\n" + desafio + "\n" + c("equipo") + "\n" + c("usuario") + "\n" + macs + "\n" + ips + "\n" + c("marca") + "\n" + c("modelo") + "\n" + c("id_equipo");
        }

        // Clave RSA guardada en el almacén de Windows (CSP, no exportable). Por usuario
        // de Windows, no necesita administrador.
        // No evita que otro programa firme si corre bajo el mismo usuario; sí evita que
        // solo copiando archivos se pase a otra PC.
        static RSACryptoServiceProvider ClaveEquipo()
        {
            // The named container makes every call reuse one key. The constructor opens the stored
            // 2048-bit key or creates it the first time, and PersistKeyInCsp keeps it after the
            // object is disposed.
            CspParameters cp = new CspParameters(24, "Microsoft Enhanced RSA and AES Cryptographic Provider", "RalveLorImpresion-identidad");
            // Mono guarda la clave en archivos: al persistirla exporta la parte privada, y con esta bandera falla.
            if (Type.GetType("Mono.Runtime") == null) cp.Flags = CspProviderFlags.UseNonExportableKey;
            return new RSACryptoServiceProvider(2048, cp) { PersistKeyInCsp = true };
        }

        /// <summary>
        /// Standard base64 switched to the URL-safe alphabet with padding removed, the form used
        /// for JWK "n" and "e".
        /// </summary>
        static string Base64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        static Dictionary<string, object> IdentidadFirmada(string desafio)
        {
            Dictionary<string, object> d = Identidad();
            using (RSACryptoServiceProvider rsa = ClaveEquipo())
            {
                // SignData with "SHA256" produces a PKCS#1 v1.5 signature over the UTF-8 bytes of
                // the signed text.
                byte[] firma = rsa.SignData(Encoding.UTF8.GetBytes(TextoFirmado(desafio, d)), "SHA256");
                // Only the public modulus and exponent are exported, which works even with a
                // non-exportable key.
                RSAParameters p = rsa.ExportParameters(false);
                Dictionary<string, object> jwk = new Dictionary<string, object>();
                jwk["kty"] = "RSA";
                jwk["n"] = Base64Url(p.Modulus);
                jwk["e"] = Base64Url(p.Exponent);

                // Huella corta de la clave pública: identifica la clave, no a la persona.
                string huella;
                using (SHA256 sha = SHA256.Create())
                    huella = BitConverter.ToString(sha.ComputeHash(p.Modulus)).Replace("-", "").ToLowerInvariant().Substring(0, 32);

                // "agente" is added after signing, so it appears in "datos" but is not part of the
                // signed text.
                d["agente"] = VERSION;
                Dictionary<string, object> r = new Dictionary<string, object>();
                r["datos"] = d;
                r["firma"] = Convert.ToBase64String(firma);
                r["clave_publica"] = jwk;
                r["huella_clave"] = huella;
                return r;
            }
        }

        /// <summary>
        /// Only stores its arguments. Nothing listens until Iniciar is called.
        /// </summary>
        public Servidor(Config c, Action<string> log)
        {
            config = c;
            registrar = log;
        }

        public void Iniciar()
        {
            escucha = new TcpListener(IPAddress.Loopback, PUERTO);
            escucha.Start();
            new Thread(delegate()
            {
                while (true)
                {
                    TcpClient cli;
                    // AcceptTcpClient throws once Detener stops the listener, which ends this
                    // loop.
                    try { cli = escucha.AcceptTcpClient(); }
                    catch { break; }
                    ThreadPool.QueueUserWorkItem(delegate(object o)
                    {
                        // The using disposes the client, closing the connection, after Atender
                        // returns or throws.
                        using (TcpClient c = (TcpClient)o)
                            Atender(c);
                    }, cli);
                }
            }) { IsBackground = true }.Start();
        }

        public void Detener()
        {
            // Errors are swallowed, including the null listener when Iniciar was never called.
            try { escucha.Stop(); } catch { }
        }

        void Atender(TcpClient cli)
        {
            try
            {
                // A read that stalls for 30 s throws, and the outer catch logs it.
                cli.ReceiveTimeout = 30000;
                using (NetworkStream ns = cli.GetStream())
                {
                    // --- leer la cabecera: "MÉTODO /ruta HTTP/1.1" ---
                    MemoryStream cab = new MemoryStream();
                    // The header is read byte by byte until four line-break bytes arrive in a row,
                    // i.e. "\r\n\r\n". If the connection closes first or the header passes 32 KB,
                    // it returns without replying.
                    int fin = 0;
                    while (fin < 4)
                    {
                        int b = ns.ReadByte();
                        if (b < 0) return;
                        cab.WriteByte((byte)b);
                        fin = (b == '\r' || b == '\n') ? fin + 1 : 0;
                        if (cab.Length > 32768) return;   // nadie manda cabeceras tan grandes
                    }
                    string[] lin = Encoding.ASCII.GetString(cab.ToArray()).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] partes = lin[0].Split(' ');
                    if (partes.Length < 2) return;
                    string metodo = partes[0];
                    // The query string is dropped, so "/estado?x=1" routes as "/estado".
                    string ruta = partes[1].Split('?')[0];

                    // Header names compare case-insensitively. A repeated header keeps its last
                    // value.
                    Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lin.Length; i++)
                    {
                        int p = lin[i].IndexOf(':');
                        if (p > 0) h[lin[i].Substring(0, p).Trim()] = lin[i].Substring(p + 1).Trim();
                    }

                    string origen;
                    h.TryGetValue("Origin", out origen);
                    int largo = 0;
                    string sLargo;
                    // A missing or unparsable Content-Length gives an empty body. Over 60 MiB is
                    // refused with 413 before any body is read.
                    if (h.TryGetValue("Content-Length", out sLargo)) int.TryParse(sLargo, out largo);
                    if (largo > 60 * 1024 * 1024) { Responder(ns, 413, origen, "{\"error\":\"Trabajo demasiado grande\"}"); return; }

                    byte[] cuerpo = new byte[largo];
                    int got = 0;
                    // Reads until the declared length or until the peer closes. A short body is
                    // passed on truncated.
                    while (got < largo)
                    {
                        int n = ns.Read(cuerpo, got, largo - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    // Checked once per request. A request without Origin, as from non-browser
                    // clients, is never permitted.
                    bool permitido = config.Permitido(origen);

                    // --- preflight ---
                    if (metodo == "OPTIONS")
                    {
                        // Allowed origins get 204 with CORS headers. Others get 403 without them,
                        // so the browser refuses to send the real request.
                        Responder(ns, permitido ? 204 : 403, permitido ? origen : null, null);
                        return;
                    }

                    // Anyone gets the basic fields and the autorizado flag. Printers and machine
                    // identity go only to allowed origins.
                    if (metodo == "GET" && ruta == "/estado")
                    {
                        Dictionary<string, object> r = new Dictionary<string, object>();
                        r["agente"] = "RalveLor Impresión";
                        r["version"] = VERSION;
                        r["equipo"] = Environment.MachineName;
                        r["autorizado"] = permitido;
                        if (permitido)
                        {
                            // Solo a orígenes autorizados: la lista de impresoras identifica máquinas.
                            List<object> imps = new List<object>();
                            string pred = Impresora.Predeterminada();
                            foreach (string n in Impresora.Lista())
                            {
                                Dictionary<string, object> ir = new Dictionary<string, object>();
                                ir["nombre"] = n;
                                ir["predeterminada"] = (n == pred);
                                imps.Add(ir);
                            }
                            r["impresoras"] = imps;
                            InfoEquipo(r);
                        }
                        // Allow-Origin is echoed only for allowed origins, so a browser keeps a
                        // disallowed page's script from reading even the basic reply.
                        Responder(ns, 200, permitido ? origen : null, new JavaScriptSerializer().Serialize(r));
                        return;
                    }

                    // Lo mismo que el estado, pero firmado con una clave propia del equipo
                    // más un desafío del servidor (no se puede reenviar).
                    if (metodo == "POST" && ruta == "/identidad")
                    {
                        if (!permitido) { Responder(ns, 403, null, "{\"error\":\"Origen no autorizado en RalveLor Impresión\"}"); return; }
                        try
                        {
                            Dictionary<string, object> datos = new JavaScriptSerializer()
                                .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(cuerpo));
                            // A non-string challenge is converted with Convert.ToString. Anything
                            // shorter than 10 or longer than 200 characters is refused with 400.
                            string desafio = datos != null && datos.ContainsKey("desafio") ? Convert.ToString(datos["desafio"]) : "";
                            if (desafio.Length < 10 || desafio.Length > 200)
                            {
                                Responder(ns, 400, origen, "{\"error\":\"Falta el desafío del servidor\"}");
                                return;
                            }
                            Responder(ns, 200, origen, new JavaScriptSerializer().Serialize(IdentidadFirmada(desafio)));
                        }
                        catch (Exception ex)
                        {
                            // Key-store or serialization failures are logged and returned as a 500
                            // whose JSON "error" holds the exception message.
                            registrar("Error al firmar la identidad: " + ex.Message);
                            Responder(ns, 500, origen, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "error", ex.Message } }));
                        }
                        return;
                    }

                    if (metodo == "POST" && ruta == "/imprimir")
                    {
                        if (!permitido)
                        {
                            registrar("Rechazado: origen no autorizado (" + (origen ?? "sin origen") + ")");
                            Responder(ns, 403, null, "{\"error\":\"Origen no autorizado en RalveLor Impresión\"}");
                            return;
                        }
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        // The limit is raised because base64 page images easily exceed the
                        // serializer's default maximum length.
                        js.MaxJsonLength = int.MaxValue;
                        // This call is outside the inner try. A malformed body therefore throws
                        // into the outer catch, which only logs.
                        Trabajo t = js.Deserialize<Trabajo>(Encoding.UTF8.GetString(cuerpo));
                        try
                        {
                            // n is the number of decoded pages. The log line shows pages times
                            // copies, with copies shown as at least 1.
                            int n = Impresora.Imprimir(t);
                            registrar("Impreso: " + (t.titulo ?? "documento") + " → " + t.impresora + " (" + n + " hoja(s) × " + Math.Max(1, t.copias) + ")");
                            Responder(ns, 200, origen, "{\"ok\":true,\"hojas\":" + n + "}");
                        }
                        catch (Exception ex)
                        {
                            registrar("Error al imprimir en " + t.impresora + ": " + ex.Message);
                            Responder(ns, 500, origen, js.Serialize(new Dictionary<string, object> { { "error", ex.Message } }));
                        }
                        return;
                    }

                    // --- Impresoras fiscales ---
                    if (metodo == "POST" && ruta.StartsWith("/fiscal/") && (ruta == "/fiscal/imprimir" || ruta == "/fiscal/reporte" || ruta == "/fiscal/estado"))
                    {
                        if (!permitido)
                        {
                            registrar("Rechazado: origen no autorizado (" + (origen ?? "sin origen") + ")");
                            Responder(ns, 403, null, "{\"error\":\"Origen no autorizado en RalveLor Impresión\"}");
                            return;
                        }
                        // Fiscal.Atender gets the path and body text and returns a JSON string,
                        // sent as-is with status 200. The log marks success by searching that
                        // string for "ok":true, and Substring(8) strips "/fiscal/".
                        string resp = Fiscal.Atender(ruta, Encoding.UTF8.GetString(cuerpo));
                        registrar("Fiscal " + ruta.Substring(8) + ": " + (resp.Contains("\"ok\":true") ? "correcto" : "con error"));
                        Responder(ns, 200, origen, resp);
                        return;
                    }

                    // Any other method and path combination gets 404, with CORS headers only for
                    // allowed origins.
                    Responder(ns, 404, permitido ? origen : null, "{\"error\":\"Ruta no encontrada\"}");
                }
            }
            catch (Exception ex)
            {
                // The log call is wrapped too, so a failing callback cannot raise an unhandled
                // exception on a pool thread.
                try { registrar("Error en una conexión: " + ex.Message); } catch { }
            }
        }

        static void Responder(NetworkStream ns, int estado, string origen, string json)
        {
            byte[] cuerpo = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json);
            // Codes without their own text, such as 400 and 500, use "Error".
            string estadoTxt = estado == 200 ? "OK" : estado == 204 ? "No Content" : estado == 403 ? "Forbidden"
                             : estado == 404 ? "Not Found" : estado == 413 ? "Payload Too Large" : "Error";
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(estado).Append(' ').Append(estadoTxt).Append("\r\n");
            if (origen != null)
            {
                sb.Append("Access-Control-Allow-Origin: ").Append(origen).Append("\r\n");
                sb.Append("Vary: Origin\r\n");
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
                // Lets browsers accept a public page's request to this loopback address during the
                // private-network preflight.
                sb.Append("Access-Control-Allow-Private-Network: true\r\n");
                sb.Append("Access-Control-Max-Age: 600\r\n");
            }
            if (json != null) sb.Append("Content-Type: application/json; charset=utf-8\r\n");
            sb.Append("Content-Length: ").Append(cuerpo.Length).Append("\r\n");
            // Every reply closes the connection, so each request needs its own TCP connection.
            sb.Append("Connection: close\r\nCache-Control: no-store\r\n\r\n");
            // Header text is encoded as ASCII, so non-ASCII characters in an echoed origin become
            // '?'.
            byte[] cab = Encoding.ASCII.GetBytes(sb.ToString());
            ns.Write(cab, 0, cab.Length);
            if (cuerpo.Length > 0) ns.Write(cuerpo, 0, cuerpo.Length);
            ns.Flush();
        }
    }
}
