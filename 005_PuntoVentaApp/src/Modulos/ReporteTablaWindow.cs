/*
 * Shows a report table in a modal window and offers Excel and PDF export for it. `Mostrar` builds
 * a header from the title, subtitle, row count and an optional note, then a grid whose columns
 * bind by position into each row's value array. Each column's format and alignment follow its data
 * type. The four report builders each open a new database context, query
 * `ServicioCatalogoDigemid`, fill a `TablaReporte` whose column list fixes the order of the values
 * passed to `Agregar`, and hand it to `Mostrar` with an explanatory note.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>El reporte en tabla — con título y subtítulo encima — y los
///  exportes a Excel y a PDF.</summary>
internal static class ReporteTablaWindow
{
    /// <summary>
    /// Blocks in `ShowDialog` until the window closes, so callers' database contexts stay open
    /// while the report is on screen.
    /// </summary>
    public static void Mostrar(Window owner, TablaReporte tabla, string? nota = null)
    {
        var v = Piezas.Ventana(owner, tabla.Titulo, 1150, 680);
        var panel = new DockPanel { Margin = new Thickness(14) };
        var cabecera = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        cabecera.Children.Add(new TextBlock
        {
            Text = $"{tabla.Titulo} · {tabla.Subtitulo} · {tabla.Filas.Count} fila(s)",
            FontSize = 15, FontWeight = FontWeights.SemiBold,
        });
        // The note line is added only when a note is given; a null note leaves the header with
        // just the summary line.
        if (nota != null)
            cabecera.Children.Add(new TextBlock
            { Text = nota, Foreground = Ui.Recurso("TintaSuave"), TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(cabecera, Dock.Top);
        panel.Children.Add(cabecera);
        var grid = Piezas.Tabla(28, 13);
        for (int i = 0; i < tabla.Columnas.Count; i++)
        {
            var c = tabla.Columnas[i];
            // Dinero uses two fixed decimals, so 1234.5 shows as "1,234.50". Cantidad shows up to
            // three decimals, so 2.5 shows as "2.5". Texto and Entero get no format string.
            string? fmt = c.Tipo switch
            {
                Core.Reportes.TipoDato.Dinero => "#,##0.00",
                Core.Reportes.TipoDato.Cantidad => "#,##0.###",
                Core.Reportes.TipoDato.Fecha => "dd/MM/yyyy",
                Core.Reportes.TipoDato.FechaHora => "dd/MM/yyyy HH:mm",
                _ => null,
            };
            // The binding path "[i]" reads element i of each row array, so column i shows the
            // value in position i of every row. Money, quantity and integer columns are
            // right-aligned.
            Piezas.Columna(grid, c.Titulo, $"[{i}]", 0, fmt, derecha: c.Tipo is
                Core.Reportes.TipoDato.Dinero or Core.Reportes.TipoDato.Cantidad or Core.Reportes.TipoDato.Entero);
        }
        // Each row is copied into a new array in which DateOnly values become a DateTime at
        // midnight; all other values pass through unchanged.
        grid.ItemsSource = tabla.Filas
            .Select(f => f.Select(x => x is DateOnly d ? (object)d.ToDateTime(TimeOnly.MinValue) : x).ToArray())
            .ToList();
        // Both actions call the same exporter with the same table and differ only in the flag:
        // true for Excel, false for PDF.
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE74E", "Excel", async (_, _) => await Exportador.GuardarAsync(v, tabla, true), null, true),
            Piezas.Accion("\uE8A5", "PDF", async (_, _) => await Exportador.GuardarAsync(v, tabla, false)));
        DockPanel.SetDock(barra, Dock.Bottom);
        panel.Children.Add(barra);
        // The grid is added last, after the top header and the bottom bar, so it takes whatever
        // space the DockPanel has left between them.
        panel.Children.Add(grid);
        v.Content = panel;
        // PreviewKeyDown sees Escape before the focused grid does, so Escape closes the window
        // from anywhere inside it.
        v.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; v.Close(); } };
        v.ShowDialog();
    }

    public static async Task StockCeroAsync(Window owner)
    {
        // The context is disposed only after `Mostrar` returns, that is, after the user closes the
        // report.
        await using var db = Sesion.NuevoContexto();
        var productos = await new ServicioCatalogoDigemid(db).StockCeroAsync();
        var tabla = new TablaReporte("Stock en cero o negativo",
            ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy HH:mm"),
            new[] { new ColumnaReporte("Código", Core.Reportes.TipoDato.Texto, 1),
                    new ColumnaReporte("Producto", Core.Reportes.TipoDato.Texto, 2.5),
                    new ColumnaReporte("Laboratorio", Core.Reportes.TipoDato.Texto, 1),
                    new ColumnaReporte("Stock", Core.Reportes.TipoDato.Cantidad, 1),
                    new ColumnaReporte("Mínimo", Core.Reportes.TipoDato.Cantidad, 1) });
        // The code shown is the barcode, or the internal code if there is no barcode, or an empty
        // string if there is neither.
        foreach (var p in productos)
            tabla.Agregar(p.CodigoBarras ?? p.CodigoInterno ?? "", p.Nombre, p.Laboratorio ?? "",
                p.Stock, p.StockMinimo);
        Mostrar(owner, tabla, "Productos activos con inventario que no tienen existencias o " +
            "quedaron en negativo (ventas sin stock). Corrija con compras o ajustes.");
    }

    public static async Task LibroFiscalizadasAsync(Window owner)
    {
        // The range runs from the first day of the current month to today, both in Lima time; for
        // example, on the 17th it covers days 1 through 17.
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        var desde = new DateOnly(hoy.Year, hoy.Month, 1);
        await using var db = Sesion.NuevoContexto();
        var filas = await new ServicioCatalogoDigemid(db).LibroFiscalizadasAsync(desde, hoy);
        var tabla = new TablaReporte("Libro de sustancias fiscalizadas",
            $"Del {desde:dd/MM/yyyy} al {hoy:dd/MM/yyyy}",
            new[] { new ColumnaReporte("Fecha", Core.Reportes.TipoDato.FechaHora, 1),
                    new ColumnaReporte("Comprobante", Core.Reportes.TipoDato.Texto, 1),
                    new ColumnaReporte("Cliente", Core.Reportes.TipoDato.Texto, 1.5),
                    new ColumnaReporte("Producto", Core.Reportes.TipoDato.Texto, 2),
                    new ColumnaReporte("Principio activo", Core.Reportes.TipoDato.Texto, 1),
                    new ColumnaReporte("Unidades", Core.Reportes.TipoDato.Cantidad, 1),
                    new ColumnaReporte("mg totales", Core.Reportes.TipoDato.Cantidad, 1),
                    new ColumnaReporte("Condición", Core.Reportes.TipoDato.Texto, 1) });
        // The eight values are passed in the same order as the eight columns above, so the Fecha
        // value lands in the FechaHora column.
        foreach (var f in filas)
            tabla.Agregar(f.Fecha, f.Documento, f.Cliente, f.Producto, f.PrincipioActivo,
                f.Unidades, f.MgTotal, f.Condicion);
        Mostrar(owner, tabla, "Ventas del mes de productos marcados como sustancia controlada o " +
            "psicotrópico. Registre el mg por unidad en cada producto para el total de sustancia.");
    }

    public static async Task PreciosOppfAsync(Window owner)
    {
        await using var db = Sesion.NuevoContexto();
        var filas = await new ServicioCatalogoDigemid(db).PreciosOppfAsync();
        var tabla = new TablaReporte("Reporte de precios OPPF",
            ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy"),
            new[] { new ColumnaReporte("Código OPPF", Core.Reportes.TipoDato.Texto, 1),
                    new ColumnaReporte("Producto", Core.Reportes.TipoDato.Texto, 2.5),
                    new ColumnaReporte("Registro sanitario", Core.Reportes.TipoDato.Texto, 1),
                    new ColumnaReporte("Presentación", Core.Reportes.TipoDato.Texto, 1),
                    new ColumnaReporte("Precio", Core.Reportes.TipoDato.Dinero, 1) });
        foreach (var f in filas)
            tabla.Agregar(f.CodigoOppf, f.Producto, f.RegistroSanitario ?? "", f.Presentacion, f.Precio);
        Mostrar(owner, tabla, "Medicamentos con código DIGEMID/OPPF y sus precios por unidad y por " +
            "presentación, para informar al Observatorio de Productos Farmacéuticos.");
    }

    public static async Task FormasFarmaceuticasAsync(Window owner)
    {
        // The catalog is made sure to be loaded before the form list is queried from it.
        await CatalogoDigemidWindow.AsegurarCargadoAsync(owner);
        await using var db = Sesion.NuevoContexto();
        var formas = await new ServicioCatalogoDigemid(db).FormasFarmaceuticasAsync();
        var tabla = new TablaReporte("Formas farmacéuticas", "Según el catálogo DIGEMID",
            new[] { new ColumnaReporte("Forma farmacéutica", Core.Reportes.TipoDato.Texto, 3) });
        // The table has a single column, so each form becomes a one-cell row.
        foreach (var f in formas) tabla.Agregar(f);
        Mostrar(owner, tabla, "Estas formas aparecen como opciones al registrar un medicamento.");
    }
}
