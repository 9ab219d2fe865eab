/*
 * Shows one purchase in a modal window: a header with supplier, dates, status and totals, a grid
 * of its lines, a grid of its payments, and an action to pay part or all of what is still owed.
 * The local Cargar reads the purchase through a fresh data context and fills all three areas, and
 * PagarAsync records a payment and then calls Cargar again so every figure is refreshed. Both
 * share the captured compra variable, which stays null until the first load finishes.
 */
using PuntoVenta.Core.Entidades;
namespace PuntoVenta.App.Modulos;
internal static class CompraDetalleDialog
{
    public static System.Threading.Tasks.Task MostrarAsync(System.Windows.Window owner, long compraId)
    {
        var v = Piezas.Ventana(owner, "Compra", 900, 640);
        var cuerpo = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(16) };
        var titulo = Ui.Titulo("");
        var info = new System.Windows.Controls.TextBlock { Foreground = Ui.Recurso("TintaSuave"), TextWrapping = System.Windows.TextWrapping.Wrap };
        var saldo = new System.Windows.Controls.TextBlock { FontSize = 20, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        var cabecera = new System.Windows.Controls.StackPanel();
        cabecera.Children.Add(titulo); cabecera.Children.Add(info); cabecera.Children.Add(saldo);
        System.Windows.Controls.DockPanel.SetDock(cabecera, System.Windows.Controls.Dock.Top);
        cuerpo.Children.Add(cabecera);
        var detalle = Piezas.Tabla(34, 13.5);
        Piezas.Columna(detalle, "Producto", "Producto", 0);
        Piezas.Columna(detalle, "Cantidad", "Cantidad", 90, derecha: true);
        Piezas.Columna(detalle, "Costo", "Costo", 100, derecha: true);
        Piezas.Columna(detalle, "Importe", "Importe", 110, "#,##0.00", true, negrita: true);
        var pagos = Piezas.Tabla(26, 13);
        Piezas.Columna(pagos, "Fecha", "Fecha", 140, "dd/MM/yyyy HH:mm");
        Piezas.Columna(pagos, "Medio", "Medio", 130);
        Piezas.Columna(pagos, "Referencia", "Referencia", 0);
        Piezas.Columna(pagos, "Monto", "Monto", 100, "#,##0.00", true);
        pagos.Height = 140; pagos.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        // Filled by Cargar and read by PagarAsync for the status check and the remaining balance,
        // so a payment attempted before the first load is refused.
        Compra? compra = null;
        async System.Threading.Tasks.Task Cargar()
        {
            // Each load opens and disposes its own context, so a reload after a payment reads
            // fresh data rather than cached entities.
            using var db = Sesion.NuevoContexto();
            compra = await new Data.Servicios.ServicioCompras(db, Sesion.Configuracion).DetalleAsync(compraId);
            titulo.Text = $"{compra.Proveedor.RazonSocial} · {compra.Serie}-{compra.Numero}";
            info.Text = $"Fecha {compra.Fecha:dd/MM/yyyy} · Vence {compra.FechaVencimiento:dd/MM/yyyy} · Estado: {compra.EstadoPago}"
                + (string.IsNullOrWhiteSpace(compra.Nota) ? "" : " · " + compra.Nota);
            // The balance is derived rather than stored: a total of 500.00 with 320.00 paid shows
            // a balance of 180.00.
            saldo.Text = $"Total {PuntoVenta.Core.Peru.ConfiguracionRegional.FormatearMonto(compra.Total)} · Pagado {PuntoVenta.Core.Peru.ConfiguracionRegional.FormatearMonto(compra.MontoPagado)} · Saldo {PuntoVenta.Core.Peru.ConfiguracionRegional.FormatearMonto(compra.Total - compra.MontoPagado)}";
            // Projects each line into an anonymous row whose property names match the column
            // bindings; a line without a loaded product shows an empty product name.
            detalle.ItemsSource = compra.Detalles.Select(d => new { Producto = d.Producto?.Nombre, Cantidad = Numeros.Cantidad(d.Cantidad), Costo = Numeros.Monto(d.CostoUnitario), d.Importe }).ToList();
            // Payments are listed in Id order, and a payment tied to a cash session gets the
            // "(caja)" suffix on its payment method.
            pagos.ItemsSource = compra.Pagos.OrderBy(p => p.Id).Select(p => new
            {
                p.Fecha,
                Medio = PuntoVenta.Core.Ventas.GeneradorTicket.NombreMedio(p.Medio) + (p.CajaSesionId is null ? "" : " (caja)"),
                p.Referencia,
                p.Monto,
            }).ToList();
        }
        async System.Threading.Tasks.Task PagarAsync()
        {
            // Refuses to pay while nothing is loaded or when the status is "pagada" or "anulada".
            if (compra is null || compra.EstadoPago is "pagada" or "anulada")
            { System.Windows.MessageBox.Show(v, "No hay saldo por pagar.", v.Title); return; }
            if (!Sesion.Puede("productos_editar")) { System.Windows.MessageBox.Show(v, "Su usuario no puede registrar pagos a proveedores.", v.Title); return; }
            // With 500.00 total and 320.00 paid, 180.00 is passed to the prompt as the remaining
            // balance.
            decimal maximo = compra.Total - compra.MontoPagado;
            decimal? monto = EntradaNumeroDialog.Pedir(v, "Pagar compra", "Monto a pagar (S/):",
                maximo, 2, 0.01m, maximo);
            if (monto is null) return;
            // Yes sends "efectivo" with the cash flag set, and No sends "transferencia"; the
            // current cash session id is passed either way.
            bool enEfectivo = System.Windows.MessageBox.Show(v,
                "¿El pago sale del efectivo del cajón?\n\nSí = efectivo de caja · No = transferencia u otro medio",
                v.Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
            try
            {
                using var db = Sesion.NuevoContexto();
                await new Data.Servicios.ServicioCompras(db, Sesion.Configuracion).PagarAsync(compraId, monto.Value,
                    enEfectivo ? "efectivo" : "transferencia", enEfectivo, Sesion.CajaSesionId, null, Sesion.Usuario!.Id);
                // The drawer opens only after the service call returns without throwing.
                if (enEfectivo) Comprobantes.AbrirCajon();
            }
            catch (InvalidOperationException e) { System.Windows.MessageBox.Show(v, e.Message, v.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
            await Cargar();
        }
        // F12 is handled both by this button's shortcut and by the window's key handler.
        var acciones = Piezas.BarraAcciones(Piezas.Accion("\uE8C7", "Registrar pago", async (_, _) => await PagarAsync(), "F12", true));
        var inferior = new System.Windows.Controls.StackPanel();
        inferior.Children.Add(new System.Windows.Controls.TextBlock { Text = "Pagos", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 8, 0, 0) });
        inferior.Children.Add(pagos);
        inferior.Children.Add(acciones);
        System.Windows.Controls.DockPanel.SetDock(inferior, System.Windows.Controls.Dock.Bottom);
        cuerpo.Children.Add(inferior);
        // Added last so the lines grid fills the space left between the top header and the bottom
        // payments area.
        cuerpo.Children.Add(detalle);
        v.Content = cuerpo;
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) v.Close();
            else if (e.Key == System.Windows.Input.Key.F12) { e.Handled = true; await PagarAsync(); }
        };
        // Loading waits until the window is loaded, so the modal window is already showing when
        // data arrives.
        v.Loaded += async (_, _) => await Cargar();
        v.ShowDialog();
        // ShowDialog blocks until the window closes, so the returned task is already complete.
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
