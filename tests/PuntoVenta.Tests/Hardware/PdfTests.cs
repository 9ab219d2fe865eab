/*
 * Checks that the three PDF generators produce a PDF and draw what is expected. Rectangulos
 * inflates each content stream and counts rectangle operators. A QR is drawn as one rectangle per
 * dark module, so ModulosQr, taken from the same QR text that the shared test sale carries, acts
 * as the threshold: at least that many rectangles means the QR is present, and fewer means it is
 * not. The report test counts page objects instead. Fonts are installed in the constructor, which
 * xUnit runs before every test.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Hardware;
using PuntoVenta.Stubs.Fuentes;
using Xunit;

namespace PuntoVenta.Tests.Hardware;

public class PdfTests
{
    // Módulos oscuros del QR de la venta: el PDF los dibuja como rectángulos.
    private static readonly int ModulosQr = GeneradorQr.Matriz(VentaDePrueba.Qr).Sum(f => f.Count(m => m));

    public PdfTests() => FuentesDejaVu.Instalar();

    /// <summary>Cuenta los rectángulos ("re") de los flujos de contenido, que PDFsharp guarda con FlateDecode.</summary>
    private static int Rectangulos(byte[] pdf)
    {
        // Latin1 maps each byte to exactly one char, so string indexes equal byte offsets into
        // pdf, and the MemoryStream slice below depends on that.
        string s = Encoding.Latin1.GetString(pdf);
        int total = 0;
        for (int i = s.IndexOf("stream\n", StringComparison.Ordinal); i >= 0; i = s.IndexOf("stream\n", i + 1, StringComparison.Ordinal))
        {
            // When this "stream" is the tail of "endstream", the char three places back is the 'e'
            // of "end".
            if (i > 2 && s[i - 3] == 'e') continue;   // "endstream"
            int fin = s.IndexOf("endstream", i, StringComparison.Ordinal);
            // A stream that is not zlib data throws InvalidDataException and is skipped, so only
            // compressed content streams add to the total.
            try
            {
                // The offset i + 7 skips "stream\n", and the slice runs up to the next
                // "endstream".
                using var z = new ZLibStream(new MemoryStream(pdf, i + 7, fin - i - 7), CompressionMode.Decompress);
                using var r = new StreamReader(z, Encoding.Latin1);
                // A space, "re" and whitespace matches the PDF rectangle operator.
                total += Regex.Matches(r.ReadToEnd(), @" re\s").Count;
            }
            catch (InvalidDataException) { }
        }
        return total;
    }

    private static void EsPdf(byte[] pdf) => Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));

    [Fact]
    public void TicketPdfDibujaElTicketConSuQr()
    {
        var pdf = TicketPdf.Generar(VentaDePrueba.Partes(), 48);
        EsPdf(pdf);
        Assert.True(Rectangulos(pdf) >= ModulosQr);
    }

    [Fact]
    public void ComprobanteA4LlevaQrYLaNotaDeVentaNo()
    {
        var boleta = ComprobanteA4Pdf.Generar(VentaDePrueba.Datos("03"));
        var nota = ComprobanteA4Pdf.Generar(VentaDePrueba.Datos("NV"));
        EsPdf(boleta);
        EsPdf(nota);
        Assert.True(Rectangulos(boleta) >= ModulosQr);
        // The note of sale draws no QR, so its rectangle count must stay below the module count.
        Assert.True(Rectangulos(nota) < ModulosQr);
    }

    [Fact]
    public void ReportePdfReparteLasFilasEnPaginas()
    {
        var t = new TablaReporte("Ventas", "Diciembre 2026",
            [new ColumnaReporte("Producto"), new ColumnaReporte("Cant.", TipoDato.Cantidad), new ColumnaReporte("Importe", TipoDato.Monto)]);
        // The 100 rows plus the totals row are the 101 rows behind the page arithmetic below: 45 +
        // 49 + 7.
        for (int i = 0; i < 100; i++) t.Agregar("Producto " + i, 1.5m, 12.5m * i);
        t.Totales = ["TOTAL", 150m, 61875m];

        var pdf = ReportePdf.Generar(t, "BODEGA EL SOL SAC");

        // In the page regex, \b keeps /Pages out of the count, so there is one match per page
        // object.
        EsPdf(pdf);
        // 45 filas en la primera página (lleva título), 49 en las siguientes: 101 filas, 3 páginas.
        Assert.Equal(3, Regex.Matches(Encoding.Latin1.GetString(pdf), @"/Type\s*/Page\b").Count);
    }
}
