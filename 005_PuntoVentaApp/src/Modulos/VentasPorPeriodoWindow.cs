/*
 * Shows a modal report of product sales between two dates, with the amount sold and the profit
 * totalled in the header. It checks the reporting permission first, then builds the window: date
 * pickers, a totals label, the product grid and a footer note. A local loader queries
 * ServicioProductos with a new context each time and refills both the grid and the totals. The
 * loader runs when the window loads and again whenever either date changes.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PuntoVenta.Core.Peru;
using System.Windows.Controls;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

static class VentasPorPeriodoWindow
{
    public static async Task MostrarAsync(Window owner)
    {
        // Users without the permission get a message, and no window is built.
        if (!Sesion.Puede("reportes_ver")) { MessageBox.Show(owner, "Su usuario no puede ver reportes.", "Ventas por periodo"); return; }
        var v = Piezas.Ventana(owner, "Ventas por periodo", 1050, 700);
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        // Defaults to the first day of the current month: on the 15th, 14 days are subtracted,
        // giving the 1st.
        var desde = new DatePicker { SelectedDate = hoy.AddDays(-(hoy.Day - 1)), Width = 150 };
        var hasta = new DatePicker { SelectedDate = hoy, Width = 150 };
        var totales = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(16,0,0,0), VerticalAlignment = VerticalAlignment.Center };
        var grid = Piezas.Tabla();
        Piezas.Columna(grid, "Código", nameof(ServicioProductos.VentaProducto.Codigo), 130, null);
        Piezas.Columna(grid, "Producto", nameof(ServicioProductos.VentaProducto.Producto), 0);
        Piezas.Columna(grid, "Departamento", nameof(ServicioProductos.VentaProducto.Departamento), 140, null);
        Piezas.Columna(grid, "Cantidad", nameof(ServicioProductos.VentaProducto.Cantidad), 90, "0.###", derecha: true);
        Piezas.Columna(grid, "Vendido", nameof(ServicioProductos.VentaProducto.Importe), 110, "#,##0.00", negrita: true, derecha: true);
        Piezas.Columna(grid, "Costo", nameof(ServicioProductos.VentaProducto.Costo), 100, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Ganancia", nameof(ServicioProductos.VentaProducto.Ganancia), 110, "#,##0.00", derecha: true);
        var panel = new DockPanel { Margin = new Thickness(14) };
        var cabecera = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        cabecera.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        cabecera.Children.Add(desde);
        cabecera.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        cabecera.Children.Add(hasta);
        cabecera.Children.Add(totales);
        DockPanel.SetDock(cabecera, Dock.Top);
        panel.Children.Add(cabecera);
        panel.Children.Add(new TextBlock
        {
            Text = "La ganancia usa el costo promedio actual de cada producto.",
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 6, 0, 0)
        });
        // Docks the note just added, the last child, at the bottom; the grid is added after it, so
        // it is the last child and takes the remaining space.
        DockPanel.SetDock(panel.Children[^1], Dock.Bottom);
        panel.Children.Add(grid);
        v.Content = panel;
        async Task cargar()
        {
            // Each load opens its own context and disposes it when the load ends.
            await using var db = Sesion.NuevoContexto();
            // A cleared picker falls back to today.
            var desdeF = desde.SelectedDate ?? hoy;
            // Passes midnight after the chosen day as the end; for example, a hasta of the 15th is
            // sent as the 16th at 00:00.
            var hastaF = (hasta.SelectedDate ?? hoy).AddDays(1);
            var filas = await new ServicioProductos(db).VentasPorPeriodoAsync(desdeF, hastaF);
            grid.ItemsSource = filas;
            totales.Text = $"Vendido {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Importe))} · Ganancia {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Ganancia))}";
        }
        desde.SelectedDateChanged += async (_, _) => await cargar();
        hasta.SelectedDateChanged += async (_, _) => await cargar();
        // Escape typed inside a date picker's text box is left to the picker instead of closing
        // the window.
        v.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && e.OriginalSource is not System.Windows.Controls.Primitives.DatePickerTextBox) v.Close(); };
        v.Loaded += async (_, _) => await cargar();
        // ShowDialog blocks until the window closes, so every load runs while the dialog is open.
        v.ShowDialog();
        await Task.CompletedTask;
    }
}
