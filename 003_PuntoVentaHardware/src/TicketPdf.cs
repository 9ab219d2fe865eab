using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Hardware;

/// <summary>
/// El mismo ticket, en PDF, para la impresora normal. QR con puros rectángulos (cero bitmaps).
/// Texto en Consolas de tamaño fijo: las columnas quedan alineadas siempre sin medir caracteres.
/// </summary>
public static class TicketPdf
{
    private static readonly object Candado = new();
    private static bool _fuentesListas;

    /// <summary>columnas = 32 para rollo de 58 mm, 48 para el de 80 mm.</summary>
    public static byte[] Generar(TicketPartes ticket, int columnas)
    {
        // The lock makes concurrent first calls install the resolver only once; PDFsharp allows it
        // to be set a single time.
        lock (Candado)
        {
            if (!_fuentesListas)
            {
                // A resolver that is already set is left in place and never replaced.
                if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new FuentesWindows();
                _fuentesListas = true;
            }
        }

        const double margen = 8d;
        // Any value other than 32 is treated as the 80 mm roll.
        var ancho = XUnit.FromMillimeter(columnas == GeneradorTicket.Columnas58mm ? 58 : 80);

        // Tipo monoespaciado: cada carácter ocupa 0,6 em
        var tamanio = (ancho.Point - margen * 2) / columnas / 0.6;
        var fuente = new XFont("Consolas", tamanio);
        var interlineado = tamanio * 1.18;

        var cuerpo = Renglones(ticket.Cuerpo);
        var pie = Renglones(ticket.Pie);

        // The QR is square, no wider than the printable width and capped at 40 mm.
        double altoQr = ticket.TextoQr is null ? 0 : Math.Min(ancho.Point - margen * 2, XUnit.FromMillimeter(40).Point);
        // The height must be computed with the same terms the drawing loop adds to y, or the last
        // lines get cut off.
        double largo = margen * 2
            + (cuerpo.Count + pie.Count) * interlineado
            + (altoQr > 0 ? altoQr + interlineado : 0);

        using var doc = new PdfDocument();
        doc.Info.Title = "Comprobante";

        // El alto depende del contenido: los rollos no tienen largo fijo, se imprime lo que mida
        var pagina = doc.AddPage();
        pagina.Width = XUnit.FromPoint(ancho.Point);
        pagina.Height = XUnit.FromPoint(largo);

        using (var g = XGraphics.FromPdfPage(pagina))
        {
            var y = margen;

            foreach (var r in cuerpo)
            {
                // DrawString positions text by its baseline, so one font size is added to place
                // the line inside its row.
                g.DrawString(r, fuente, XBrushes.Black, margen, y + tamanio);
                y += interlineado;
            }

            if (ticket.TextoQr is not null)
            {
                var matriz = GeneradorQr.Matriz(ticket.TextoQr);
                var cel = altoQr / matriz.Length;
                var x0 = (ancho.Point - altoQr) / 2;
                var y0 = y + interlineado / 2;

                for (var f = 0; f < matriz.Length; f++)
                    for (var c = 0; c < matriz[f].Length; c++)
                        if (matriz[f][c])
                            g.DrawRectangle(XBrushes.Black, x0 + c * cel, y0 + f * cel, cel + 0.05, cel + 0.05);

                y += altoQr + interlineado;
            }

            foreach (var r in pie)
            {
                g.DrawString(r, fuente, XBrushes.Black, margen, y + tamanio);
                y += interlineado;
            }
        }

        using var mem = new MemoryStream();
        doc.Save(mem, false);
        return mem.ToArray();
    }

    private static List<string> Renglones(string texto)
        => texto.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
}
