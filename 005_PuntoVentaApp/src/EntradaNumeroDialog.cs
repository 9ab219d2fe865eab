/*
 * Generic modal prompt for one number, checked for format, decimal places and an inclusive range
 * before it is returned. It returns null on Esc or close. The initial value is shown with exactly
 * the requested number of decimals, and the same decimal count drives both the display format and
 * the rounding check on Enter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace PuntoVenta.App;

/// <summary>
/// Ventanita genérica para una sola cantidad. El corazón del uso por código de
/// barras: las cantidades se escriben con el teclado, nunca entra a un campo.
/// </summary>
internal static class EntradaNumeroDialog
{
    /// <summary>
    /// Pide un número. <paramref name="decimales"/> = 0 exige entero
    /// (cantidad de artículos); 2 permite fraccionarios (peso, importe).
    /// </summary>
    public static decimal? Pedir(Window? owner, string titulo, string mensaje,
        decimal valorInicial, int decimales, decimal minimo, decimal maximo)
    {
        // decimales is used both by decimal.Round and as a string length, so it must be from 0 to
        // 28. Values outside that range make those calls throw.
        var v = Ui.Ventana(owner, titulo, 420);

        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        panel.Children.Add(Ui.Titulo(titulo));
        panel.Children.Add(new TextBlock
        {
            Text = mensaje,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // The format is "0" for zero decimals or "0." followed by that many zeros. For example,
        // 1.5 with decimales 2 shows as "1.50".
        var caja = new TextBox
        {
            FontSize = 30,
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Text = valorInicial.ToString(decimales == 0 ? "0" : "0." + new string('0', decimales),
                CultureInfo.InvariantCulture)
        };
        panel.Children.Add(caja);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter aceptar · Esc cancelar"));
        v.Content = panel;

        decimal? resultado = null;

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

            if (!Numeros.TryLeer(caja.Text, out decimal valor))
            {
                Ui.MostrarError(error, errorTexto, "Escriba un número.");
                return;
            }
            // A value that changes when rounded has too many decimals. For example, with decimales
            // 0, 3.2 rounds to 3 and shows "Solo números enteros."
            if (decimal.Round(valor, decimales) != valor)
            {
                Ui.MostrarError(error, errorTexto, decimales == 0
                    ? "Solo números enteros."
                    : $"Máximo {decimales} decimales.");
                return;
            }
            // Both bounds are inclusive, so a value equal to minimo or maximo is accepted.
            if (valor < minimo || valor > maximo)
            {
                Ui.MostrarError(error, errorTexto,
                    $"El valor debe estar entre {minimo.ToString(CultureInfo.InvariantCulture)} y {maximo.ToString(CultureInfo.InvariantCulture)}.");
                return;
            }
            resultado = valor;
            v.DialogResult = true;
        };

        Ui.EnfocarAlCargar(v, caja);
        return v.ShowDialog() != true ? null : resultado;
    }
}
