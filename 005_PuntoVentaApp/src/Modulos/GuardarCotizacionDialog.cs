/*
 * Builds a WPF modal dialog in code around the current cart. In it the user chooses quote or
 * order, sets the client name, phone and note, and gives either a validity date or a delivery date
 * and time. Local functions close over the controls: ActualizarPaneles shows the date panel for
 * the chosen type, and GuardarAsync checks the input and saves through ServicioCotizaciones.
 * DialogResult is set only when the save succeeds, so on an error the dialog stays open with a
 * message. Every action is reached through keys handled in PreviewKeyDown. After a save, optional
 * printing and WhatsApp sending run through CotizacionAcciones, and their failures are logged and
 * shown without undoing the save.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Guarda el ticket del carrito como cotización o como pedido, con cliente, celular
/// y fecha de entrega. Al guardar puede imprimir y enviar por WhatsApp.
/// </summary>
internal static class GuardarCotizacionDialog
{
    /// <summary>
    /// Returns the saved record, or null when the dialog is cancelled or closed without saving.
    /// </summary>
    public static async Task<Cotizacion?> MostrarAsync(Window owner, CarritoVenta carrito)
    {
        var v = Ui.Ventana(owner, "Guardar cotización o pedido", 500);

        var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo("Guardar ticket como…"));
        panel.Children.Add(new TextBlock
        {
            Text = $"{carrito.Lineas.Count} artículo(s) · Total {ConfiguracionRegional.FormatearMonto(carrito.Totales.Total)}",
            Foreground = Ui.Recurso("TintaSuave")
        });

        // Order is preselected only when the cart reference starts with the order prefix under
        // ordinal comparison. A null reference gives false, so quote is preselected.
        var esPedido = carrito.Referencia?.StartsWith(TipoCotizacion.Prefijo("pedido"), StringComparison.Ordinal) == true;
        var cotizacion = new RadioButton { Content = "F1  Cotización (presupuesto con validez)", FontSize = 15, GroupName = "tipo", IsChecked = !esPedido, Margin = new Thickness(0, 12, 0, 4) };
        var pedido = new RadioButton { Content = "F2  Pedido (preparar y entregar; se cobra al entregar)", FontSize = 15, GroupName = "tipo", IsChecked = esPedido };
        panel.Children.Add(cotizacion);
        panel.Children.Add(pedido);
        // A cart with a CotizacionId came from a saved document, and the dialog warns that this
        // document will be updated.
        if (carrito.CotizacionId != null)
            panel.Children.Add(new TextBlock
            {
                Text = $"Este ticket viene de {carrito.Referencia}: se actualizará con los cambios.",
                Foreground = Ui.Recurso("Acento"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap
            });

        StackPanel panelValidez, panelEntrega;
        var hoy = ConfiguracionRegional.AhoraLima();
        var validez = new DatePicker { SelectedDate = hoy.Date.AddDays(7), Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        // Por defecto el pedido se entrega hoy; pasada la hora de cierre, mañana.
        var entregaFecha = new DatePicker { SelectedDate = hoy.Date.AddDays(hoy.Hour < 17 ? 0 : 1), Width = 150 };
        // Before 17:00 the default time is two hours ahead with the minutes dropped by the "HH:00"
        // format, so 14:35 gives "16:00" and 16:40 gives "18:00". From 17:00 on it is "10:00",
        // matching the next-day date above.
        var entregaHora = new TextBox { Text = hoy.Hour < 17 ? hoy.AddHours(2).ToString("HH:00", ConfiguracionRegional.Cultura) : "10:00",
            Width = 70, FontSize = 15, Margin = new Thickness(8, 0, 0, 0) };

        panelValidez = new StackPanel();
        panelValidez.Children.Add(Ui.Etiqueta("Precios válidos hasta"));
        panelValidez.Children.Add(validez);
        panelEntrega = new StackPanel();
        panelEntrega.Children.Add(Ui.Etiqueta("Fecha y hora de entrega"));
        var filaEntrega = new StackPanel { Orientation = Orientation.Horizontal };
        filaEntrega.Children.Add(entregaFecha);
        filaEntrega.Children.Add(entregaHora);
        panelEntrega.Children.Add(filaEntrega);
        panel.Children.Add(panelValidez);
        panel.Children.Add(panelEntrega);

        // With a client already assigned, the name box is read-only, so the name comes from that
        // client.
        var nombre = new TextBox { FontSize = 15, Text = carrito.Cliente?.Nombre ?? "", IsEnabled = carrito.Cliente == null };
        var celular = new TextBox { FontSize = 15, Text = carrito.Cliente?.Telefono ?? "" };
        var nota = new TextBox { FontSize = 15 };
        panel.Children.Add(Ui.Etiqueta(carrito.Cliente == null ? "Nombre del cliente (o asígnelo con F4 en la venta)" : "Cliente"));
        panel.Children.Add(nombre);
        panel.Children.Add(Ui.Etiqueta("Celular"));
        panel.Children.Add(celular);
        panel.Children.Add(Ui.Etiqueta("Nota (dirección de entrega, condiciones…)"));
        panel.Children.Add(nota);

        var imprimir = new CheckBox { Content = "Imprimir al guardar", Margin = new Thickness(0, 12, 0, 0), IsChecked = true };
        var whatsapp = new CheckBox { Content = "Enviar por WhatsApp", Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(imprimir);
        panel.Children.Add(whatsapp);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("F12 o Enter en la nota: guardar · Esc cancelar"));
        v.Content = panel;

        void ActualizarPaneles()
        {
            panelValidez.Visibility = cotizacion.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panelEntrega.Visibility = pedido.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        // The two radios share a group, so checking one unchecks the other. Handling Checked alone
        // is enough because each refresh sets both panels.
        cotizacion.Checked += (_, _) => ActualizarPaneles();
        pedido.Checked += (_, _) => ActualizarPaneles();
        // IsChecked was set before these handlers were attached, so the first layout must be
        // applied by hand.
        ActualizarPaneles();

        // The note box is left out because Enter there saves instead of moving focus.
        Ui.EnterAvanza(nombre);
        Ui.EnterAvanza(celular);

        // GuardarAsync sets this field, and it is read after ShowDialog returns.
        Cotizacion? guardada = null;
        async Task GuardarAsync()
        {
            error.Visibility = Visibility.Collapsed;
            // This reads the current radio state and hides the outer esPedido, which holds only
            // the initial default.
            var esPedido = pedido.IsChecked == true;
            DateTime? fechaEntrega = null;
            if (esPedido)
            {
                // The time is parsed in the regional culture. "16:30" is accepted, while text that
                // is not a time keeps the dialog open and focuses the time box.
                if (!TimeOnly.TryParse(entregaHora.Text.Trim(), ConfiguracionRegional.Cultura, out var hora))
                {
                    Ui.MostrarError(error, errorTexto, "Hora de entrega no válida (use 24 h, p. ej. 16:30).");
                    entregaHora.Focus();
                    return;
                }
                // With no date picked, the date falls back to today. For example, today plus 16:30
                // gives today at 16:30.
                fechaEntrega = (entregaFecha.SelectedDate ?? hoy.Date).Date + hora.ToTimeSpan();
            }
            // An order needs a name or a phone; a quote may have neither.
            if (esPedido && string.IsNullOrWhiteSpace(nombre.Text) && string.IsNullOrWhiteSpace(celular.Text))
            {
                Ui.MostrarError(error, errorTexto, "Para un pedido anote al menos el nombre o el celular del cliente.");
                nombre.Focus();
                return;
            }
            // A typed name becomes a ClienteVenta with id 0 and an upper-cased name. This changes
            // the cart itself before saving, and the change stays even if the save fails.
            if (carrito.Cliente == null && !string.IsNullOrWhiteSpace(nombre.Text))
                carrito.Cliente = new ClienteVenta(0, "0", "", nombre.Text.Trim().ToUpper(ConfiguracionRegional.Cultura), null);
            // Only an InvalidOperationException is shown inside the dialog. Other exceptions leave
            // this method.
            try
            {
                await using var db = Sesion.NuevoContexto();
                // A validity date is passed even for orders. The phone and note text are passed
                // without trimming.
                guardada = await new ServicioCotizaciones(db).GuardarAsync(carrito,
                    new DatosCotizacion(esPedido ? "pedido" : "cotizacion",
                        DateOnly.FromDateTime(validez.SelectedDate ?? hoy.Date), fechaEntrega, celular.Text, nota.Text),
                    Sesion.Usuario!.Id);
                // Setting DialogResult closes the modal, and this line is reached only after a
                // save that did not throw.
                v.DialogResult = true;
            }
            catch (InvalidOperationException ex) { Ui.MostrarError(error, errorTexto, ex.Message); }
        }

        v.PreviewKeyDown += async (_, e) =>
        {
            // Marking keys as Handled keeps them from reaching the focused control. Enter saves
            // only while the note box has focus.
            if (e.Key == Key.Escape) { e.Handled = true; v.DialogResult = false; }
            else if (e.Key == Key.F1) { e.Handled = true; cotizacion.IsChecked = true; }
            else if (e.Key == Key.F2) { e.Handled = true; pedido.IsChecked = true; }
            else if (e.Key == Key.F12 || (e.Key == Key.Enter && nota.IsKeyboardFocused)) { e.Handled = true; await GuardarAsync(); }
        };

        // Focus starts on the name when no client is assigned, and on the phone otherwise.
        Ui.EnfocarAlCargar(v, carrito.Cliente == null ? nombre : celular);
        if (v.ShowDialog() != true || guardada == null) return null;

        // Both actions share one try, so a print failure skips the WhatsApp send.
        try
        {
            if (imprimir.IsChecked == true) await CotizacionAcciones.ImprimirAsync(owner, guardada.Id);
            if (whatsapp.IsChecked == true) await CotizacionAcciones.WhatsAppAsync(owner, guardada.Id);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            Registro.Error("Cotización " + guardada.NumeroTexto, ex);
            MessageBox.Show(owner,
                guardada.NumeroTexto + " se guardó, pero no se pudo imprimir o enviar: " + ex.Message,
                "Cotización", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The record is returned even when printing or sending failed, because it is already
        // saved.
        return guardada;
    }
}
