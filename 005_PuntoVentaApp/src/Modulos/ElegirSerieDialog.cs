/*
 * Shows a modal picker for one serial number of a product, leaving out every serial whose Id is
 * already in the sale. The free serials are kept in a local list that `Recargar` filters each time
 * the typed text changes. Up and Down move the selection while the text box has focus, and Enter
 * or a double-click accepts. The method returns the chosen serial, or null when nothing is free or
 * the user cancels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Elige el número de serie de un producto serializable (con filtro por el texto tecleado).</summary>
internal static class ElegirSerieDialog
{
    public static ProductoSerie? Mostrar(Window owner, string producto, IReadOnlyList<ProductoSerie> series,
        IReadOnlySet<long> yaEnVenta)
    {
        // Serials already in the sale are removed so the same unit cannot be added twice; with
        // three serials and one of them in the sale, two remain.
        var libres = series.Where(s => !yaEnVenta.Contains(s.Id)).ToList();
        // When nothing is free, a message is shown and null is returned without opening the
        // window.
        if (libres.Count == 0)
        {
            MessageBox.Show(owner, "Todas las series disponibles de este producto ya están en la venta.", "Series");
            return null;
        }

        var v = Ui.Ventana(owner, "Número de serie", 520);
        var panel = new StackPanel { Margin = new Thickness(22, 16, 22, 16) };
        panel.Children.Add(Ui.Titulo(producto));
        var filtro = new TextBox { FontSize = 16 };
        var lista = new ListBox
        {
            FontSize = 16,
            Height = 280,
            Margin = new Thickness(0, 8, 0, 0),
            DisplayMemberPath = nameof(ProductoSerie.Numero),
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FuenteCodigo")
        };
        panel.Children.Add(Ui.Etiqueta("Escriba o escanee la serie / IMEI"));
        panel.Children.Add(filtro);
        panel.Children.Add(lista);
        panel.Children.Add(Ui.Pista($"{libres.Count} disponible(s) · ↑ ↓ y Enter · Esc cancelar"));
        v.Content = panel;

        void Recargar()
        {
            // The typed or scanned text goes through `NormalizarSerie` before matching, and the
            // match is an ordinal, case-sensitive substring test; empty normalized text lists
            // every free serial.
            var t = ServicioInventarioAvanzado.NormalizarSerie(filtro.Text);
            lista.ItemsSource = libres.Where(s => t.Length == 0 || s.Numero.Contains(t, StringComparison.Ordinal)).ToList();
            lista.SelectedIndex = 0;
        }
        filtro.TextChanged += (_, _) => Recargar();
        // The first call fills the list before the user types anything.
        Recargar();

        ProductoSerie? elegida = null;
        void Aceptar()
        {
            // The dialog closes only when an item is selected, so Enter on an empty list does
            // nothing.
            if (lista.SelectedItem is ProductoSerie s) { elegida = s; v.DialogResult = true; }
        }
        lista.MouseDoubleClick += (_, _) => Aceptar();
        // The window's preview event catches the keys before the text box handles them.
        v.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: e.Handled = true; v.DialogResult = false; break;
                case Key.Enter: e.Handled = true; Aceptar(); break;
                // Arrows are redirected only while the filter has focus, and the index is clamped,
                // so Down on the last item stays there.
                case Key.Down: if (filtro.IsKeyboardFocused) { e.Handled = true; lista.SelectedIndex = Math.Min(lista.Items.Count - 1, lista.SelectedIndex + 1); } break;
                case Key.Up: if (filtro.IsKeyboardFocused) { e.Handled = true; lista.SelectedIndex = Math.Max(0, lista.SelectedIndex - 1); } break;
            }
        };
        Ui.EnfocarAlCargar(v, filtro);
        // `elegida` is set only inside `Aceptar`, together with a true dialog result.
        return v.ShowDialog() == true ? elegida : null;
    }
}
