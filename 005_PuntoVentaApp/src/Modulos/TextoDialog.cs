/*
 * Shows a modal window with a message and a single text box, and returns the trimmed text or null
 * if the user cancels. Enter accepts only non-blank text, and Esc closes the window with a false
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PuntoVenta.App.Modulos;

/// <summary>Pedir un texto corto (motivo de devolución, referencia, etc.).</summary>
internal static class TextoDialog
{
    public static string? Pedir(Window owner, string titulo, string mensaje, string inicial = "")
    {
        var v = Ui.Ventana(owner, titulo, 480);
        var raiz = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        raiz.Children.Add(Ui.Titulo(titulo));
        raiz.Children.Add(new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var caja = new TextBox { FontSize = 17, Text = inicial };
        raiz.Children.Add(caja);
        raiz.Children.Add(Ui.Pista("Enter aceptar · Esc cancelar"));
        v.Content = raiz;

        string? resultado = null;
        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; v.DialogResult = false; return; }
            // Enter on an empty or whitespace-only box is not handled, so the dialog stays open
            // until text is typed or Esc is pressed.
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(caja.Text))
            { e.Handled = true; resultado = caja.Text.Trim(); v.DialogResult = true; }
        };
        Ui.EnfocarAlCargar(v, caja);
        // DialogResult is true only after the Enter branch has set resultado, so closing the
        // window any other way returns null.
        return v.ShowDialog() == true ? resultado : null;
    }
}
