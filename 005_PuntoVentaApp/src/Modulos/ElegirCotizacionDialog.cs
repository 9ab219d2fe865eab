/*
 * Shows a modal window where the user searches open quotes from the last 90 days and picks one to
 * load into the current sale. When the window loads and on every change to the search text, the
 * query reruns and refills the grid, then preselects the first row. Enter or a double click stores
 * the selected quote's Id in a captured local and closes the window with a true result, while
 * Escape closes it with false. The arrow keys are caught at window level, so they move the grid
 * selection even while the user is typing in the search box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Buscador de cotizaciones abiertas para <b>convertir una en la venta actual</b>. Lista solo
/// las abiertas de los últimos 90 días; Enter o doble clic carga lo que eligió.
/// </summary>
internal static class ElegirCotizacionDialog
{
    /// <summary>Devuelve el Id de la cotización elegida, o null si se canceló.</summary>
    public static long? Mostrar(Window owner)
    {
        var v = Piezas.Ventana(owner, "Abrir cotización o pedido", 900, 560);
        var root = new DockPanel { Margin = new Thickness(16) };

        var buscar = new TextBox { FontSize = 18 };
        var busq = new StackPanel();
        busq.Children.Add(Ui.Etiqueta("Buscar por cliente, celular o número (solo abiertas de los últimos 90 días)"));
        busq.Children.Add(buscar);
        DockPanel.SetDock(busq, Dock.Top);
        root.Children.Add(busq);

        var pie = Ui.Pista("↑ ↓ elegir · Enter cargar en la venta · Esc cerrar");
        DockPanel.SetDock(pie, Dock.Bottom);
        root.Children.Add(pie);

        var grid = Piezas.Tabla();
        grid.Margin = new Thickness(0, 8, 0, 0);
        Piezas.Columna(grid, "Número", nameof(Cotizacion.NumeroTexto), 110, derecha: true);
        Piezas.Columna(grid, "Fecha", nameof(Cotizacion.Fecha), 120, "dd/MM/yy HH:mm");
        Piezas.Columna(grid, "Cliente", nameof(Cotizacion.ClienteNombre), 0);
        Piezas.Columna(grid, "Celular", nameof(Cotizacion.ClienteTelefono), 110);
        Piezas.Columna(grid, "Entrega", nameof(Cotizacion.FechaEntrega), 120, "ddd dd/MM HH:mm");
        Piezas.Columna(grid, "Total", nameof(Cotizacion.Total), 100, "#,##0.00", true, true);
        root.Children.Add(grid);
        v.Content = root;

        // Captured by the handlers below and returned only when the dialog result is true.
        long? elegido = null;
        async Task Recargar()
        {
            // The range runs from today minus 90 days up to today, using the Lima clock rather
            // than the machine's clock.
            var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
            // Each reload gets its own context, which is disposed when the reload finishes.
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            grid.ItemsSource = await new ServicioCotizaciones(db).ListarAsync(tipo: null,
                                                        texto: buscar.Text, estado: "abierta",
                                                        desde: hoy.AddDays(-90), hasta: hoy);
            // The preselected row lets Enter load the first match at once; with no rows there is
            // no selection, so Enter does nothing.
            if (grid.Items.Count > 0) grid.SelectedIndex = 0;
        }
        buscar.TextChanged += async (_, _) => await Recargar();
        grid.MouseDoubleClick += (_, _) =>
        { if (grid.SelectedItem is Cotizacion c) { elegido = c.Id; v.DialogResult = true; } };
        // The preview event sees keys before the focused TextBox does, and marking them handled
        // keeps the arrows out of the text.
        v.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true; v.DialogResult = false; break;
                case Key.Up: e.Handled = true; Piezas.Mover(grid, -1); break;
                case Key.Down: e.Handled = true; Piezas.Mover(grid, +1); break;
                case Key.Enter:
                    // Enter is consumed only when a row is selected.
                    if (grid.SelectedItem is Cotizacion c) { e.Handled = true; elegido = c.Id; v.DialogResult = true; }
                    break;
            }
        };
        v.Loaded += async (_, _) => { await Recargar(); buscar.Focus(); };

        // Escape, or closing the window any other way, returns null.
        return v.ShowDialog() == true ? elegido : null;
    }
}
