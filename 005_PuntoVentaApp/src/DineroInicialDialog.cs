/*
 * Asks for the opening cash amount at the start of a shift and always returns a decimal. Esc or
 * closing the window yields 0, so the caller cannot tell a cancel from an entered zero. The window
 * stays on top only when there is no owner.
 */
using System.Windows;
using System.Windows.Controls;

namespace PuntoVenta.App;

/// <summary>
/// Pide el dinero con el que arranca la caja de la sucursal. Al cerrar el turno
/// se hace el arqueo ciego contra este número.
/// </summary>
internal static class DineroInicialDialog
{
    public static decimal Pedir(Window? owner, string cajero)
    {
        var v = Ui.Ventana(owner, "Dinero en caja", 440);
        // With no owner window, Topmost keeps the prompt above other windows.
        v.Topmost = owner == null;

        var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo("Inicio de turno"));
        panel.Children.Add(new TextBlock
        {
            Text = "Cajero: " + cajero,
            Foreground = Ui.Recurso("TintaSuave")
        });
        panel.Children.Add(Ui.Etiqueta(
            "Escriba el dinero actual en caja (S/)"));
        // Starts at "0.00", so Enter alone accepts zero.
        var monto = new TextBox
        {
            FontSize = 32,
            Text = "0.00",
            HorizontalContentAlignment = HorizontalAlignment.Right
        };
        panel.Children.Add(monto);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter aceptar · Esc = S/ 0.00"));

        v.Content = panel;
        decimal resultado = 0;

        v.PreviewKeyDown += (_, e) =>
        {
            // Esc acepta el default y sigue.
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

            // Zero is allowed here, unlike the other amount dialogs. Negative values and anything
            // with more than two decimals, such as 10.005, are rejected.
            if (!Numeros.TryLeer(monto.Text, out decimal valor) || valor < 0
                || decimal.Round(valor, 2) != valor)
            {
                Ui.MostrarError(error, errorTexto, "Escriba un monto válido.");
                return;
            }
            resultado = valor;
            v.DialogResult = true;
        };
        Ui.EnfocarAlCargar(v, monto);

        // resultado is read only when the dialog was confirmed. Every other close returns 0.
        return v.ShowDialog() == true ? resultado : 0;
    }
}
