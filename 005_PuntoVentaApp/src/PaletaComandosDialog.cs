/*
 * Opens a modal search box over a flat list of entries, each holding a destination, an option and
 * a path. It returns the destination of the chosen entry, or null when nothing is chosen. Every
 * text change rebuilds the list from the entries whose normalized option contains the normalized
 * query, and each row is tagged with its destination. Arrow keys and Enter are caught at window
 * level so the text box can keep focus. Enter or a double click stores the tag in a captured local
 * and closes the window with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.App.Modulos;
using PuntoVenta.Core.Texto;

namespace PuntoVenta.App;

/// <summary>
/// Paleta de comandos «Buscar» (Ctrl+K): escriba cualquier cosa y vaya a donde quiera.
/// Es la forma estándar de moverse cuando un menú tiene docenas de opciones en varios
/// grupos — nadie debería tener que recordar en cuál están las Zonas.
/// </summary>
internal static class PaletaComandosDialog
{
    /// <param name="destinos">Lista plana (destino, opción, RUTA) de todas las
    /// opciones permitidas para el usuario.</param>
    public static string? Mostrar(Window owner, IReadOnlyList<(string Destino, string Opcion, string Ruta)> destinos)
    {
        var v = Ui.Ventana(owner, "Buscar", 520);
        v.WindowStyle = WindowStyle.ToolWindow;

        var panel = new StackPanel { Margin = new Thickness(16) };
        var caja = new TextBox { FontSize = 17 };
        panel.Children.Add(caja);

        var lista = new ListBox
        {
            Margin = new Thickness(0, 10, 0, 0), Height = 330, BorderThickness = new Thickness(0),
            FontSize = 14, Background = System.Windows.Media.Brushes.Transparent,
        };
        panel.Children.Add(lista);
        panel.Children.Add(Ui.Pista("Escriba para filtrar · ↑ ↓ elegir · Enter abrir · Esc cerrar"));
        v.Content = panel;

        // The handlers below capture this local, and it is returned only when ShowDialog reports
        // true.
        string? elegido = null;

        // Clears and rebuilds every row. An empty normalized query matches all entries, and the
        // first row is preselected so Enter works without touching the arrows.
        void Llenar()
        {
            // The query and each option pass through the same Normalizar call, so a match depends
            // only on that shared form.
            var q = TextoBusqueda.Normalizar(caja.Text);
            lista.Items.Clear();
            foreach (var d in destinos.Where(d => q.Length == 0 || TextoBusqueda.Normalizar(d.Opcion).Contains(q)))
            {
                // Tag carries the destination string that is read back when a row is chosen. The
                // fixed width lets the right-docked path line up across rows.
                var fila = new DockPanel
                {
                    Tag = d.Destino, Margin = new Thickness(4, 5, 4, 5), Width = 440,
                };
                var etiq = new TextBlock
                {
                    Text = d.Ruta, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FuenteCodigo"),
                    Foreground = Ui.Recurso("MarcaTexto"),
                };
                // The path is docked right, and the option text, added last, fills the space to
                // its left.
                DockPanel.SetDock(etiq, Dock.Right);
                fila.Children.Add(etiq);
                fila.Children.Add(new TextBlock { Text = d.Opcion });
                lista.Items.Add(fila);
            }
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
        }

        caja.TextChanged += (_, _) => Llenar();

        lista.MouseDoubleClick += (_, _) =>
        {
            if (lista.SelectedItem is FrameworkElement fila)
            {
                // Setting DialogResult on the modal window closes it, and ShowDialog then returns
                // true.
                elegido = (string?)fila.Tag;
                v.DialogResult = true;
            }
        };

        v.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    // A false result closes the window, and Mostrar returns null.
                    e.Handled = true; v.DialogResult = false; break;
                case Key.Down:
                    e.Handled = true;
                    // The index is kept within 0 to Count minus 1. With 5 rows, Down at index 4
                    // does nothing and does not wrap.
                    if (lista.SelectedIndex < lista.Items.Count - 1) lista.SelectedIndex++;
                    break;
                case Key.Up:
                    e.Handled = true;
                    if (lista.SelectedIndex > 0) lista.SelectedIndex--;
                    break;
                // The when clause leaves Enter unhandled when there is no selection, for example
                // when no entry matches, so nothing is chosen.
                case Key.Enter when lista.SelectedItem is FrameworkElement fila:
                    e.Handled = true;
                    elegido = (string?)fila.Tag;
                    v.DialogResult = true;
                    break;
            }
        };

        // The first fill runs with empty text, so every entry is listed before the window appears.
        Llenar();
        Ui.EnfocarAlCargar(v, caja);
        // Any close without a true result, including the title bar button, yields null.
        return v.ShowDialog() == true ? elegido : null;
    }
}
