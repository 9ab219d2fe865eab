/*
 * Shows a modal form for a sale item without a barcode and returns its trimmed description, unit
 * price and quantity, or null when the form is closed without confirming. The three boxes are
 * filled in order. Enter moves focus forward until it is pressed inside the quantity box, and only
 * then are all fields checked. Validation stops at the first failing field, shows its message and
 * puts focus back there.
 */
using System.Windows;
using System.Windows.Controls;

namespace PuntoVenta.App;

/// <summary>Agrega un artículo sin código: descripción, precio y cantidad.</summary>
internal static class ArticuloComunDialog
{
    /// <summary>
    /// The tuple is non-null only when the window closes with DialogResult true, which happens only
    /// after all three checks pass.
    /// </summary>
    public static (string Descripcion, decimal Precio, decimal Cantidad)? Pedir(Window? owner)
    {
        var v = Ui.Ventana(owner, "Artículo común", 460);

        var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo("Artículo común"));

        panel.Children.Add(Ui.Etiqueta("Descripción"));
        // CharacterCasing.Upper turns typed letters into capitals, so the returned description is
        // already upper case.
        var descripcion = new TextBox { FontSize = 18, CharacterCasing = CharacterCasing.Upper };
        panel.Children.Add(descripcion);

        panel.Children.Add(Ui.Etiqueta("Precio unitario con IGV (S/)"));
        var precio = new TextBox { FontSize = 22, HorizontalContentAlignment = HorizontalAlignment.Right };
        panel.Children.Add(precio);

        panel.Children.Add(Ui.Etiqueta("Cantidad"));
        // Quantity starts at 1, so a single item needs only a description and a price.
        var cantidad = new TextBox { FontSize = 22, Text = "1", HorizontalContentAlignment = HorizontalAlignment.Right };
        panel.Children.Add(cantidad);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter siguiente / agregar · Esc cancelar. No descuenta inventario."));

        v.Content = panel;
        (string Descripcion, decimal Precio, decimal Cantidad)? resultado = null;

        // PreviewKeyDown runs before the focused TextBox sees the key. Marking Enter and Esc as
        // handled keeps them out of the boxes.
        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
                return;
            }
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }
            e.Handled = true;

            // Enter in the description or price box only advances focus. The form is not submitted
            // until Enter is pressed in the quantity box.
            if (!cantidad.IsKeyboardFocusWithin)
            {
                ((UIElement)System.Windows.Input.Keyboard.FocusedElement)
                    .MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                return;
            }
            if (string.IsNullOrWhiteSpace(descripcion.Text))
            {
                Ui.MostrarError(error, errorTexto, "Escriba la descripción.");
                descripcion.Focus();
                return;
            }
            // The price must be positive with at most two decimals. For example, 12.345 rounds to
            // a different value and is rejected, while 12.30 passes.
            if (!Numeros.TryLeer(precio.Text, out decimal valor) || valor <= 0
                || decimal.Round(valor, 2) != valor)
            {
                Ui.MostrarError(error, errorTexto, "Escriba un precio válido (2 decimales).");
                precio.Focus();
                return;
            }
            // The quantity must be a positive whole number. For example, 2.5 truncates to 2,
            // differs from itself and is rejected.
            if (!Numeros.TryLeer(cantidad.Text, out decimal cant)
                || cant <= 0 || cant != decimal.Truncate(cant))
            {
                Ui.MostrarError(error, errorTexto, "La cantidad debe ser un número entero.");
                cantidad.Focus();
                return;
            }
            resultado = (descripcion.Text.Trim(), valor, cant);
            v.DialogResult = true;
        };

        Ui.EnfocarAlCargar(v, descripcion);
        // Esc or closing the window returns null, even though resultado may still be unset.
        return v.ShowDialog() != true ? null : resultado;
    }
}
