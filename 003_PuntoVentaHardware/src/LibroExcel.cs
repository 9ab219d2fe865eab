using ClosedXML.Excel;
using PuntoVenta.Core.Reportes;

namespace PuntoVenta.Hardware;

/// <summary>Exporta uno o varios TablaReporte a un libro de Excel (.xlsx): una hoja por tabla,
/// encabezados, filas y totales. El hermano en Excel de <see cref="ReportePdf"/>.</summary>
public static class LibroExcel
{
    public static byte[] Generar(IEnumerable<TablaReporte> tablas)
    {
        using var libro = new XLWorkbook();
        foreach (var tabla in tablas)
        {
            // Titles are cleaned and made unique, so any title becomes a valid sheet name.
            var hoja = libro.Worksheets.Add(NombreHoja(libro, tabla.Titulo));
            for (int i = 0; i < tabla.Columnas.Count; i++)
            {
                hoja.Cell(1, i + 1).Value = tabla.Columnas[i].Titulo;
                // The format applies to the whole column. The header cell keeps its text.
                hoja.Column(i + 1).Style.NumberFormat.Format = Formato(tabla.Columnas[i].Tipo);
            }
            hoja.Row(1).Style.Font.Bold = true;

            // Data starts on row 2, under the header.
            int r = 2;
            foreach (var fila in tabla.Filas) Escribir(hoja, tabla, fila, r++);
            if (tabla.Totales is not null)
            {
                // The totals row goes right after the last data row.
                Escribir(hoja, tabla, tabla.Totales, r);
                hoja.Row(r).Style.Font.Bold = true;
            }
        }
        using var ms = new MemoryStream();
        libro.SaveAs(ms);
        return ms.ToArray();
    }

    // Números y fechas van como valores, para que Excel pueda sumar y ordenar; el resto, como texto.
    private static void Escribir(IXLWorksheet hoja, TablaReporte tabla, object?[] fila, int r)
    {
        // Cells beyond the columns are ignored. Short rows leave the remaining cells empty.
        for (int i = 0; i < tabla.Columnas.Count && i < fila.Length; i++)
        {
            var celda = hoja.Cell(r, i + 1);
            switch (fila[i])
            {
                case null: break;
                case string s: celda.Value = s; break;
                case decimal m: celda.Value = m; break;
                case double d: celda.Value = d; break;
                case float x: celda.Value = x; break;
                case int n: celda.Value = n; break;
                case long n: celda.Value = n; break;
                case DateTime f: celda.Value = f; break;
                // A DateOnly becomes midnight of that day.
                case DateOnly f: celda.Value = f.ToDateTime(TimeOnly.MinValue); break;
                case bool b: celda.Value = b; break;
                // Any other type is written as the table's formatted text.
                default: celda.Value = tabla.Formatear(fila[i], i); break;
            }
        }
    }

    private static string Formato(TipoDato tipo) => tipo switch
    {
        TipoDato.Monto => "#,##0.00",
        TipoDato.Cantidad => "#,##0.###",
        TipoDato.Entero => "0",
        TipoDato.Fecha => "dd/MM/yyyy",
        TipoDato.FechaHora => "dd/MM/yyyy HH:mm",
        _ => "General"
    };

    // Excel limita el nombre de la hoja a 31 caracteres, sin : \ / ? * [ ] y sin repetirse.
    private static string NombreHoja(XLWorkbook libro, string titulo)
    {
        var limpio = string.Concat(titulo.Where(ch => ":\\/?*[]".IndexOf(ch) < 0)).Trim();
        if (limpio.Length == 0) limpio = "Reporte";
        if (limpio.Length > 31) limpio = limpio[..31];
        var nombre = limpio;
        // Repeats get a suffix from (2): "Ventas", "Ventas (2)", "Ventas (3)".
        for (int n = 2; libro.Worksheets.Contains(nombre); n++)
        {
            var sufijo = " (" + n + ")";
            // The base is cut so the name plus suffix fits in 31. A 31-character title with " (2)"
            // keeps 27.
            nombre = limpio[..Math.Min(limpio.Length, 31 - sufijo.Length)] + sufijo;
        }
        return nombre;
    }
}
