/*
 * Builds a user-manual PDF in memory and returns its bytes: a cover, one or more index pages, then
 * each section starting on a new page, with a footer on every page after the cover. Generar first
 * measures every section with PaginasQueOcupa so the index can print start pages before those
 * pages are drawn. PaginasQueOcupa and DibujarSeccion must keep the same fonts, spacing and break
 * rule, or the index numbers drift from the real pages. Every loaded image goes into one shared
 * list that Generar disposes after saving.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PuntoVenta.Hardware;

/// <summary>Manual de usuario renderizado con PdfSharp (ruta puro managed, sin PuppeteerSharp).
/// Portada + índice + una página nueva por sección.</summary>
public static class ManualUsuarioPdf
{
    private const double Margen = 40.0;
    /// <summary>
    /// Index entries per index page; index pages are the section count divided by this and rounded
    /// up, so 45 sections give 2.
    /// </summary>
    private const int EntradasPorPaginaIndice = 40;
    private static readonly XColor Azul = XColor.FromArgb(0x15, 0x5C, 0x7A);
    private static readonly XColor Gris = XColor.FromArgb(0x5F, 0x6E, 0x7C);

    public static byte[] Generar(PortadaManual portada, IReadOnlyList<SeccionManual> secciones,
        string carpetaImagenes, string? logoPath = null)
    {
        FuentesWindows.Asegurar();
        const double paginaAncho = 210.0 / 25.4 * 72.0;   // A4 en puntos (72/pulgada)
        const double paginaAlto = 297.0 / 25.4 * 72.0;
        // Usable width 595.28 - 2 * 40 = 515.28 points, shared by measuring and drawing so text
        // wraps identically in both passes.
        double util = paginaAncho - 2 * Margen;
        var imagenes = new List<XImage>();                // diferidas hasta guardar.
        var pdf = new PdfDocument();
        try
        {
            pdf.Info.Title = portada.Producto + " — " + portada.Subtitulo;
            pdf.Info.Author = portada.Autor;

            // 1) Mapa de páginas primero; el índice se renderiza al final.
            int indicePaginas = (int)Math.Ceiling(secciones.Count / (double)EntradasPorPaginaIndice);
            // inicio[i] is the absolute page where section i starts, counting the cover as page 1,
            // the same numbering the footers print.
            var inicio = new int[secciones.Count];
            // Last page used so far, cover plus index pages: with 45 sections this is 3, so
            // section 1 starts on page 4, and if it fills 2 pages section 2 starts on page 6.
            int pagina = 1 + indicePaginas;
            for (int i = 0; i < secciones.Count; i++)
            {
                inicio[i] = pagina + 1;
                pagina += PaginasQueOcupa(secciones[i], util, paginaAlto, carpetaImagenes, imagenes);
            }

            // A missing or unreadable logo yields null, and the cover then draws its fallback
            // mark.
            var logo = (logoPath is not null && File.Exists(logoPath)) ? TryImagen(logoPath, imagenes) : null;
            Portada(pdf, portada, paginaAncho, paginaAlto, logo);
            // Pages are appended in call order, so cover, index and sections must be drawn in this
            // sequence for inicio to match.
            Indice(pdf, portada, secciones, inicio, paginaAncho, paginaAlto, indicePaginas);

            for (int i = 0; i < secciones.Count; i++)
                DibujarSeccion(pdf, secciones[i], i + 1, paginaAncho, paginaAlto, util, carpetaImagenes, imagenes);

            // 2) Pies de página en todas las páginas salvo la portada.
            PiesDePagina(pdf, portada, paginaAncho, paginaAlto);

            using var ms = new MemoryStream();
            pdf.Save(ms);
            foreach (var img in imagenes) img.Dispose();  // al guardar ya no se necesitan.
            return ms.ToArray();
        }
        finally
        {
            // The document is disposed whether or not drawing or saving throws.
            pdf.Dispose();
        }
    }

    /// <summary>Cuántas páginas ocupará la sección: se mide sin dibujar para mapear el índice
    /// antes de renderizar.</summary>
    private static int PaginasQueOcupa(SeccionManual s, double util, double alto, string carpeta, List<XImage> vivas)
    {
        using var g = XGraphics.CreateMeasureContext(new XSize(util, alto), XGraphicsUnit.Point, XPageDirection.Downwards);
        XImage? img = Cargar(carpeta, s.Imagen, vivas);
        const double topeBloque = 44;   // where DibujarSeccion resumes on a new page
        var fuenteCuerpo = new XFont("Arial", 10.5);
        // This computes the height before the steps: the title block, the wrapped intro if
        // present, and the image with its gap if present.
        double y = Margen + 32
            + (string.IsNullOrWhiteSpace(s.Intro) ? 0 : Envolver(g, s.Intro, fuenteCuerpo, util).Count * 14 + 4)
            + (img is null ? 0 : AltoImagen(img, util) + 14);
        // y mirrors DibujarSeccion: 72 points after the title block (40 + 22 + 10), then 14 per
        // intro line plus 4, then the image height plus 14.
        int paginas = 1;
        foreach (var paso in s.Pasos)
        {
            int lineas = Envolver(g, "•  " + paso, fuenteCuerpo, util - 14).Count;
            int alturaPaso = lineas * 14 + 4;
            // Same test as DibujarSeccion: a step whose bottom would pass 841.89 - 40 - 16 =
            // 785.89 moves whole to a new page, so steps are never split.
            if (y + alturaPaso > alto - Margen - 16) { paginas++; y = topeBloque; }
            y += alturaPaso;
        }
        return paginas;
    }
    /// <summary>
    /// Height scaled to the usable width keeping the aspect ratio, capped at 320; an 800x600 image
    /// gives 515.28 * 600 / 800 = 386.46, so 320.
    /// </summary>
    private static double AltoImagen(XImage? img, double util)
        => img is null ? 0 : Math.Min(util * img.PixelHeight / img.PixelWidth, 320);
    /// <summary>
    /// Returns null when the file is absent or loading throws one of the listed exceptions; other
    /// exceptions propagate. Each loaded image is added to vivas so it stays alive until the
    /// document is saved.
    /// </summary>
    private static XImage? Cargar(string carpeta, string imagen, List<XImage> vivas)
    {
        string path = Path.Combine(carpeta, imagen);
        if (!File.Exists(path)) return null;
        try { var img = XImage.FromFile(path); vivas.Add(img); return img; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { return null; }
    }
    /// <summary>
    /// Same loading rule as Cargar, for a full path the caller has already checked exists.
    /// </summary>
    private static XImage? TryImagen(string ruta, List<XImage> vivas)
    {
        try { var img = XImage.FromFile(ruta); vivas.Add(img); return img; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Draws the cover on a new page: a blue band across the top, then either the logo with a
    /// caption or the fallback mark with product and subtitle, and a contact block near the bottom.
    /// </summary>
    private static void Portada(PdfDocument pdf, PortadaManual p, double ancho, double alto, XImage? logo)
    {
        var g = XGraphics.FromPdfPage(NuevaPagina(pdf, ancho, alto));
        try
        {
            g.DrawRectangle(new XSolidBrush(Azul), 0, 0, ancho, 200);
            if (logo is not null)
            {
                // Logo width is at most 440 points and its height follows the image ratio, so the
                // caption always sits 20 points below the logo.
                double w = Math.Min(ancho - 80, 440);
                double h = w * logo.PixelHeight / logo.PixelWidth;
                g.DrawImage(logo, (ancho - w) / 2, 255, w, h);
                g.DrawString("Manual de usuario", new XFont("Arial", 20), new XSolidBrush(Azul),
                    new XRect(0, 275 + h, ancho, 30), XStringFormats.Center);
            }
            else
            {
                // Marca de respaldo cuando falta el recurso.
                const double lado = 74;
                g.DrawRoundedRectangle(XBrushes.White, ancho / 2 - lado / 2, 60, lado, lado, 18, 18);
                g.DrawString("F", new XFont("Arial", 46, XFontStyleEx.Bold), new XSolidBrush(Azul),
                    new XRect(ancho / 2 - lado / 2, 60, lado, lado), XStringFormats.Center);
                g.DrawString(p.Producto, new XFont("Arial", 30, XFontStyleEx.Bold), XBrushes.Black,
                    new XRect(0, 250, ancho, Margen), XStringFormats.Center);
                g.DrawString("Manual de usuario", new XFont("Arial", 20), new XSolidBrush(Azul),
                    new XRect(0, 296, ancho, 30), XStringFormats.Center);
                g.DrawString(p.Subtitulo, new XFont("Arial", 12), new XSolidBrush(Gris),
                    new XRect(0, 330, ancho, 20), XStringFormats.Center);
            }
            // The contact block starts 150 points above the bottom; each Linea call draws centred
            // text and moves y down by the font size plus 8.
            double y = alto - 150;
            g.DrawLine(new XPen(XColor.FromArgb(0xDD, 0xE3, 0xE8)), Margen, y, ancho - Margen, y);
            y += 16;
            Linea(p.Autor, 14, true); Linea("Más información: " + p.Web, 12, false);
            Linea("Celular y WhatsApp: " + p.Whatsapp, 12, false); Linea(p.Fecha, 10, false);

            void Linea(string t, double size, bool bold)
            {
                g.DrawString(t, new XFont("Arial", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular),
                    XBrushes.Black, new XRect(0, y, ancho, size + 6), XStringFormats.TopCenter);
                y += size + 8;
            }
        }
        finally { g.Dispose(); }
    }
    /// <summary>
    /// Draws the index over paginasIndice pages, 40 entries each, so entry i lands on index page i
    /// / 40. Only the first page carries the title, which uses 44 points.
    /// </summary>
    private static void Indice(PdfDocument pdf, PortadaManual portada, IReadOnlyList<SeccionManual> secciones,
        int[] inicio, double ancho, double alto, int paginasIndice)
    {
        var titulo = new XFont("Arial", 18, XFontStyleEx.Bold);
        var fuente = new XFont("Arial", 11);
        for (int p = 0; p < paginasIndice; p++)
        {
            var g = XGraphics.FromPdfPage(NuevaPagina(pdf, ancho, alto));
            double y = Margen;
            if (p == 0)
            {
                g.DrawString("Contenido", titulo, XBrushes.Black, Margen, y + 16);
                g.DrawLine(new XPen(Azul, 2), Margen, y + 26, ancho - Margen, y + 26);
                y += 44;
            }
            // The bounds clip the last page to the remaining sections; with 45 sections the second
            // page lists entries 41 to 45.
            for (int i = p * EntradasPorPaginaIndice; i < Math.Min(secciones.Count, (p + 1) * EntradasPorPaginaIndice); i++)
            {
                string n = $"{i + 1}.  {secciones[i].Titulo}";
                g.DrawString(n, fuente, XBrushes.Black, 44, y + 11);
                string pag = inicio[i].ToString();
                double w = g.MeasureString(pag, fuente).Width;
                g.DrawString(pag, fuente, new XSolidBrush(Gris), ancho - Margen - w, y + 11);
                y += 17.5;
            }
            g.Dispose();
        }
    }
    /// <summary>
    /// Draws one section from a fresh page: numbered title with underline, wrapped intro, centred
    /// image, then bullet steps, adding pages as needed. Its page count must equal what
    /// PaginasQueOcupa predicted.
    /// </summary>
    private static void DibujarSeccion(PdfDocument pdf, SeccionManual s, int numero,
        double ancho, double alto, double util, string carpeta, List<XImage> vivas)
    {
        var g = XGraphics.FromPdfPage(NuevaPagina(pdf, ancho, alto));
        double y = Margen;
        g.DrawString($"{numero}.  {s.Titulo}", new XFont("Arial", 16, XFontStyleEx.Bold),
            XBrushes.Black, Margen, y + 14);
        y += 22;
        g.DrawLine(new XPen(Azul, 1.5), Margen, y, ancho - Margen, y);
        y += 10;
        if (!string.IsNullOrWhiteSpace(s.Intro))
        {
            foreach (var l in Envolver(g, s.Intro, new XFont("Arial", 10.5), util))
            {
                g.DrawString(l, new XFont("Arial", 10.5), new XSolidBrush(Gris), Margen, y + 9);
                y += 14;
            }
            y += 4;
        }
        // Imagen: respeta la proporción original, capada para que quepa con los pasos.
        XImage? img = Cargar(carpeta, s.Imagen, vivas);
        if (img is not null)
        {
            // Height is capped first and width derived from it, so a capped image shrinks
            // proportionally; 800x600 becomes 426.67 wide, centred at x = 40 + (515.28 - 426.67) /
            // 2 = 84.3.
            double imgH = Math.Min(util * img.PixelHeight / img.PixelWidth, 320);
            double imgW = imgH * img.PixelWidth / img.PixelHeight;
            double x = Margen + (util - imgW) / 2;
            g.DrawImage(img, x, y, imgW, imgH);
            g.DrawRectangle(new XPen(XColor.FromArgb(0xCC, 0xD4, 0xDA), .8), x, y, imgW, imgH);
            y += imgH + 14;
        }
        var fuenteCuerpo = new XFont("Arial", 10.5);
        foreach (var paso in s.Pasos)
        {
            var lineas = Envolver(g, "•  " + paso, fuenteCuerpo, util - 14);
            int alturaPaso = lineas.Count * 14 + 4;
            if (y + alturaPaso > alto - Margen - 16)
            {
                // The current graphics object is disposed before the next page opens, and drawing
                // resumes at 44, the value PaginasQueOcupa uses as topeBloque.
                g.Dispose();
                g = XGraphics.FromPdfPage(NuevaPagina(pdf, ancho, alto));
                y = 44;
            }
            bool primera = true;
            foreach (var l in lineas)
            {
                // Only the first wrapped line carries the bullet; continuation lines are indented
                // 14 points, matching the 14 taken off the wrap width.
                g.DrawString(l, fuenteCuerpo, XBrushes.Black, Margen + (primera ? 0 : 14), y + 10);
                y += 14;
                primera = false;
            }
            y += 4;
        }
        g.Dispose();
    }
    /// <summary>
    /// Starts at index 1 to skip the cover and runs once all pages exist; the printed number i + 1
    /// uses the same numbering as the index.
    /// </summary>
    private static void PiesDePagina(PdfDocument pdf, PortadaManual p, double ancho, double alto)
    {
        var fuente = new XFont("Arial", 8);
        for (int i = 1; i < pdf.PageCount; i++)
        {
            var g = XGraphics.FromPdfPage(pdf.Pages[i]);
            g.DrawLine(new XPen(XColor.FromArgb(0xEA, 0xEE, 0xF1), .8),
                Margen, alto - Margen + 8, ancho - Margen, alto - Margen + 8);
            g.DrawString($"{p.Producto} · {p.Web} · WhatsApp {p.Whatsapp}", fuente, new XSolidBrush(Gris),
                Margen, alto - Margen + 20);
            string pie = $"Página {i + 1}";
            double w = g.MeasureString(pie, fuente).Width;
            g.DrawString(pie, fuente, new XSolidBrush(Gris), ancho - Margen - w, alto - Margen + 20);
            g.Dispose();
        }
    }

    /// <summary>Compatibilidad: el texto llega con '\n' explícitos; PdfSharp no envuelve
    /// por sí solo, así que se parte por palabras para respetar el ancho útil.</summary>
    private static List<string> Envolver(XGraphics g, string texto, XFont fuente, double ancho)
    {
        // Each '\n' block yields at least one line, so an empty block gives a blank line and empty
        // text returns one empty string.
        var lineas = new List<string>();
        foreach (var bloque in texto.Split('\n'))
        {
            string actual = "";
            foreach (var palabra in bloque.Split(' '))
            {
                var prueba = actual.Length == 0 ? palabra : actual + " " + palabra;
                // The actual.Length check keeps a word wider than the limit on its own line
                // instead of emitting an empty line before it.
                if (g.MeasureString(prueba, fuente).Width > ancho && actual.Length > 0)
                {
                    lineas.Add(actual);
                    actual = palabra;
                }
                else actual = prueba;
            }
            lineas.Add(actual);
        }
        return lineas;
    }

    private static PdfPage NuevaPagina(PdfDocument pdf, double ancho, double alto)
    {
        var page = pdf.AddPage();
        page.Width = XUnit.FromPoint(ancho);
        page.Height = XUnit.FromPoint(alto);
        return page;
    }
}
