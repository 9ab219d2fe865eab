/*
 * Collects an amount and a reason for cash added to or taken from the till, returning the pair or
 * null on cancel. The entrada flag changes only the title and help texts. The result has the same
 * shape either way, so the caller must keep track of the direction. Enter in the amount box only
 * moves focus to the reason box, and Enter elsewhere validates both fields.
 */
using System.Windows;
using System.Windows.Controls;

namespace PuntoVenta.App;

/// <summary>Pide el monto y el motivo de una entrada o salida de caja.</summary>
internal static class MovimientoCajaDialog
{
    public static (decimal Monto, string Concepto)? Pedir(Window? owner, bool entrada)
    {
        string titulo = entrada ? "Entrada de efectivo" : "Salida de efectivo";
        var v = Ui.Ventana(owner, titulo, 460);

        var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo(titulo));
        panel.Children.Add(new TextBlock
        {
            Text = entrada
                ? "Dinero que se agrega a la caja (sencillo, cambio)."
                : "Dinero que sale de la caja (pago a proveedor, gasto, retiro).",
            Foreground = Ui.Recurso("TintaSuave"),
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(Ui.Etiqueta("Monto (S/)"));
        var monto = new TextBox { FontSize = 28, HorizontalContentAlignment = HorizontalAlignment.Right };
        panel.Children.Add(monto);

        // Only the outgoing case shows an example reason in the label.
        panel.Children.Add(Ui.Etiqueta(entrada ? "Motivo" : "Motivo (ej. Pago a proveedor de pan)"));
        var concepto = new TextBox { FontSize = 16 };
        panel.Children.Add(concepto);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter siguiente / registrar · Esc cancelar. Queda en auditoría."));

        v.Content = panel;
        (decimal Monto, string Concepto)? resultado = null;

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
            // Enter in the amount box just advances to the reason, so the amount is checked only
            // when submitting from the reason box.
            if (monto.IsKeyboardFocusWithin)
            {
                concepto.Focus();
                return;
            }
            // The amount must be positive with at most two decimals. For example, 0 and 5.555 are
            // rejected.
            if (!Numeros.TryLeer(monto.Text, out decimal valor) || valor <= 0
                || decimal.Round(valor, 2) != valor)
            {
                Ui.MostrarError(error, errorTexto, "Escriba un monto válido.");
                monto.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(concepto.Text))
            {
                Ui.MostrarError(error, errorTexto, "Escriba el motivo.");
                concepto.Focus();
                return;
            }
            // The reason is trimmed, and whitespace-only reasons have already been rejected.
            resultado = (valor, concepto.Text.Trim());
            v.DialogResult = true;
        };

        Ui.EnfocarAlCargar(v, monto);
        return v.ShowDialog() != true ? null : resultado;
    }
}
