/*
 * Checks that LibroExcel.Generar turns a TablaReporte into an xlsx workbook that ClosedXML reads
 * back as one sheet. The sheet holds a header row, typed data rows and a totals row, in the
 * table's own order.
 */
using ClosedXML.Excel;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Hardware;
using Xunit;

namespace PuntoVenta.Tests.Hardware;

public class LibroExcelTests
{
    [Fact]
    public void ElLibroSeLeeConLasFilasYTotalesDeLaTabla()
    {
        var t = new TablaReporte("Ventas 01/12/2026", null,
            [new ColumnaReporte("Fecha", TipoDato.Fecha), new ColumnaReporte("Cliente"), new ColumnaReporte("Total", TipoDato.Monto)]);
        t.Agregar(new DateOnly(2026, 12, 1), "Ana Pérez", 12.50m);
        t.Agregar(new DateOnly(2026, 12, 2), "Luis Rojas", 30m);
        // The totals are given by hand: an empty first column, a label, and 12.50 + 30 = 42.50.
        t.Totales = [null, "TOTAL", 42.50m];

        using var libro = new XLWorkbook(new MemoryStream(LibroExcel.Generar([t])));

        var hoja = Assert.Single(libro.Worksheets);
        Assert.Equal("Ventas 01122026", hoja.Name);   // Excel no admite "/" en el nombre de la hoja
        Assert.Equal(["Fecha", "Cliente", "Total"], hoja.Row(1).Cells(1, 3).Select(c => c.GetString()));
        // Row 1 holds the headers, rows 2 and 3 the data and row 4 the totals, which is why the
        // last used row is 4; the date column comes back as a DateTime.
        Assert.Equal(new DateTime(2026, 12, 2), hoja.Cell(3, 1).GetDateTime());
        Assert.Equal("Luis Rojas", hoja.Cell(3, 2).GetString());
        Assert.Equal(42.50m, hoja.Cell(4, 3).GetValue<decimal>());
        Assert.Equal(4, hoja.LastRowUsed()!.RowNumber());
    }
}
