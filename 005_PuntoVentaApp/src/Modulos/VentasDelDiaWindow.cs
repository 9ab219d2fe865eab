/*
 * Lists the sales of one chosen day in a grid and acts on the selected row: view or reprint it,
 * send it by WhatsApp, build a remittance guide, return it, issue a debit note, or void it before
 * SUNAT. Every action can be reached both from the bottom button bar and from a key handled in the
 * window's PreviewKeyDown, and each one reads its row through Sel(). RecargarAsync refreshes the
 * rows and the day's total. It runs on load, when the date changes, and after actions that can
 * change a sale. Actions that alter a sale first check the "anular_venta" permission through
 * Sesion.Puede.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Ventas del día con acciones: reimprimir, enviar, guía, notas y devoluciones.</summary>
internal static class VentasDelDiaWindow
{
    public static async Task MostrarAsync(Window owner)
    {
        var v = Piezas.Ventana(owner, "Ventas del día y devoluciones", 1150, 720);
        var raiz = new DockPanel { Margin = new Thickness(14) };

        // The picker starts on today's date in Lima time, which is the same fallback RecargarAsync
        // uses when no date is selected.
        var fecha = new DatePicker
        {
            SelectedDate = ConfiguracionRegional.AhoraLima().Date, Width = 160, FontSize = 14,
        };
        var totalTexto = new TextBlock
        {
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0),
        };
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Hora", "Hora", 70, "HH:mm");
        Piezas.Columna(grid, "Documento", "Documento", 150);
        Piezas.Columna(grid, "Número", "Numero", 130);
        Piezas.Columna(grid, "Cliente", "Cliente", ancho: 0);
        Piezas.Columna(grid, "Total", "Total", 100, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(grid, "Pago", "Medios", 150);
        Piezas.Columna(grid, "Estado", "Estado", 100);
        Piezas.Columna(grid, "SUNAT", "EstadoSunat", 170);
        Piezas.Columna(grid, "Cajero", "Cajero", 110);

        var filtro = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        filtro.Children.Add(new TextBlock { Text = "Día: ", VerticalAlignment = VerticalAlignment.Center });
        filtro.Children.Add(fecha);
        filtro.Children.Add(totalTexto);
        DockPanel.SetDock(filtro, Dock.Top);
        raiz.Children.Add(filtro);

        // If the picker is cleared (SelectedDate null), this falls back to today in Lima instead
        // of leaving the grid stale.
        // The day's total leaves out the voided rows ("ANULADA", "ANULADA ANTE SUNAT").
        async Task RecargarAsync()
        {
            await Piezas.CargarAsync(grid, fecha.SelectedDate?.Date ?? ConfiguracionRegional.AhoraLima().Date);
            // The total is computed from whatever rows the grid holds after loading, so it matches
            // what is shown. For example, an active 50.00 row and a 20.00 "ANULADA" row give
            // "Total: " followed by 50.00 formatted.
            var filas = (IEnumerable<VentaDelDia>)grid.ItemsSource;
            totalTexto.Text = "Total: " + ConfiguracionRegional.FormatearMonto(
                filas.Where(f => !f.Estado.StartsWith("ANULADA")).Sum(f => f.Total));
        }

        // Sel() returns null when nothing is selected, and every action then returns without doing
        // anything.
        VentaDelDia? Sel() => grid.SelectedItem as VentaDelDia;

        async Task DevolverAsync()
        {
            // The checks run in a fixed order: row, then permission, then document type. A user
            // without the permission is stopped before any type-specific dialog opens.
            if (Sel() is not { } f) return;
            if (!Sesion.Puede("anular_venta"))
            { MessageBox.Show(v, "Su usuario no puede hacer devoluciones. Pida autorización a un supervisor.", v.Title); return; }
            // Una nota no se devuelve: para esas va "Anular ante SUNAT".
            if (f.Tipo is "07" or "08")
            { MessageBox.Show(v, "Una nota no se devuelve: use \"Anular ante SUNAT\".", v.Title); return; }
            // Boleta o factura: una NOTA DE CRÉDITO.
            if (f.Tipo is "03" or "01")
            { await NotaCreditoDialog.MostrarAsync(v, f.ComprobanteId); await RecargarAsync(); return; }
            // Any type other than a note, boleta or factura reaches this direct reversal, which
            // asks for a reason; a null from the dialog means it was cancelled.
            var motivo = TextoDialog.Pedir(v, "Devolución",
                $"Devolver {f.Numero} por {ConfiguracionRegional.FormatearMonto(f.Total)}.\n" +
                "Se repone el stock y sale el efectivo de la caja.\n\nMotivo:");
            if (motivo is null) return;
            try
            {
                await using var db = Sesion.NuevoContexto();
                // The reversal is tied to the current cash session and user. Sesion.Usuario is
                // assumed non-null at this point.
                await new ServicioVentas(db).AnularAsync(f.VentaId, motivo,
                    Sesion.CajaSesionId, Sesion.Usuario!.Id);
                // The drawer opens only after AnularAsync completes, because an exception jumps
                // past this line.
                Comprobantes.AbrirCajon();
                MessageBox.Show(v, "Devolución registrada.", v.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InvalidOperationException ex)
            { MessageBox.Show(v, ex.Message, v.Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
            // The grid is reloaded whether the reversal succeeded or was refused with a warning.
            await RecargarAsync();
        }

        async Task NotaDebitoAsync()
        {
            if (Sel() is not { } f) return;
            if (!Sesion.Puede("anular_venta"))
            { MessageBox.Show(v, "Su usuario no puede emitir notas. Pida autorización a un supervisor.", v.Title); return; }
            // The grid is reloaded only when the dialog returns a non-null result.
            if (await NotaDebitoDialog.MostrarAsync(v, f.ComprobanteId) is not null)
                await RecargarAsync();
        }

        async Task AnularSunatAsync()
        {
            if (Sel() is not { } f) return;
            if (!Sesion.Puede("anular_venta"))
            { MessageBox.Show(v, "Su usuario no puede anular. Pida autorización a un supervisor.", v.Title); return; }
            // The grid is reloaded only when the voiding dialog reports true.
            if (await AnulacionDialog.MostrarAsync(v, f.ComprobanteId)) await RecargarAsync();
        }

        // The shortcut labels given here should stay in line with the keys handled in
        // PreviewKeyDown below, which is where the keys actually take effect.
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE749", "Ver / reimprimir", async (_, _) =>
            {
                if (Sel() is { } f) await VistaTicketDialog.MostrarAsync(v, f.ComprobanteId);
            }, "ENTER", primario: true),
            Piezas.Accion("\uE8BD", "WhatsApp", async (_, _) =>
            {
                if (Sel() is { } f) await Comprobantes.EnviarWhatsAppAsync(v, f.ComprobanteId);
            }, "CTRL+W"),
            Piezas.Accion("\uE898", "Guía de remisión", async (_, _) =>
            {
                if (Sel() is { } f) await GuiaRemisionDialog.DesdeComprobanteAsync(v, f.ComprobanteId);
            }, "CTRL+G"),
            // La vía depende del tipo: la nota de venta se devuelve
            // directo (sin comunicación ni nota de crédito); la boleta y la
            // factura pasan por anulación ante SUNAT o nota de crédito.
            Piezas.Accion("\uE74D", "Devolución / nota de crédito", async (_, _) => await DevolverAsync(), "DEL"),
            Piezas.Accion("\uE710", "Nota de débito", async (_, _) => await NotaDebitoAsync(), "CTRL+D"),
            Piezas.Accion("\uE74D", "Anular ante SUNAT", async (_, _) => await AnularSunatAsync(), "CTRL+A"));
        // The hint is appended after the action buttons, inside the same bar.
        barra.Children.Add(new TextBlock
        {
            Text = "   Baja ante SUNAT hasta 7 días después; luego, nota de crédito. " +
                   "Las notas de venta se devuelven directo.",
            Foreground = Ui.Recurso("TintaSuave"), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        DockPanel.SetDock(barra, Dock.Bottom);
        raiz.Children.Add(barra);

        // The grid is added last, so with DockPanel's default last-child fill it takes the space
        // left between the filter row and the action bar.
        raiz.Children.Add(grid);
        v.Content = raiz;

        fecha.SelectedDateChanged += async (_, _) => await RecargarAsync();
        grid.MouseDoubleClick += async (_, _) =>
        { if (Sel() is { } f) await VistaTicketDialog.MostrarAsync(v, f.ComprobanteId); };

        v.PreviewKeyDown += async (_, e) =>
        {
            // Keys typed into the date picker's text box are left alone, so Enter, Delete and the
            // arrow keys edit the date there instead of triggering row actions.
            if (e.OriginalSource is DatePickerTextBox) return;
            switch (e.Key)
            {
                case Key.Escape: e.Handled = true; v.Close(); break;
                // Enter repeats the "Ver / reimprimir" action, and Delete below runs the same
                // return path as its button.
                case Key.Enter:
                    e.Handled = true;
                    if (Sel() is { } f5) await VistaTicketDialog.MostrarAsync(v, f5.ComprobanteId);
                    break;
                case Key.Delete: e.Handled = true; await DevolverAsync(); break;
                case Key.W when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                    e.Handled = true;
                    if (Sel() is { } w) await Comprobantes.EnviarWhatsAppAsync(v, w.ComprobanteId);
                    break;
                case Key.G when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                    e.Handled = true;
                    if (Sel() is { } g) await GuiaRemisionDialog.DesdeComprobanteAsync(v, g.ComprobanteId);
                    break;
                case Key.D when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                    e.Handled = true; await NotaDebitoAsync(); break;
                case Key.A when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                    e.Handled = true; await AnularSunatAsync(); break;
                // Marking the arrow keys as handled in the preview stage keeps the grid from also
                // moving its own selection, so Piezas.Mover is the only thing that moves it.
                case Key.Down: e.Handled = true; Piezas.Mover(grid, +1); break;
                case Key.Up: e.Handled = true; Piezas.Mover(grid, -1); break;
            }
        };

        // The first load waits for Loaded, so the window exists as the owner for any message that
        // loading may show.
        v.Loaded += async (_, _) => await RecargarAsync();
        // ShowDialog blocks until the window closes, so the returned task completes only after the
        // user leaves this window.
        v.ShowDialog();
        await Task.CompletedTask;
    }
}
