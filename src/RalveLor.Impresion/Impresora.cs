/*
 * Turns a job of base64-encoded page images into a silent print on a named Windows printer.
 * Imprimir decodes every page first, then configures a PrintDocument: copies, direct-to-file
 * output for a Microsoft PDF printer, and a paper size from ElegirPapel. It then draws one image
 * per PrintPage event, scaled to the requested width in millimetres. Prueba renders a small bitmap
 * and sends it through the same Imprimir path at 80 mm width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;

namespace RalveLor.Impresion
{
    /// <summary>
    /// Public fields whose names match the JSON keys of the request body, which
    /// JavaScriptSerializer fills by name.
    /// </summary>
    public class Trabajo
    {
        public string impresora;
        public double ancho_mm;
        public double alto_mm;      // 0 → se calcula por la imagen
        /// <summary>
        /// Clamped to 1..20 when printing, so 0 becomes 1 and 50 becomes 20.
        /// </summary>
        public int copias = 1;
        public string titulo;
        public List<string> paginas;   // png/jpg en base64 (sin prefijo data:)
    }

    public static class Impresora
    {
        /// <summary>Lista de impresoras instaladas.</summary>
        public static List<string> Lista()
        {
            List<string> l = new List<string>();
            foreach (string n in PrinterSettings.InstalledPrinters) l.Add(n);
            return l;
        }

        public static string Predeterminada()
        {
            try { return new PrinterSettings().PrinterName; } catch { return ""; }
        }

        // ---- Medidas: el driver usa centésimas de pulgada ----

        static int Centesimas(double mm) { return (int)Math.Round(mm / 25.4 * 100.0); }

        // ---- Imprimir ----

        public static int Imprimir(Trabajo t)
        {
            // These checks run before any decoding. A null or empty page list, or more than 300
            // pages, throws; the caller reports the message as a 500 reply.
            if (t.paginas == null || t.paginas.Count == 0)
                throw new Exception("El trabajo no trae hojas para imprimir.");
            if (t.paginas.Count > 300)
                throw new Exception("Demasiadas hojas en un solo trabajo (máximo 300).");

            // Decodificar antes: si falla, no se abre la impresora
            List<Image> hojas = new List<Image>();
            try
            {
                foreach (string b64 in t.paginas)
                {
                    string dato = b64;
                    // A data-URL prefix such as "data:image/png;base64," is removed by cutting at
                    // the first comma. A bare base64 string passes unchanged.
                    int coma = dato.IndexOf(',');
                    if (dato.StartsWith("data:") && coma > 0) dato = dato.Substring(coma + 1);
                    // Image.FromStream needs its stream for the image's lifetime, so the stream
                    // stays open. Bad base64 or image data throws here, before any printer is
                    // configured, and the finally block disposes the pages decoded so far.
                    hojas.Add(Image.FromStream(new MemoryStream(Convert.FromBase64String(dato))));
                }

                PrintDocument pd = new PrintDocument();
                pd.DocumentName = string.IsNullOrEmpty(t.titulo) ? "RalveLor" : t.titulo;
                // StandardPrintController sends the job without the progress dialog that the
                // default controller shows.
                pd.PrintController = new StandardPrintController();          // sin diálogos
                pd.PrinterSettings.PrinterName = t.impresora;
                // IsValid is false when no installed printer has this name, so an unknown printer
                // fails before anything is sent.
                if (!pd.PrinterSettings.IsValid)
                    throw new Exception("La impresora «" + t.impresora + "» no existe en este equipo.");

                pd.PrinterSettings.Copies = (short)Math.Max(1, Math.Min(t.copias, 20));

                // Impresoras PDF: escribir directo al archivo, sin diálogo de "Guardar como"
                if (t.impresora.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    t.impresora.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // PDF output goes to a "RalveLor Impresiones" folder under the user's
                    // Documents folder, created if missing.
                    string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RalveLor Impresiones");
                    Directory.CreateDirectory(carpeta);
                    // The name is the sanitized title plus local time to the second, in
                    // yyyyMMdd_HHmmss form.
                    string archivo = Limpiar(pd.DocumentName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf";
                    pd.PrinterSettings.PrintToFile = true;
                    pd.PrinterSettings.PrintFileName = Path.Combine(carpeta, archivo);
                }

                // Alto de cada hoja: lo que mande, o el proporcional de la imagen
                double anchoMm = t.ancho_mm > 0 ? t.ancho_mm : 210.0;
                // The first page alone sets the paper height for the whole job, and a missing
                // width defaults to 210 mm. Example: 80 mm wide and an 800×2000 px image give
                // 80*2000/800 = 200 mm.
                Image m = hojas[0];
                double altoMm = t.alto_mm > 0 ? t.alto_mm : anchoMm * m.Height / m.Width;

                // If no paper size fits, the printer's default size is used unchanged.
                pd.DefaultPageSettings.PaperSize = ElegirPapel(pd.PrinterSettings, anchoMm, altoMm);
                pd.DefaultPageSettings.Landscape = false;
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // With OriginAtMargins false, the drawing origin sits at the printable area's
                // corner, not the paper edge. The offset at the DrawImage call compensates for
                // this.
                pd.OriginAtMargins = false;

                // i is captured by the handler and advances one image per PrintPage event.
                // HasMorePages turns false after the last image.
                int i = 0;
                pd.PrintPage += delegate(object s, PrintPageEventArgs e)
                {
                    Image img = hojas[i];
                    e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    // Compensar el margen físico de la impresora: el dibujo cae sobre el área imprimible
                    float padX = e.PageSettings.HardMarginX * 0.254f;   // centésimas → mm
                    float padY = e.PageSettings.HardMarginY * 0.254f;
                    float ancho = (float)anchoMm;
                    // When alto_mm is 0, each page's height comes from its own aspect ratio. The
                    // paper size, however, was picked from the first page only.
                    float alto = t.alto_mm > 0 ? (float)t.alto_mm : (float)(anchoMm * img.Height / img.Width);

                    float papelW = e.PageSettings.PaperSize.Width * 0.254f;
                    // Paper width is converted from hundredths of an inch to mm. Example: 58 mm
                    // paper with an 80 mm request gives a scale of 0.725, so an 80×200 mm image is
                    // drawn at 58×145 mm. The scale never exceeds 1, so images are never enlarged.
                    float escala = Math.Min(1f, papelW / ancho);          // papel más angosto que el ancho pedido: se reduce

                    // Drawing at minus the hard margin moves the image back to the physical paper
                    // edge.
                    e.Graphics.DrawImage(img, -padX, -padY, ancho * escala, alto * escala);

                    i++;
                    e.HasMorePages = i < hojas.Count;
                };
                pd.Print();
                return hojas.Count;
            }
            finally
            {
                // Runs on success and on failure, including a failed printer check or Print call.
                foreach (Image im in hojas) im.Dispose();
            }
        }

        /// <summary>
        /// Elige un tamaño de papel para el rollo: el que la impresora ya tenga
        /// guardado con ese ancho y alto; si no, propone uno custom; si no, el
        /// predeterminado de la impresora.
        /// </summary>
        static PaperSize ElegirPapel(PrinterSettings ps, double anchoMm, double altoMm)
        {
            PaperSize mejor = null;
            bool hayCustom = false;
            foreach (PaperSize papel in ps.PaperSizes)
            {
                // Custom-kind entries are only noted here, never matched.
                if (papel.Kind == PaperKind.Custom) { hayCustom = true; continue; }
                double w = papel.Width * 0.254, h = papel.Height * 0.254;      // centésimas → mm
                // A stored size fits when its width is within 3 mm of the request and it is at
                // least as tall, with 0.5 mm of slack. The shortest fit wins. Example: for 80×200
                // mm, both 80×297 and 79×210 fit, and 79×210 is chosen.
                if (Math.Abs(w - anchoMm) <= 3 && h + 0.5 >= altoMm)
                    if (mejor == null || papel.Height < mejor.Height) mejor = papel;
            }
            if (mejor != null) return mejor;
            // The new size is given in hundredths of an inch. Example: Centesimas(80) =
            // 80/25.4*100 ≈ 314.96, which rounds to 315.
            if (hayCustom) return new PaperSize("RalveLor", Centesimas(anchoMm), Centesimas(altoMm));
            return ps.DefaultPageSettings.PaperSize;
        }

        static string Limpiar(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // Each invalid file-name character becomes '_', and the result is cut to 60
            // characters.
            return s.Length <= 60 ? s : s.Substring(0, 60);
        }

        // ---- Página de prueba ----

        public static void Prueba(string impresora)
        {
            // The bitmap is 640×420 px. At 80 mm width with no height given, each sheet comes out
            // 80*420/640 = 52.5 mm tall.
            using (Bitmap bmp = new Bitmap(640, 420))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    using (Font f1 = new Font("Arial", 34, FontStyle.Bold))
                    using (Font f2 = new Font("Arial", 18, FontStyle.Regular))
                    {
                        g.DrawString("Ven", f1, new SolidBrush(Color.FromArgb(214, 40, 57)), 20, 20);
                        g.DrawString("Zis", f1, new SolidBrush(Color.FromArgb(11, 35, 80)), 105, 20);
                        g.DrawString("Página de prueba de impresión", f2, Brushes.Black, 22, 100);
                        g.DrawString("Impresora: " + impresora, f2, Brushes.Black, 22, 140);
                        g.DrawString("Equipo: " + Environment.MachineName, f2, Brushes.Black, 22, 180);
                        g.DrawString(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), f2, Brushes.Black, 22, 220);
                        g.DrawRectangle(new System.Drawing.Pen(Color.Black, 3), 10, 10, 619, 399);
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    // Going through Imprimir means the test page uses the same decoding, paper
                    // choice and PDF-to-file handling as real jobs.
                    Imprimir(new Trabajo
                    {
                        impresora = impresora,
                        ancho_mm = 80,
                        titulo = "Prueba RalveLor",
                        paginas = new List<string> { Convert.ToBase64String(ms.ToArray()) }
                    });
                }
            }
        }
    }
}
