/*
 * Shows a modal dialog that issues a debit note against an already-issued boleta or factura, then
 * finishes the steps that follow issuance. The original is loaded read-only in its own short-lived
 * context, and other document types are refused with a message. The form is built in code. Emitir
 * or F12 validates the amount, asks for confirmation and passes the motive, the justification, one
 * concept line and the payment choice to ServicioNotasDebito. Signing, ticket files, printing and
 * SUNAT notice happen only after the window closes with a result. The method returns the issued
 * note, or null when cancelled or refused.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.App.Modulos;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>
/// Nota de débito sobre un comprobante ya emitido (Catálogo 10): cargo adicional respecto del
/// original.
/// </summary>
internal static class NotaDebitoDialog
{
    public static async Task<NotaDebitoEmitida?> MostrarAsync(Window owner, long comprobanteId)
    {
        Comprobante original;
        // This context is disposed before the window opens. FirstAsync throws if the id does not
        // exist, so the caller must pass an existing comprobante.
        await using (PuntoVentaDbContext db = Sesion.NuevoContexto())
        {
            original = await db.Comprobantes.AsNoTracking()
                .FirstAsync(c => c.Id == comprobanteId);
        }

        // Any other type returns null without ever creating the window.
        if (original.Tipo is not (TipoComprobante.Boleta or TipoComprobante.Factura))
        {
            MessageBox.Show(owner, "Las notas de débito se emiten sobre boletas y facturas.",
                "Nota de débito", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        Window v = Piezas.Ventana(owner, "Nota de débito", ancho: 620, alto: 640);

        var cuerpo = new StackPanel { Margin = new Thickness(22) };
        cuerpo.Children.Add(Ui.Titulo(
            $"Nota de débito sobre {TipoComprobante.Nombre(original.Tipo)} {original.Serie}-{original.Correlativo:D8}"));
        cuerpo.Children.Add(new TextBlock
        {
            Text = $"Cliente: {original.ClienteNombre ?? "Público general"} · Emitida {original.FechaEmision:dd/MM/yyyy}",
            Foreground = Ui.Recurso("TintaSuave")
        });

        ComboBox motivo = new() { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        foreach ((string codigo, string nombre) in MotivoNotaDebito.Todos)
        {
            _ = motivo.Items.Add(Tuple.Create(codigo, nombre));
        }
        motivo.SelectedIndex = 0;

        TextBox sustento = new() { FontSize = 15 };
        TextBox concepto = new() { FontSize = 15, Text = "Intereses por mora" };
        TextBox importe = new() { FontSize = 18, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        // The code string in Item1, not the label, is what goes into ConceptoDebito.
        ComboBox afectacion = new() { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        _ = afectacion.Items.Add(Tuple.Create("10", "Gravado con IGV"));
        _ = afectacion.Items.Add(Tuple.Create("20", "Exonerado"));
        _ = afectacion.Items.Add(Tuple.Create("30", "Inafecto"));
        afectacion.SelectedIndex = 0;

        // The shared GroupName makes the three options mutually exclusive, with cash as the
        // default.
        RadioButton cobroCaja = new()
            { Content = "Cobrar ahora en efectivo (entra a la caja)", GroupName = "cobro", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
        RadioButton cobroFiado = new()
            { Content = "Cargar a la cuenta del cliente (fiado)", GroupName = "cobro", Margin = new Thickness(0, 4, 0, 0) };
        RadioButton cobroOtro = new()
            { Content = "Cobrado por otro medio (transferencia, depósito)", GroupName = "cobro", Margin = new Thickness(0, 4, 0, 0) };

        cuerpo.Children.Add(Ui.Etiqueta("Tipo de nota (catálogo 10)"));
        cuerpo.Children.Add(motivo);
        cuerpo.Children.Add(Ui.Etiqueta("Sustento (va en el XML) *"));
        cuerpo.Children.Add(sustento);
        cuerpo.Children.Add(Ui.Etiqueta("Concepto *"));
        cuerpo.Children.Add(concepto);
        cuerpo.Children.Add(Ui.Etiqueta("Importe con IGV *"));
        cuerpo.Children.Add(importe);
        cuerpo.Children.Add(Ui.Etiqueta("Afectación"));
        cuerpo.Children.Add(afectacion);
        cuerpo.Children.Add(Ui.Etiqueta("Cobro"));
        cuerpo.Children.Add(cobroCaja);
        cuerpo.Children.Add(cobroFiado);
        cuerpo.Children.Add(cobroOtro);

        Border error = Ui.CajaMensaje(out TextBlock errorTexto);
        cuerpo.Children.Add(error);

        Button emitir = new() { Content = "Emitir nota de débito (F12)", Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        cuerpo.Children.Add(emitir);
        v.Content = new ScrollViewer { Content = cuerpo, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Captured by the local function and read after ShowDialog returns. It stays null unless
        // the service call completes.
        NotaDebitoEmitida? emitida = null;

        async Task EmitirAsync()
        {
            error.Visibility = Visibility.Collapsed;
            // Empty, unparsable, zero or negative text stops here before any confirmation.
            if (!Numeros.TryLeer(importe.Text, out decimal total) || total <= 0)
            {
                Ui.MostrarError(error, errorTexto, "Escriba un importe mayor a cero.");
                _ = importe.Focus();
                return;
            }
            // MessageBoxResult.No is the default, so pressing Enter on the prompt does not issue
            // the note.
            if (MessageBox.Show(v,
                    $"Se emitirá una nota de débito por {ConfiguracionRegional.FormatearMonto(total)}. Es un comprobante electrónico: no se puede deshacer.\n¿Emitirla?",
                    v.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // Maps the checked option to "caja", "credito" or "otro". If neither of the first two
            // is checked, the value is "otro".
            string cobro = cobroCaja.IsChecked == true ? "caja" : cobroFiado.IsChecked == true ? "credito" : "otro";
            // Disabling blocks a second submission while the service awaits. The key handler
            // checks IsEnabled for the same reason, and finally re-enables the button whatever the
            // outcome.
            emitir.IsEnabled = false;
            try
            {
                await using PuntoVentaDbContext db = Sesion.NuevoContexto();
                // The amount is rounded to two decimals with the default to-even rule, so 12.345
                // becomes 12.34. Usuario is dereferenced with !, so a logged-in user is required.
                emitida = await new ServicioNotasDebito(db, Sesion.Configuracion).EmitirAsync(
                    comprobanteId, (string)motivo.SelectedValue, sustento.Text,
                    [new ConceptoDebito(concepto.Text, decimal.Round(total, 2), (string)afectacion.SelectedValue)],
                    cobro, Sesion.CajaSesionId, Sesion.Usuario!.Id);
                // Setting DialogResult closes the window. Service errors of type
                // InvalidOperationException are shown inline instead, and the dialog stays open.
                v.DialogResult = true;
            }
            catch (InvalidOperationException ex) { Ui.MostrarError(error, errorTexto, ex.Message); }
            finally { emitir.IsEnabled = true; }
        }

        emitir.Click += async (_, _) => await EmitirAsync();
        // PreviewKeyDown fires before the focused control handles the key, so Escape and F12 work
        // from any field.
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; if (emitir.IsEnabled) v.DialogResult = false; }
            else if (e.Key == Key.F12) { e.Handled = true; if (emitir.IsEnabled) await EmitirAsync(); }
        };

        Ui.EnfocarAlCargar(v, sustento);
        // Both a true result and a non-null note are required to continue.
        if (v.ShowDialog() != true || emitida is null)
        {
            return null;
        }

        if (Sesion.Configuracion.FacturacionElectronicaActiva)
        {
            _ = await Comprobantes.FirmarAsync(emitida.ComprobanteId);
        }

        // El cajero la entrega al cliente igual que la boleta.
        try
        {
            (DatosTicket datosN, Comprobante comprobanteN) =
                await Comprobantes.DatosTicketAsync(emitida.ComprobanteId, false);
            // Failures while building, saving or printing the ticket are only logged, because the
            // note is already issued by this point.
            TicketPartes partesN = GeneradorTicket.Partes(datosN, Sesion.Configuracion.ColumnasTicket);
            _ = await Comprobantes.GuardarArchivosAsync(partesN, comprobanteN);
            if (Sesion.Configuracion.ImprimirAlCobrar)
            {
                // The second argument tells Imprimir whether cash collection was chosen.
                Comprobantes.Imprimir(partesN, cobroCaja.IsChecked == true);
            }
        }
        catch (Exception ex)
        {
            Registro.Error("Ticket de nota de débito", ex);
        }

        // Only F series notes trigger immediate background processing. The returned task is
        // discarded and not awaited, so the message box appears without waiting for it.
        if (emitida.Serie.StartsWith('F'))
        {
            _ = ServicioSunatSegundoPlano.ProcesarAhoraAsync();
        }
        MessageBox.Show(owner,
            $"Nota de débito {emitida.Numero} emitida por {ConfiguracionRegional.FormatearMonto(emitida.Total)}." +
            (emitida.Serie.StartsWith('B') ? "\nSe informará a SUNAT en el resumen diario." : "\nSe envía a SUNAT ahora."),
            "Nota de débito", MessageBoxButton.OK, MessageBoxImage.Information);
        return emitida;
    }
}
