/*
 * Shows a modal dialog for annulling a sale document. It first loads the document and runs the
 * annulment service's validation in a short-lived context, and builds the window only when
 * validation returns no message. The user types a reason and, for factura, boleta and nota de
 * venta, chooses whether to restock and refund. The local Anular function, run by the button or
 * F12, confirms and then calls SolicitarAsync in a fresh context. Only after the dialog closes
 * with true does it open the drawer, start processing for F-series documents and report the
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>
/// Solicitar una Anulación (baja SUNAT): motivo + reponer + devolver dinero. La NV se devuelve
/// directo; la boleta se informa en el próximo resumen diario; la factura manda una comunicación
/// de baja.
/// </summary>
internal static class AnulacionDialog
{
    public static async Task<bool> MostrarAsync(Window owner, long comprobanteId)
    {
        // La validación ANTES de abrir: la ventana recién se construye con datos reales.
        Comprobante comprobante;
        string? mensaje;
        await using (var db = Sesion.NuevoContexto())
        {
            // FirstAsync throws when no document has this id. The entity is loaded untracked
            // because it is only read, and it is used after this context is disposed.
            comprobante = await db.Comprobantes
                .AsNoTracking()
                .Include(x => x.Venta)
                .FirstAsync(x => x.Id == comprobanteId);
            // A null message means the document may be annulled. Any text is shown to the user and
            // the method returns false without building the window.
            mensaje = await new ServicioAnulaciones(db).ValidarAsync(comprobanteId);
        }
        if (mensaje is not null)
        {
            MessageBox.Show(owner, mensaje, "Anular ante SUNAT", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // For other types the two check boxes are disabled and never added to the panel. They
        // still keep IsChecked true, and those values are what gets passed to SolicitarAsync.
        var conSunat = comprobante.Tipo is TipoComprobante.Factura or TipoComprobante.Boleta or TipoComprobante.NotaVenta;
        var v = Ui.Ventana(owner, "Anular ante SUNAT", 560);
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        panel.Children.Add(Ui.Titulo($"Anular {TipoComprobante.Nombre(comprobante.Tipo)} {comprobante.Serie}-{comprobante.Correlativo:D8}"));
        // The note is picked by type, then by series: a nota de venta, a series starting with 'B'
        // (daily summary), and otherwise the baja communication with its day limit.
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Recurso("TintaSecundaria"),
            Margin = new Thickness(0, 0, 0, 8),
            Text = comprobante.Tipo == TipoComprobante.NotaVenta
                ? "La nota de venta se devuelve directo (no va a SUNAT)."
                : comprobante.Serie.StartsWith('B')
                    ? "Se informará como anulada (estado 3) en el resumen diario de mañana."
                    : $"Se enviará una comunicación de baja. SUNAT la admite hasta {ServicioAnulaciones.PlazoDias} días después de emitida.",
        });
        panel.Children.Add(Ui.Etiqueta("Motivo de la baja (hasta 100 caracteres) *"));
        var motivo = new TextBox { FontSize = 15, MaxLength = 100 };
        panel.Children.Add(motivo);
        var reponer = new CheckBox { Content = "Reponer los productos al inventario", IsChecked = true, Margin = new Thickness(0, 10, 0, 0), IsEnabled = conSunat };
        var dinero = new CheckBox { Content = "Devolver el dinero de la caja (o descontar la deuda si fue al fiado)", IsChecked = true, Margin = new Thickness(0, 6, 0, 0), IsEnabled = conSunat };
        if (conSunat)
        {
            panel.Children.Add(reponer);
            panel.Children.Add(dinero);
        }

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);

        var anular = new Button
        {
            Content = "Anular (F12)",
            Style = (Style)Application.Current.FindResource("BotonPeligro"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        panel.Children.Add(anular);
        v.Content = panel;

        async Task Anular()
        {
            error.Visibility = Visibility.Collapsed;
            // No is the default button, so pressing Enter on this prompt cancels instead of
            // annulling.
            if (MessageBox.Show(v, "La anulación no se puede deshacer. ¿Continuar?", v.Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // The button is disabled while the request runs and re-enabled in finally, whether the
            // call succeeds or throws.
            anular.IsEnabled = false;
            try
            {
                await using var dbAnulacion = Sesion.NuevoContexto();
                await new ServicioAnulaciones(dbAnulacion).SolicitarAsync(comprobanteId, motivo.Text,
                    reponer.IsChecked == true, dinero.IsChecked == true, Sesion.CajaSesionId, Sesion.Usuario.Id);
                // Setting DialogResult closes the window. This line runs only when SolicitarAsync
                // completed without throwing.
                v.DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is shown in the inline message box. Any other
                // exception leaves the async handler uncaught.
                Ui.MostrarError(error, errorTexto, ex.Message);
            }
            finally
            {
                anular.IsEnabled = true;
            }
        }

        anular.Click += async (_, _) => await Anular();
        v.PreviewKeyDown += async (_, e) => {
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; v.DialogResult = false; }
            else if (e.Key == System.Windows.Input.Key.F12) { e.Handled = true; await Anular(); }
        };

        Ui.EnfocarAlCargar(v, motivo);
        // Escape, closing the window or any result other than true returns false and skips the
        // drawer, the processing and the final message.
        if (v.ShowDialog() != true) return false;

        // El cajón se abre solo si se devolvió dinero; la baja de una factura se procesa de inmediato.
        if (conSunat && dinero.IsChecked == true) Comprobantes.AbrirCajon();
        // ProcesarAhoraAsync is started without being awaited, so the confirmation below appears
        // without waiting for it.
        if (comprobante.Serie.StartsWith('F')) ServicioSunatSegundoPlano.ProcesarAhoraAsync();
        MessageBox.Show(owner, comprobante.Tipo == TipoComprobante.NotaVenta
            ? "Devolución registrada."
            : "Baja solicitada. Su estado se ve en la columna SUNAT de Ventas del día.",
            "Anular ante SUNAT", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }
}
