/*
 * Shows a modal form for recording an operating expense and returns the saved `Gasto`, or null if
 * the user cancels. F12 checks that the amount parses, then saves through `ServicioCompras` using
 * a fresh context and the current `Sesion` data. The nested `Guardar` and the key handler share
 * the captured variables `guardado` and `guardando`, and `Mostrar` reads `guardado` after
 * `ShowDialog` returns.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Registrar un gasto operativo. Si el gasto sale del cajón del turno, queda
/// amarrado a la caja abierta.
/// </summary>
internal static class GastoDialog
{
    public static Gasto? Mostrar(Window? owner)
    {
        // Only `Guardar` sets this, and it does so just before closing with a true result, so it
        // stays null on Esc or when the window is closed.
        Gasto? guardado = null;
        var v = Ui.Ventana(owner, "Nuevo gasto", 500);

        var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo("Nuevo gasto"));

        var categoria = new ComboBox { IsEditable = true, FontSize = 16, ItemsSource = CategoriaGasto.Sugeridas };
        var monto = new TextBox { FontSize = 26, HorizontalContentAlignment = HorizontalAlignment.Right };
        var descripcion = new TextBox { FontSize = 15 };
        var comprobante = new TextBox { FontSize = 15 };
        var fecha = new DatePicker
            { SelectedDate = ConfiguracionRegional.AhoraLima().Date, Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        // Each item is a tuple: `Item1` holds the id that `SelectedValue` returns and the service
        // receives, and `Item2` holds the name shown in the list.
        var medio = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        foreach (var id in new[] { "efectivo", "transferencia", "yape", "plin", "tarjeta" })
            medio.Items.Add(Tuple.Create(id, GeneradorTicket.NombreMedio(id)));
        medio.SelectedValue = "efectivo";

        var desdeCaja = new CheckBox
        {
            Content = "El dinero sale del cajón del turno",
            IsChecked = true,
            Margin = new Thickness(0, 10, 0, 0),
        };

        foreach (var (rotulo, control) in new (string, UIElement)[]
        {
            ("Categoría *", categoria),
            ("Monto (S/) *", monto),
            ("Descripción", descripcion),
            ("N.° de recibo o comprobante", comprobante),
            ("Fecha", fecha),
            ("Medio de pago", medio),
        })
        {
            panel.Children.Add(Ui.Etiqueta(rotulo));
            panel.Children.Add(control);
            // Only text boxes and combo boxes get Enter-to-advance; the date picker does not.
            if (control is TextBox or ComboBox) Ui.EnterAvanza(control);
        }
        panel.Children.Add(desdeCaja);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("F12 guardar · Esc cancelar"));
        v.Content = panel;

        async Task Guardar()
        {
            // If the amount does not parse, the dialog stays open with a message and focus goes
            // back to the amount field.
            if (!Numeros.TryLeer(monto.Text, out var importe))
            {
                Ui.MostrarError(error, errorTexto, "Escriba el monto.");
                monto.Focus();
                return;
            }
            try
            {
                await using var ctx = Sesion.NuevoContexto();
                var servicio = new ServicioCompras(ctx, Sesion.Configuracion);
                // A cleared date picker falls back to today. `desdeCaja` is true only when the box
                // is ticked and enabled, which requires cash as the payment method.
                guardado = await servicio.RegistrarGastoAsync(
                    DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today),
                    categoria.Text, importe, (string?)medio.SelectedValue,
                    desdeCaja: desdeCaja.IsChecked == true && desdeCaja.IsEnabled,
                    cajaSesionId: Sesion.CajaSesionId,
                    descripcion: descripcion.Text, comprobante: comprobante.Text, proveedorId: null,
                    usuarioId: Sesion.Usuario.Id);
                // The cash drawer opens only when the service tied the expense to a cash session.
                if (guardado.CajaSesionId != null) Comprobantes.AbrirCajon();
                // Setting `DialogResult` closes the window, so `ShowDialog` returns true.
                v.DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                // Only `InvalidOperationException` is shown in the message box; other exception
                // types are not caught here.
                Ui.MostrarError(error, errorTexto, ex.Message);
            }
        }

        // For example, picking "yape" disables the checkbox, so the expense is not tied to the
        // drawer even if the box stays ticked.
        medio.SelectionChanged += (_, _) => desdeCaja.IsEnabled = (string?)medio.SelectedValue == "efectivo";
        // Blocks a second F12 while a save is still being awaited. The `finally` clears it, so the
        // user can retry after a failed save.
        var guardando = false;
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
            }
            else if (e.Key == Key.F12)
            {
                e.Handled = true;
                if (guardando) return;
                guardando = true;
                try { await Guardar(); }
                finally { guardando = false; }
            }
        };
        v.Loaded += (_, _) => categoria.Focus();
        // The saved expense is returned only when the dialog closed with a true result.
        return v.ShowDialog() == true ? guardado : null;
    }
}
