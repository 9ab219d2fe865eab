/*
 * Renders a report table to a PDF in memory and returns its bytes, switching to A4 landscape when
 * there are more than six columns. Anchos computes the column widths once from the headers and a
 * sample of formatted rows, with the totals row included in the sample. A do-while loop fills
 * pages row by row and repeats the column header on each. A second pass over the collected pages
 * then appends footers once the page count is known, and Texto draws every cell, truncated with an
 * ellipsis to fit.
 */
using System.Runtime.InteropServices;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;

namespace PuntoVenta.Hardware;

/// <summary>Exporta un TablaReporte a PDF con PdfSharp, ruta managed. La tabla define formatos
/// y totales; aquí solo llegan valores visibles y se repiten encabezados y totales por página.</summary>
public static class ReportePdf
{
    public static byte[] Generar(TablaReporte tabla, string empresa)
    {
        FuentesWindows.Asegurar();
        bool apaisado = tabla.Columnas.Count > 6;
        double paginaAncho = PdfSharp.Drawing.XUnit.FromMillimeter(apaisado ? 297 : 210).Point;
        double paginaAlto = PdfSharp.Drawing.XUnit.FromMillimeter(apaisado ? 210 : 297).Point;
        const double margen = 36;
        double util = paginaAncho - margen * 2;
        var tituloFuente = new XFont("Arial", 14, XFontStyleEx.Bold);
        var titulo2Fuente = new XFont("Arial", 9);
        var encFuente = new XFont("Arial", 8.5, XFontStyleEx.Bold);
        var filaFuente = new XFont("Arial", 8.5);
        var totalFuente = new XFont("Arial", 8.5, XFontStyleEx.Bold);

        using var pdf = new PdfDocument();
        pdf.Info.Title = tabla.Titulo;

        // Data rows keep their order; the totals row, if any, goes last with a flag so it is drawn
        // bold under a rule.
        var filas = tabla.Filas.Select(f => (f, esTotal: false)).ToList();
        if (tabla.Totales is not null) filas.Add((tabla.Totales, true));

        // Totals are placed first in the sequence given to Anchos, so they always fall inside its
        // 300-row sample.
        var anchos = Anchos(tabla, filas.Where(x => x.esTotal).Concat(filas.Where(x => !x.esTotal))
            .Select(x => x.Item1), util, encFuente, totalFuente);
        // Taken once, so every page footer shows the same generation time.
        string generado = ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy HH:mm",
            ConfiguracionRegional.Cultura);

        int f = 0;
        int pagina = 0;
        var paginas = new List<PdfPage>();
        // The do-while always yields at least one page, which carries the header and the no-data
        // message when there are no rows.
        do
        {
            var pagina_ = pdf.AddPage();
            pagina_.Width = PdfSharp.Drawing.XUnit.FromPoint(paginaAncho);
            pagina_.Height = PdfSharp.Drawing.XUnit.FromPoint(paginaAlto);
            paginas.Add(pagina_);
            pagina++;
            using var g = XGraphics.FromPdfPage(pagina_);
            double y = margen;
            if (pagina == 1)   // empresa, título del reporte y periodo.
            {
                g.DrawString(empresa, titulo2Fuente, XBrushes.Gray, margen, y + 9);
                y += 14;
                g.DrawString(tabla.Titulo, tituloFuente, XBrushes.Black, margen, y + 14);
                y += 20;
                if (!string.IsNullOrWhiteSpace(tabla.Subtitulo))
                {
                    g.DrawString(tabla.Subtitulo, titulo2Fuente, XBrushes.DimGray, margen, y + 9);
                    y += 14;
                }
                y += 6;
            }
            // Encabezado de columnas, fondo suave y se repite en cada página.
            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(0xE8, 0xF0, 0xEC)), margen, y, util, 17);
            double cx = margen;
            for (int i = 0; i < tabla.Columnas.Count; i++)
            {
                Texto(g, tabla.Columnas[i].Titulo, encFuente, cx, y, anchos[i], 17, tabla.Columnas[i].Derecha);
                cx += anchos[i];
            }
            y += 17;

            const double pie = 14;
            // f persists across pages, so each page resumes at the first undrawn row. A 15-point
            // row fits while its bottom stays within height - 36 - 14, which is 791.89 on portrait
            // A4.
            for (; f < filas.Count && y + 15 <= paginaAlto - margen - pie; y += 15, f++)
            {
                var (fila, esTotal) = filas[f];
                if (esTotal) g.DrawLine(XPens.Black, margen, y, margen + util, y);
                else if (f % 2 == 1)
                    g.DrawRectangle(new XSolidBrush(XColor.FromArgb(0xF8, 0xF7, 0xF4)), margen, y, util, 15);
                cx = margen;
                for (int i = 0; i < tabla.Columnas.Count; i++)
                {
                    Texto(g, tabla.Formatear(fila[i], i), esTotal ? totalFuente : filaFuente, cx, y,
                        anchos[i], 15, tabla.Columnas[i].Derecha);
                    cx += anchos[i];
                }
            }
            if (filas.Count == 0)
                g.DrawString("Sin datos en el periodo.", filaFuente, XBrushes.Gray, margen + 4, y + 11);
        } while (f < filas.Count);

        for (int i = 0; i < paginas.Count; i++)
        {
            // Append draws over the existing content; footers wait for this pass because "Página x
            // de n" needs the final count.
            using var g = XGraphics.FromPdfPage(paginas[i], XGraphicsPdfPageOptions.Append);
            g.DrawString("Generado " + generado, titulo2Fuente, XBrushes.Gray,
                margen, paginaAlto - margen + 10);
            string num = $"Página {i + 1} de {paginas.Count}";
            double w = g.MeasureString(num, titulo2Fuente).Width;
            g.DrawString(num, titulo2Fuente, XBrushes.Gray, paginaAncho - margen - w, paginaAlto - margen + 10);
        }
        using var ms = new MemoryStream();
        pdf.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Anchos proporcionales al contenido dentro de la página. El recorte a 300 filas no cambia totales.</summary>
    private static double[] Anchos(TablaReporte tabla, IEnumerable<object?[]> filas, double util,
        XFont encabezado, XFont contenido)
    {
        var muestra = filas.Take(300).ToList();
        using var medidor = XGraphics.CreateMeasureContext(new XSize(util, 100), XGraphicsUnit.Point,
            PdfSharp.Drawing.XPageDirection.Downwards);

        // 1) Natural = encabezado/contenido más padding; numéricos nunca reciben anchos arbitrarios.
        var naturales = tabla.Columnas.Select((c, i) =>
        {
            double w = medidor.MeasureString(c.Titulo, encabezado).Width;
            foreach (var fila in muestra)
                w = Math.Max(w, medidor.MeasureString(tabla.Formatear(fila[i], i), contenido).Width);
            // Right-aligned columns get 16 points of padding, others 8; text columns are also
            // capped at 220 times their Ancho value.
            w += c.Derecha ? 16 : 8;
            return c.Tipo == TipoDato.Texto ? Math.Min(w, 220 * c.Ancho) : w;
        }).ToArray();

        // 2) Solo el texto absorbe compresiones/holguras; numéricos conservan su ancho.
        bool[] esTexto = tabla.Columnas.Select(c => c.Tipo == TipoDato.Texto).ToArray();
        double totalNumericos = naturales.Where((_, i) => !esTexto[i]).Sum();
        double totalTextos = naturales.Where((_, i) => esTexto[i]).Sum();
        double espacioTextos = util - totalNumericos;
        // With no text column, all widths scale to fill the usable width exactly.
        if (totalTextos <= 0) return naturales.Select(n => n * util / naturales.Sum()).ToArray();
        if (espacioTextos <= totalTextos)   // espacio menor que el natural: compresión solo sobre texto.
        {
            // Landscape example (usable 769.89): numerics total 400 and texts 150 and 300 leave
            // 369.89 for 450 natural, factor 0.822, giving 123.3 and 246.6. No text column goes
            // below 40, and a negative remainder makes the factor 0, so every text column gets 40.
            double factor = Math.Max(0, espacioTextos) / totalTextos;
            return naturales.Select((n, i) => esTexto[i] ? Math.Max(40, n * factor) : n).ToArray();
        }            // más espacio que el natural: holgura únicamente en texto.
        double extra = espacioTextos - totalTextos;
        // Spare width is shared among text columns in proportion to their natural widths.
        return naturales.Select((n, i) => esTexto[i] ? n + extra * n / totalTextos : n).ToArray();
    }

    private static void Texto(XGraphics g, string texto, XFont fuente, double x, double y,
        double ancho, double alto, bool derecha)
    {
        // Leaves 3 points of padding on each side of the cell.
        double util = ancho - 6;
        if (g.MeasureString(texto, fuente).Width > util)
        {
            // Characters are removed from the end until the text plus ellipsis fits, stopping at
            // one character.
            while (texto.Length > 1 && g.MeasureString(texto + "…", fuente).Width > util)
                texto = texto[..^1];
            texto += "…";
        }
        var s = g.MeasureString(texto, fuente);
        double px = derecha ? x + ancho - 3 - s.Width : x + 3;
        // Right-aligned text ends 3 points before the cell edge. The baseline sits at y + (alto +
        // 0.72 * size) / 2, which is y + 10.56 for a 15-point row at size 8.5.
        g.DrawString(texto, fuente, XBrushes.Black, px, y + (alto + fuente.Size * .72) / 2);
    }
}
