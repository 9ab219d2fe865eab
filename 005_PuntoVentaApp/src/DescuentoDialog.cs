/*
 * Shows a modal window where the cashier picks the scope of a discount (the whole sale or the
 * selected line), its kind (percentage or amount) and its value. Enter validates the value and
 * closes with a `DescuentoElegido`; Esc or closing the window returns null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PuntoVenta.App;

/// <summary>
/// Qué descuento aplicar. ATotal: a toda la venta (si no, a la línea seleccionada);
/// EsPorcentaje: en porcentaje (si no, en monto). El valor ya está validado (&gt; 0).
/// </summary>
internal readonly record struct DescuentoElegido(bool ATotal, bool EsPorcentaje, decimal Valor);

/// <summary>
/// Pide un descuento: a toda la venta o solo a la línea seleccionada, en porcentaje o
/// en monto.
/// </summary>
internal static class DescuentoDialog
{
    /// <param name="hayLineaSeleccionada">
    /// Si no hay línea seleccionada, la opción queda en "toda la venta" y deshabilitada.
    /// </param>
    public static DescuentoElegido? Pedir(Window? owner, bool hayLineaSeleccionada, string descripcionLinea)
    {
        var v = Ui.Ventana(owner, "Descuento", 430);
        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        panel.Children.Add(Ui.Titulo("Descuento"));

        panel.Children.Add(Ui.Etiqueta("¿A qué se aplica?"));
        // `GroupName` keeps the two scope buttons exclusive of each other and separate from the
        // percentage/amount pair. That pair has no group name and is grouped through its parent
        // panel.
        var aTotal = new RadioButton
        {
            Content = "A toda la venta",
            GroupName = "Alcance",
            IsChecked = !hayLineaSeleccionada,
            Margin = new Thickness(0, 2, 0, 2),
        };
        // With no line selected this button is disabled and unchecked, so `ATotal` always comes
        // out true.
        var aLinea = new RadioButton
        {
            Content = hayLineaSeleccionada ? "Solo a la línea: " + descripcionLinea
                                           : "Solo a la línea seleccionada",
            GroupName = "Alcance",
            IsChecked = hayLineaSeleccionada,
            IsEnabled = hayLineaSeleccionada,
            Margin = new Thickness(0, 2, 0, 8),
        };
        panel.Children.Add(aTotal);
        panel.Children.Add(aLinea);

        panel.Children.Add(Ui.Etiqueta("¿Cómo?"));
        var porcentaje = new RadioButton { Content = "Porcentaje (%)", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
        var monto = new RadioButton { Content = "Monto (S/)", Margin = new Thickness(0, 2, 0, 8) };
        panel.Children.Add(porcentaje);
        panel.Children.Add(monto);

        // Starts at "0", so pressing Enter without typing a value hits the zero check.
        var caja = new TextBox
        {
            FontSize = 26,
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Text = "0",
        };
        panel.Children.Add(caja);
        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter aceptar · Esc cancelar"));
        v.Content = panel;

        DescuentoElegido? resultado = null;
        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Checks run in order: unparsable or negative, then over 100 for percentages only,
                // then zero. Example: 150 is accepted as an amount but rejected as a percentage,
                // and 0 is rejected with a hint to remove the discount instead.
                if (!Numeros.TryLeer(caja.Text, out var valor) || valor < 0)
                {
                    Ui.MostrarError(error, errorTexto, "Escriba un número mayor o igual a cero.");
                    return;
                }
                var esPorcentaje = porcentaje.IsChecked == true;
                if (esPorcentaje && valor > 100)
                {
                    Ui.MostrarError(error, errorTexto, "El porcentaje no puede pasar de 100.");
                    return;
                }
                if (valor == 0)
                {
                    Ui.MostrarError(error, errorTexto, "El descuento debe ser mayor a cero (para quitarlo use la tecla Suprimir sobre la línea).");
                    return;
                }
                // By this point `valor` is greater than zero, which is what the record's summary
                // promises.
                resultado = new DescuentoElegido(aTotal.IsChecked == true, esPorcentaje, valor);
                v.DialogResult = true;
            }
        };

        Ui.EnfocarAlCargar(v, caja);
        return v.ShowDialog() == true ? resultado : null;
    }
}
