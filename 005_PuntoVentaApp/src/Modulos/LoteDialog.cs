/*
 * Shows a modal window that asks for a lot number, an expiry date and, depending on the flags, a
 * quantity and a unit cost, and returns the checked values or null. The fields are added to a
 * stack panel according to the two flags. The local Aceptar routine checks them in order and stops
 * at the first bad one with a message and focus. When all are valid it stores the tuple and closes
 * the window with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Texto;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Datos de un lote físico (vencimiento).
/// </summary>
internal static class LoteDialog
{
    /// <returns>(lote, vencimiento, cantidad, costo o null), o null si canceló.</returns>
    public static (string Numero, DateOnly Vencimiento, decimal Cantidad, decimal? ValorCosto)? Pedir(
        Window owner, string titulo, bool pedirCosto, string? numero, DateOnly? vencimiento,
        bool pedirCantidad = true)
    {
        var v = Ui.Ventana(owner, titulo, 440);
        var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo(titulo));

        var lote = new TextBox { FontSize = 18, Text = numero ?? "", CharacterCasing = CharacterCasing.Upper };
        var vence = new TextBox
        {
            FontSize = 18,
            Text = vencimiento?.ToString("dd/MM/yyyy") ?? "",
            ToolTip = "dd/mm/aaaa o mm/aaaa"
        };
        var cantidad = new TextBox { FontSize = 18, HorizontalContentAlignment = HorizontalAlignment.Right };
        var costo = new TextBox { FontSize = 18, HorizontalContentAlignment = HorizontalAlignment.Right };

        panel.Children.Add(Ui.Etiqueta("Número de lote"));
        panel.Children.Add(lote);
        panel.Children.Add(Ui.Etiqueta("Vencimiento (dd/mm/aaaa o mm/aaaa)"));
        panel.Children.Add(vence);
        if (pedirCantidad)
        {
            panel.Children.Add(Ui.Etiqueta("Cantidad (unidades)"));
            panel.Children.Add(cantidad);
        }
        if (pedirCosto)
        {
            panel.Children.Add(Ui.Etiqueta("Costo unitario con IGV (opcional)"));
            panel.Children.Add(costo);
        }
        // Cantidad gets Enter-advance even when it is not shown. Costo is left out because Enter
        // on the last visible field is handled by the window's key handler below.
        foreach (var campo in new UIElement[] { lote, vence, cantidad })
            Ui.EnterAvanza(campo);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter avanza · F12 guardar · Esc cancelar"));
        v.Content = panel;

        (string, DateOnly, decimal, decimal?)? resultado = null;
        void Aceptar()
        {
            if (string.IsNullOrWhiteSpace(lote.Text))
            { Ui.MostrarError(error, errorTexto, "Escriba el número de lote."); lote.Focus(); return; }

            var f = FechaVencimiento.Leer(vence.Text);
            if (f is null)
            { Ui.MostrarError(error, errorTexto, "Vencimiento no válido. Ejemplos: 31/12/2027 o 12/2027."); vence.Focus(); return; }

            // When quantity is not requested, cant stays 0, so callers receive 0 in that case.
            decimal cant = 0;
            if (pedirCantidad)
            {
                if (!Numeros.TryLeer(cantidad.Text, out cant) || cant <= 0)
                { Ui.MostrarError(error, errorTexto, "Escriba la cantidad."); cantidad.Focus(); return; }
            }

            decimal? costoUnitario = null;
            // A blank cost is allowed and yields null. Zero is accepted, and negative values are
            // rejected.
            if (pedirCosto && !string.IsNullOrWhiteSpace(costo.Text))
            {
                if (!Numeros.TryLeer(costo.Text, out decimal c) || c < 0)
                { Ui.MostrarError(error, errorTexto, "Costo no válido."); costo.Focus(); return; }
                costoUnitario = c;
            }
            // f.Value cannot fail here, because a null date already returned above.
            resultado = (lote.Text.Trim(), f.Value, cant, costoUnitario);
            v.DialogResult = true;
        }

        // Because && binds tighter than ||, F12 accepts from any field, but Enter accepts only on
        // the last visible field: cost if asked, else quantity, else expiry. For example, with
        // pedirCosto false and pedirCantidad true, Enter in cantidad accepts.
        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; v.DialogResult = false; }
            else if (e.Key == Key.F12 || e.Key == Key.Enter && (pedirCosto ? costo : pedirCantidad ? cantidad : (UIElement)vence).IsKeyboardFocused)
            { e.Handled = true; Aceptar(); }
        };
        Ui.EnfocarAlCargar(v, lote);
        // DialogResult becomes true only in Aceptar after resultado is set, so any other close
        // returns null.
        return v.ShowDialog() == true ? resultado : null;
    }
}
