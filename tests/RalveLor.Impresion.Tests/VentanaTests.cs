/*
 * Runs the real program with its window. The VentanaAbierta fixture starts Programa.Main through
 * Entorno.Abrir on its own port and shuts it down from the tray menu. VentanaTests share that one
 * window, pressing buttons and reading private controls on its UI thread. BandejaTests starts
 * hidden on another port and checks tray behaviour and shutdown. ProgramaTests starts the assembly
 * as a separate mono process. Each uses its own port in 17401–17404, so the servers never collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RalveLor.Impresion.Tests
{
    // La ventana tal como la abre Programa.Main, con su servidor en un puerto propio.
    public class VentanaAbierta : IDisposable
    {
        public const int PUERTO = 17401;
        public readonly Ventana ventana;
        readonly Thread hilo;

        /// <summary>
        /// The program takes the listening port from the /puerto= argument.
        /// </summary>
        public VentanaAbierta() { ventana = Entorno.Abrir(out hilo, "/puerto=" + PUERTO); }

        public void Dispose()
        {
            // "Salir" ends Main, and Join waits at most 10 s without checking the result.
            Entorno.Menu(ventana, "Salir");
            hilo.Join(10000);
        }
    }

    /// <summary>
    /// One window serves every test in the class, so saved addresses and log lines carry over
    /// between tests.
    /// </summary>
    public class VentanaTests : IClassFixture<VentanaAbierta>
    {
        readonly Ventana v;

        public VentanaTests(VentanaAbierta f) { v = f.ventana; }

        /// <summary>
        /// Finds the button by its caption and clicks it on the UI thread.
        /// </summary>
        void Pulsar(string boton) { Entorno.En(v, () => Entorno.Buscar<Button>(v, boton).PerformClick()); }

        string Registro() { return File.ReadAllText(Path.Combine(Config.Carpeta, "registro.log")); }

        [Fact]
        public void Muestra_que_funciona_en_su_puerto()
        {
            string estado = Entorno.En(v, () => Entorno.Campo<Label>(v, "estado").Text);
            // The label must start with the check mark and the URL with this port, followed by a
            // space.
            Assert.StartsWith("✔ Funcionando en http://127.0.0.1:" + VentanaAbierta.PUERTO + " ", estado);
        }

        [Fact]
        public void Actualizar_lista_muestra_la_cola_PDF_predeterminada()
        {
            Pulsar("Actualizar lista");
            ListBox lista = Entorno.Campo<ListBox>(v, "impresoras");
            Assert.Contains("PDF   (predeterminada)", Entorno.En(v, () => lista.Items.Cast<object>().Select(o => o.ToString()).ToArray()));
        }

        [Fact]
        public void Pagina_de_prueba_llega_a_la_impresora_elegida()
        {
            ListBox lista = Entorno.Campo<ListBox>(v, "impresoras");
            // Selects the default PDF entry by its displayed text before printing.
            Entorno.En(v, () => lista.SelectedItem = "PDF   (predeterminada)");
            string[] antes = Entorno.Pdfs();
            Pulsar("Imprimir página de prueba");
            Entorno.PdfNuevo(antes);
            // The log line is checked only after the new PDF has appeared.
            Assert.Contains("Página de prueba enviada a PDF", Registro());
        }

        [Fact]
        public void Guardar_direcciones_autoriza_al_momento()
        {
            Func<bool> autorizado = () => (bool)Entorno.Pedir(VentanaAbierta.PUERTO, "GET", "/estado", "https://nuevo.example", null).Json()["autorizado"];
            Assert.False(autorizado());
            // The text has padding, a trailing slash, a blank line and CRLF. The saved list comes
            // back trimmed, without the slash or the empty line, and in the same order.
            Entorno.En(v, () => Entorno.Campo<TextBox>(v, "origenes").Text = " https://nuevo.example/ \r\n\r\n" + Entorno.ORIGEN);
            Pulsar("Guardar direcciones");
            Assert.Equal(new[] { "https://nuevo.example", Entorno.ORIGEN }, Config.Cargar().origenes);
            // The running server accepts the new origin without a restart.
            Assert.True(autorizado());
        }

        [Fact]
        public void Iniciar_con_Windows_escribe_y_quita_el_valor_Run()
        {
            CheckBox alIniciar = Entorno.Buscar<CheckBox>(v, "Iniciar con Windows");
            // GetValue returns null here when the value is missing.
            Func<object> valor = () => Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "CymeDor", null);
            Entorno.En(v, () => alIniciar.Checked = true);
            // The stored command is the quoted executable path followed by /oculto.
            Assert.Equal("\"" + Application.ExecutablePath + "\" /oculto", valor());
            Entorno.En(v, () => alIniciar.Checked = false);
            Assert.Null(valor());
        }

        [Fact]
        public void Registro_pone_lo_nuevo_arriba_y_guarda_200()
        {
            // Each request adds one log line. With the save below that makes 201, and the list
            // keeps 200 with the newest first.
            for (int i = 0; i < 200; i++)
                Entorno.Pedir(VentanaAbierta.PUERTO, "POST", "/fiscal/estado", Entorno.ORIGEN, "{\"impresora\":{\"marca\":\"simulador\"}}");
            Pulsar("Guardar direcciones");
            ListBox registro = Entorno.Campo<ListBox>(v, "registro");
            object[] lineas = Entorno.En(v, () => registro.Items.Cast<object>().ToArray());
            Assert.Equal(200, lineas.Length);
            Assert.Contains("Direcciones autorizadas guardadas", lineas[0].ToString());
            Assert.Contains("Fiscal estado: correcto", lineas[1].ToString());
            // The file appends at the bottom, while the list shows the newest on top.
            Assert.EndsWith(lineas[0] + Environment.NewLine, Registro());
        }
    }

    public class BandejaTests
    {
        const int PUERTO = 17402;

        [Fact]
        public void Oculto_queda_en_la_bandeja_Abrir_la_muestra_y_Salir_detiene_el_servidor()
        {
            Thread hilo;
            Ventana v = Entorno.Abrir(out hilo, "/oculto", "/puerto=" + PUERTO);
            try
            {
                Assert.True(Entorno.Hasta(() => !Entorno.En(v, () => v.Visible), 5));
                // Rechecks after a second so a window that reappears late still fails.
                Thread.Sleep(1000);
                Assert.False(Entorno.En(v, () => v.Visible));
                // The server answers while the window is hidden.
                Assert.Equal(200, Entorno.Pedir(PUERTO, "GET", "/estado", null, null).estado);

                Entorno.Menu(v, "Abrir");
                Assert.True(Entorno.En(v, () => v.Visible));
                Entorno.En(v, () => v.Close());   // la X: se esconde y sigue atendiendo
                Assert.False(Entorno.En(v, () => v.Visible));
                Assert.Equal(200, Entorno.Pedir(PUERTO, "GET", "/estado", null, null).estado);
            }
            finally
            {
                // "Salir" runs in finally so a failed assertion does not leave the program and its
                // port alive.
                Entorno.Menu(v, "Salir");
            }
            Assert.True(hilo.Join(10000));
            // Once the thread has ended nothing listens on the port, so connecting throws.
            Assert.Throws<SocketException>(() => Entorno.Pedir(PUERTO, "GET", "/estado", null, null));
        }
    }

    public class ProgramaTests
    {
        [Fact]
        public void El_programa_arrancado_con_puerto_atiende_en_ese_puerto()
        {
            const int puerto = 17403;
            // Runs the built assembly under mono as a separate process, with its path quoted.
            ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + typeof(Ventana).Assembly.Location + "\" /puerto=" + puerto) { UseShellExecute = false };
            // The child uses the same temporary configuration folder as the in-process tests.
            inicio.EnvironmentVariables["XDG_CONFIG_HOME"] = Entorno.Carpeta;
            Process p = Process.Start(inicio);
            try
            {
                // Polls up to 30 s for process start-up, and refused connections count as not
                // ready.
                Assert.True(Entorno.Hasta(() => (string)Entorno.Pedir(puerto, "GET", "/estado", null, null).Json()["agente"] == "RalveLor Impresión", 30));
            }
            finally
            {
                // Kill and then wait, so the process is gone before the next test runs.
                p.Kill();
                p.WaitForExit();
            }
        }
    }
}
