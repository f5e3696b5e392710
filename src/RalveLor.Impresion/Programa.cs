using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RalveLor.Impresion
{
    static class Programa
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // El puerto se puede sobrescribir con un argumento ("/puerto=XXXX") para ejecutar
            // dos instancias aisladas en la misma máquina. En ese caso el mutex se llama distinto,
            // para no chocar con la instancia ya abierta.
            string sufijoMutex = "";
            foreach (var a in args)
            {
                int p;
                // Only ports 1025 to 65534 are accepted. Anything else is ignored, and the last
                // valid argument wins.
                if (a.StartsWith("/puerto=") && int.TryParse(a.Substring(8), out p) && p > 1024 && p < 65535)
                {
                    Servidor.PUERTO = p;
                    sufijoMutex = "_" + p;
                }
            }
            // una sola instancia por máquina (y por puerto, cuando se lanzan dos aisladas a propósito)
            bool creado;
            // The port suffix lets an isolated second instance hold its own mutex.
            using (var mutex = new Mutex(true, "CymeDor_unico" + sufijoMutex, out creado))
            {
                if (!creado) { MessageBox.Show("RalveLor Impresión ya está abierto (ícono junto al reloj).", "RalveLor Impresión"); return; }
                // A failure here is ignored, and the window still opens.
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                bool oculto = Array.IndexOf(args, "/oculto") >= 0;
                Application.Run(new Ventana(oculto));
            }
        }
    }
}
