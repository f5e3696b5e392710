/*
 * Shared test harness for every test class. The static constructor makes a temporary folder for
 * this run and points XDG_CONFIG_HOME at it. ServidorDePrueba lazily starts one in-process
 * Servidor on a fixed port, and Pedir talks to any port with hand-written HTTP/1.1 over a
 * TcpClient, parsing the reply into a Respuesta. Abrir runs Programa.Main through reflection on
 * its own STA thread, and the other helpers reach the window's private fields, buttons and tray
 * menu through Control.Invoke. Hasta is the polling loop behind the waits for the window and for
 * new PDFs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Un solo puerto estático (Servidor.PUERTO) y una sola cola de impresión: las pruebas van de una en una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalveLor.Impresion.Tests
{
    /// <summary>
    /// One parsed HTTP reply: the numeric status, the raw header block including the status line,
    /// and the body text.
    /// </summary>
    public class Respuesta
    {
        public int estado;
        public string cabeceras;
        public string cuerpo;
        /// <summary>
        /// JavaScriptSerializer turns nested objects into Dictionary&lt;string, object&gt; and
        /// arrays into ArrayList, which is why the tests cast to those types.
        /// </summary>
        public Dictionary<string, object> Json() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(cuerpo); }
    }

    // Lo que comparten las pruebas: carpeta de datos temporal, peticiones HTTP, el programa en su hilo.
    public static class Entorno
    {
        public const string ORIGEN = "https://app.proveedor.example";
        public const int PUERTO_SERVIDOR = 17404;

        /// <summary>
        /// Unique per run because of the Guid, so separate runs never share configuration files.
        /// </summary>
        public static readonly string Carpeta;
        /// <summary>
        /// Created on the first ServidorDePrueba call and then shared by every test class that
        /// calls it; nothing here stops it.
        /// </summary>
        static Servidor servidor;

        // %AppData% de Mono: las pruebas nunca tocan la carpeta real del usuario.
        static Entorno()
        {
            Carpeta = Path.Combine(Path.GetTempPath(), "ralvelor-pruebas-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Carpeta);
            // Runs before the first Entorno method, so the variable is already set when
            // ServidorDePrueba builds its Config or Abrir starts the program.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Carpeta);
        }

        // Un Servidor real en un puerto propio; acepta el origen con mayúsculas, espacios y barra final.
        public static int ServidorDePrueba()
        {
            if (servidor == null)
            {
                Config c = new Config();
                c.origenes.Add(" https://App.Proveedor.Example/ ");
                // The port is a static on Servidor and is assigned before the instance is built
                // and started.
                Servidor.PUERTO = PUERTO_SERVIDOR;
                // The callback ignores whatever the server passes to it.
                servidor = new Servidor(c, s => { });
                servidor.Iniciar();
            }
            return PUERTO_SERVIDOR;
        }

        /// <summary>
        /// The request carries no keep-alive header, and the reply is read until the server closes
        /// the socket. When largo is given it replaces Content-Length and the body is not sent, so
        /// a huge length can be declared without any data.
        /// </summary>
        public static Respuesta Pedir(int puerto, string metodo, string ruta, string origen, string json, int largo = -1)
        {
            // A null json becomes an empty body with Content-Length 0.
            byte[] b = Encoding.UTF8.GetBytes(json ?? "");
            string cab = metodo + " " + ruta + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + (origen == null ? "" : "Origin: " + origen + "\r\n")
                       + "Content-Length: " + (largo < 0 ? b.Length : largo) + "\r\n\r\n";
            using (TcpClient cli = new TcpClient("127.0.0.1", puerto))
            using (NetworkStream ns = cli.GetStream())
            {
                byte[] c = Encoding.ASCII.GetBytes(cab);
                ns.Write(c, 0, c.Length);
                if (largo < 0) ns.Write(b, 0, b.Length);
                MemoryStream ms = new MemoryStream();
                // CopyTo reads to the end of the stream, so this returns only after the server
                // closes the connection.
                ns.CopyTo(ms);
                string r = Encoding.UTF8.GetString(ms.ToArray());
                int fin = r.IndexOf("\r\n\r\n");
                // The status is the second space-separated token, so "HTTP/1.1 204 No Content"
                // gives 204. The headers stop before the blank line, and the body starts 4
                // characters after it.
                return new Respuesta { estado = int.Parse(r.Split(' ')[1]), cabeceras = r.Substring(0, fin), cuerpo = r.Substring(fin + 4) };
            }
        }

        public static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }

        /// <summary>
        /// Polls every 100 ms until the deadline. An exception from the condition counts as "not
        /// yet", which covers a refused connection while a server is still starting. A timeout
        /// returns false, and callers assert on it.
        /// </summary>
        public static bool Hasta(Func<bool> condicion, int segundos = 10)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (DateTime.Now < limite)
            {
                try { if (condicion()) return true; } catch (Exception) { }
                Thread.Sleep(100);
            }
            return false;
        }

        // ---- el programa como lo arranca el usuario: Programa.Main en un hilo STA propio ----

        public static Ventana Abrir(out Thread hilo, params string[] args)
        {
            // Main is non-public and static. The args array is wrapped as the single element of
            // the invoke array to match its string[] parameter.
            MethodInfo main = typeof(Ventana).Assembly.GetType("RalveLor.Impresion.Programa").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // A background thread does not keep the test process alive if the window never closes.
            // WinForms needs STA.
            hilo = new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            Ventana v = null;
            // Waits for a created handle because Invoke on the window needs one. v is assigned
            // inside the lambda.
            Assert.True(Hasta(() => (v = Application.OpenForms.OfType<Ventana>().FirstOrDefault(f => f.IsHandleCreated)) != null));
            return v;
        }

        /// <summary>
        /// Invoke runs f on the window's UI thread and blocks until it returns, so controls are
        /// read and written there.
        /// </summary>
        public static T En<T>(Control c, Func<T> f) { return (T)c.Invoke(f); }

        public static void En(Control c, Action f) { c.Invoke(f); }

        /// <summary>
        /// Depth-first search of the child controls. It returns the first control of type T whose
        /// Text matches exactly, or null.
        /// </summary>
        public static T Buscar<T>(Control raiz, string texto) where T : Control
        {
            foreach (Control c in raiz.Controls)
            {
                if (c is T && c.Text == texto) return (T)c;
                T h = Buscar<T>(c, texto);
                if (h != null) return h;
            }
            return null;
        }

        public static T Campo<T>(Ventana v, string nombre)
        {
            // A wrong field name makes GetField return null, so the call throws.
            return (T)typeof(Ventana).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v);
        }

        // Una opción del menú del ícono junto al reloj.
        public static void Menu(Ventana v, string opcion)
        {
            NotifyIcon icono = Campo<NotifyIcon>(v, "icono");
            // The tray menu is not among the form's child controls, so it is reached through the
            // private field. First throws if no item has that exact text.
            En(v, () => icono.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == opcion).PerformClick());
        }

        // Lo que cups-pdf deja de cada trabajo en ~/PDF.
        public static string[] Pdfs()
        {
            string d = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            return Directory.Exists(d) ? Directory.GetFiles(d, "*.pdf") : new string[0];
        }

        /// <summary>
        /// Waits up to 60 s for a PDF missing from the earlier snapshot that already has a non-zero
        /// size. A non-zero size does not show that writing has ended, hence the extra pause before
        /// callers read the file.
        /// </summary>
        public static string PdfNuevo(string[] antes)
        {
            string nuevo = null;
            Assert.True(Hasta(() => (nuevo = Pdfs().Except(antes).FirstOrDefault()) != null && new FileInfo(nuevo).Length > 0, 60));
            Thread.Sleep(500);
            return nuevo;
        }
    }
}
