/*
 * Main window and tray icon of the agent. The constructor loads the configuration, builds the
 * layout, lists local printers and starts the local HTTP server, passing it Registrar as its
 * logging callback. Closing the window only hides it; the tray menu's Salir is the path that stops
 * the server. The window also edits the allowed web origins and the per-user Windows startup
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RalveLor.Impresion
{
    // Finestra foreground de l'agent. Mostra l'estat, les impressores de l'equip, el log
    // dels últims documents i permet triar quins orígens (web) poden enviar documents.
    public class Ventana : Form
    {
        /// <summary>
        /// Per-user Run key; the value named VALOR under it decides whether the agent starts with
        /// Windows.
        /// </summary>
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string VALOR = "CymeDor";

        Config config;
        Servidor servidor;
        ListBox impresoras = new ListBox();
        ListBox registro = new ListBox();
        TextBox origenes = new TextBox();
        CheckBox alIniciar = new CheckBox();
        Label estado = new Label();
        NotifyIcon icono = new NotifyIcon();
        /// <summary>
        /// Set only by the tray menu's Salir, so that OnFormClosing lets that close go through
        /// instead of hiding the window.
        /// </summary>
        bool saliendo = false;

        public Ventana(bool oculto)
        {
            config = Config.Cargar();
            Text = "RalveLor Impresión";
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(640, 560);
            Size = new Size(720, 640);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // With one column, each Controls.Add below fills the next row, so the order of the
            // nine RowStyles must match the order in which the controls are added.
            var raiz = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1 };
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));                  // título
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));                  // estado
            raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 40));               // impresoras
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));                  // etiqueta orígenes
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));                  // botones
            raiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));              // orígenes
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));                  // etiqueta registro
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));                  // aviso
            raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 60));               // histórico

            var titulo = new Label { Text = "RalveLor Impresión", Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                                     ForeColor = Color.FromArgb(11, 35, 80), AutoSize = true };
            estado.AutoSize = true;
            estado.Margin = new Padding(3, 4, 3, 10);
            raiz.Controls.Add(titulo);
            raiz.Controls.Add(estado);

            var gImpresoras = new GroupBox { Text = "Impresoras de este equipo", Dock = DockStyle.Fill, Padding = new Padding(8) };
            var barra = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            barra.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            barra.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            impresoras.Dock = DockStyle.Fill;
            impresoras.IntegralHeight = false;
            var botonesImp = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            var actualizar = new Button { Text = "Actualizar lista", AutoSize = true };
            actualizar.Click += (s, e) => CargarImpresoras();
            var prueba = new Button { Text = "Imprimir página de prueba", AutoSize = true };
            prueba.Click += (s, e) => ImprimirPrueba();
            botonesImp.Controls.Add(actualizar);
            botonesImp.Controls.Add(prueba);
            barra.Controls.Add(impresoras);
            barra.Controls.Add(botonesImp);
            gImpresoras.Controls.Add(barra);
            raiz.Controls.Add(gImpresoras);

            var lblOrigenes = new Label { AutoSize = true, Margin = new Padding(3, 12, 3, 3),
                                          Text = "Direcciones de RalveLor autorizadas a imprimir aquí (una por línea, p. ej. https://sistema.example):" };
            raiz.Controls.Add(lblOrigenes);

            var fila = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            var guardar = new Button { Text = "Guardar direcciones", AutoSize = true };
            guardar.Click += (s, e) => GuardarOrigenes();
            alIniciar.Text = "Iniciar con Windows";
            alIniciar.AutoSize = true;
            alIniciar.Margin = new Padding(12, 6, 3, 3);
            // The initial state is read before the CheckedChanged handler is attached, so loading
            // the form does not rewrite the registry.
            alIniciar.Checked = IniciaConWindows();
            alIniciar.CheckedChanged += (s, e) => CambiarInicio(alIniciar.Checked);
            fila.Controls.Add(guardar);
            fila.Controls.Add(alIniciar);
            origenes.Multiline = true;
            origenes.ScrollBars = ScrollBars.Vertical;
            origenes.Dock = DockStyle.Fill;
            // One allowed origin per line, in the same form GuardarOrigenes saves.
            origenes.Text = string.Join(Environment.NewLine, config.origenes.ToArray());
            raiz.Controls.Add(fila);
            raiz.Controls.Add(origenes);

            var lblRegistro = new Label { Text = "Últimos trabajos:", AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
            var uso = new Label { AutoSize = true, ForeColor = Color.DimGray,
                                  Text = "Al cerrar esta ventana el programa sigue funcionando junto al reloj. Para salir, use el menú del ícono." };
            raiz.Controls.Add(lblRegistro);
            raiz.Controls.Add(uso);

            registro.Dock = DockStyle.Fill;
            registro.IntegralHeight = false;
            registro.HorizontalScrollbar = true;
            raiz.Controls.Add(registro);
            Controls.Add(raiz);

            // Zòna de notificació
            icono.Text = "RalveLor Impresión";
            // The tray icon reuses the window icon and falls back to the generic application icon
            // when the window icon is null.
            icono.Icon = Icon ?? SystemIcons.Application;
            icono.Visible = true;
            var menu = new ContextMenu();
            menu.MenuItems.Add("Abrir", (s, e) => Mostrar());
            menu.MenuItems.Add("Salir", (s, e) => { saliendo = true; Close(); });
            icono.ContextMenu = menu;
            icono.DoubleClick += (s, e) => Mostrar();

            CargarImpresoras();
            // The server gets Registrar so its events reach the log file and the list. A start
            // failure is shown in the status line instead of closing the window.
            servidor = new Servidor(config, Registrar);
            try
            {
                servidor.Iniciar();
                estado.Text = "✔ Funcionando en http://127.0.0.1:" + Servidor.PUERTO + " (solo este equipo) · versión " + Servidor.VERSION;
                estado.ForeColor = Color.FromArgb(15, 106, 60);
            }
            catch (Exception ex)
            {
                estado.Text = "✘ No se pudo iniciar (¿ya está abierto?): " + ex.Message;
                estado.ForeColor = Color.FromArgb(142, 42, 31);
            }

            // Started with /oculto, as the startup entry does: the form is minimized, kept out of
            // the taskbar, and hidden once Application.Run first shows it.
            if (oculto)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                Shown += (s, e) => Hide();
            }
        }

        /// <summary>
        /// Reverses the hidden startup state and brings the window to the front.
        /// </summary>
        void Mostrar()
        {
            Show();
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the user's close with saliendo false is turned into a hide. Salir and other
            // close reasons, such as Windows shutting down, stop the server.
            if (!saliendo && e.CloseReason == CloseReason.UserClosing)
            {
                // La X no mata el programa: queda corriendo junto al reloj.
                e.Cancel = true;
                Hide();
                icono.ShowBalloonTip(3000, "RalveLor Impresión", "Sigue funcionando aquí, junto al reloj.", ToolTipIcon.Info);
                return;
            }
            servidor.Detener();
            // The tray icon is hidden on exit so that it does not stay in the notification area
            // after the process ends.
            icono.Visible = false;
            base.OnFormClosing(e);
        }

        void CargarImpresoras()
        {
            impresoras.Items.Clear();
            string pred = Impresora.Predeterminada();
            foreach (var n in Impresora.Lista())
                impresoras.Items.Add(n == pred ? n + "   (predeterminada)" : n);
            if (impresoras.Items.Count > 0) impresoras.SelectedIndex = 0;
        }

        void ImprimirPrueba()
        {
            if (impresoras.SelectedItem == null) return;
            string nombre = impresoras.SelectedItem.ToString().Replace("   (predeterminada)", "");
            try { Impresora.Prueba(nombre); Registrar("Página de prueba enviada a " + nombre); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RalveLor Impresión", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        void GuardarOrigenes()
        {
            var lista = new List<string>();
            foreach (var linea in origenes.Lines)
            {
                var t = linea.Trim().TrimEnd('/');
                if (t.Length == 0) continue;
                if (!t.StartsWith("http://") && !t.StartsWith("https://"))
                {
                    MessageBox.Show(this, "Cada dirección debe empezar por http:// o https:// (" + t + ")", "RalveLor Impresión");
                    return;
                }
                lista.Add(t);
            }
            config.origenes = lista;
            config.Guardar();
            Registrar("Direcciones autorizadas guardadas (" + lista.Count + ")");
        }

        static bool IniciaConWindows()
        {
            // The entry counts as enabled whenever the value exists, whatever path it holds.
            using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                return k != null && k.GetValue(VALOR) != null;
        }

        void CambiarInicio(bool si)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RUN))
            {
                // The quoted path keeps folders with spaces working, and /oculto starts the agent
                // hidden in the tray. DeleteValue with false does not throw when the value is
                // absent.
                if (si) k.SetValue(VALOR, "\"" + Application.ExecutablePath + "\" /oculto");
                else k.DeleteValue(VALOR, false);
            }
        }

        /// <summary>
        /// Each entry is appended to registro.log; a failed file write is ignored so logging never
        /// interrupts the caller.
        /// </summary>
        void Registrar(string s)
        {
            string linea = DateTime.Now.ToString("dd/MM HH:mm:ss") + "  " + s;
            try
            {
                Directory.CreateDirectory(Config.Carpeta);
                File.AppendAllText(Path.Combine(Config.Carpeta, "registro.log"), linea + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            // BeginInvoke moves the list update to the UI thread, so Registrar can be called from
            // other threads. Before the window handle exists, entries reach only the file.
            if (IsHandleCreated)
                BeginInvoke((MethodInvoker)(() => {
                    registro.Items.Insert(0, linea);
                    // Newest entries go first. When a 201st entry arrives, the oldest one at index
                    // 200 is dropped.
                    if (registro.Items.Count > 200) registro.Items.RemoveAt(200);
                }));
        }
    }
}
