using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PuntoVenta.App;

/// <summary>
/// Pregunta el número de celular para mandar el PDF por WhatsApp. Si el cliente ya tiene número
/// guardado, la caja viene con él.
/// </summary>
internal static class TelefonoDialog
{
    /// <summary>
    /// Returns the text as typed and trimmed, spaces and dashes included, or null when closed with
    /// Esc or the window's X.
    /// </summary>
    public static string? Pedir(Window? owner, string? cliente, string? telefono)
    {
        var ventana = Ui.Ventana(owner, "Enviar por WhatsApp", 440);
        var cuerpo = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        cuerpo.Children.Add(Ui.Titulo("Enviar por WhatsApp"));
        if (!string.IsNullOrWhiteSpace(cliente))
            cuerpo.Children.Add(new TextBlock { Text = cliente, Foreground = Ui.Recurso("TintaSuave"), TextWrapping = TextWrapping.Wrap });
        cuerpo.Children.Add(Ui.Etiqueta("Celular del cliente"));
        var caja = new TextBox { FontSize = 24, Text = telefono ?? "" };
        cuerpo.Children.Add(caja);
        var error = Ui.CajaMensaje(out var errorTexto);
        cuerpo.Children.Add(error);
        cuerpo.Children.Add(Ui.Pista("Enter enviar · Esc cancelar"));
        ventana.Content = cuerpo;

        string? resultado = null;
        ventana.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                ventana.DialogResult = false;
            }
            else if (e.Key == Key.Enter)
            {
                // El Enter es para enviar, no para buscar un producto detrás de la ventana.
                e.Handled = true;
                // Only ASCII digits are counted, so "999 888 777" passes. Only a minimum of 9 is
                // checked, so a number with a country code, which has more digits, also passes.
                var digitos = new string(caja.Text.Where(char.IsAsciiDigit).ToArray());
                // Avisa en vez de cerrar en silencio: si no, el que manda no entiende por qué
                // no se envió nada.
                if (digitos.Length < 9)
                {
                    Ui.MostrarError(error, errorTexto, "Escriba un celular de 9 dígitos.");
                    return;
                }
                // The caller gets the text as typed, not just the digits.
                resultado = caja.Text.Trim();
                ventana.DialogResult = true;
            }
        };
        Ui.EnfocarAlCargar(ventana, caja);
        return ventana.ShowDialog() == true ? resultado : null;
    }
}
