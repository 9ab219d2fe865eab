/*
 * Shows a modal window with a filterable list and returns the row the user picks, or null when the
 * list is empty or the dialog is cancelled. Each item is paired with its display text once, and
 * typing in the filter box rebuilds the list from those pairs. Keys are handled on the window
 * itself. A string helper turns blank text into null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PuntoVenta.App.Modulos;

internal static class TextoExtensiones
{
    /// <summary>Null si va vacío.</summary>
    public static string? NullSiVacio(this string s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

/// <summary>
/// Lista filtrable genérica para elegir una fila.
/// </summary>
internal static class ElegirDeLista
{
    public static T? Mostrar<T>(Window? owner, string titulo, IReadOnlyList<T> items,
        Func<T, string> texto, string siVacio) where T : class
    {
        if (items.Count == 0)
        {
            MessageBox.Show(owner, siVacio, titulo);
            return null;
        }
        var v = Ui.Ventana(owner, $"Elegir {titulo.ToLowerInvariant()}", 620);
        var panel = new StackPanel { Margin = new Thickness(20, 14, 20, 14) };
        panel.Children.Add(Ui.Titulo(titulo));
        var filtro = new TextBox { FontSize = 15 };
        panel.Children.Add(filtro);
        var opciones = items.Select(i => (Item: i, Texto: texto(i))).ToList();
        // WPF binds to properties, and a value tuple's Item2 is a field, so Refrescar hands the
        // list reference Tuple objects instead.
        var lista = new ListBox { FontSize = 15, Height = 300, Margin = new Thickness(0, 8, 0, 0),
            DisplayMemberPath = "Item2" };
        panel.Children.Add(lista);
        panel.Children.Add(Ui.Pista("Escriba para filtrar · ↑ ↓ y Enter · Esc cancelar"));
        v.Content = panel;

        void Refrescar()
        {
            var t = filtro.Text.Trim();
            lista.ItemsSource = opciones
                .Where(o => t.Length == 0 || o.Texto.Contains(t, StringComparison.OrdinalIgnoreCase))
                .Select(o => Tuple.Create(o.Item, o.Texto)).ToList();
            // Selecting the first match lets Enter confirm it without arrowing down.
            lista.SelectedIndex = 0;
        }
        T? elegido = null;
        void Confirmar()
        {
            // With no selected row, Enter and double-click leave the dialog open.
            if (lista.SelectedItem is Tuple<T, string> t)
            {
                elegido = t.Item1;
                v.DialogResult = true;
            }
        }
        filtro.TextChanged += (_, _) => Refrescar();
        Refrescar();
        lista.MouseDoubleClick += (_, _) => Confirmar();
        // The preview event catches keys while focus is still in the filter box, and Handled keeps
        // them from reaching it.
        v.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: e.Handled = true; v.DialogResult = false; break;
                // With three rows at index 2, Min(2, 3) keeps the selection on the last row.
                case Key.Down: e.Handled = true; lista.SelectedIndex = Math.Min(lista.Items.Count - 1, lista.SelectedIndex + 1); break;
                case Key.Up: e.Handled = true; lista.SelectedIndex = Math.Max(0, lista.SelectedIndex - 1); break;
                case Key.Enter:
                    e.Handled = true;
                    Confirmar();
                    break;
            }
        };
        Ui.EnfocarAlCargar(v, filtro);
        return v.ShowDialog() == true ? elegido : null;
    }
}
