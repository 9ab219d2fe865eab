/*
 * Lists the held sales and returns the zero-based position the user picks, or null on Esc or
 * close. Items are added in the same order as enEspera, so the ListBox index maps directly back to
 * that list. On load, focus goes to the first row so the arrow keys work at once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.App;

/// <summary>Lista de ventas en espera del turno. Devuelve el índice elegido o null.</summary>
internal static class EsperaDialog
{
    public static int? Elegir(Window? owner, IReadOnlyList<CarritoVenta> enEspera)
    {
        var v = Ui.Ventana(owner, "Ventas en espera", 520);

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ui.Titulo("Ventas en espera"));

        var lista = new ListBox { FontSize = 17, Height = 260 };
        for (int i = 0; i < enEspera.Count; i++)
        {
            var c = enEspera[i];
            // A sale with no product lines still appears, labelled "(solo bolsas)" in place of a
            // description.
            string primera = c.Lineas.FirstOrDefault()?.Descripcion ?? "(solo bolsas)";
            // The total is left-aligned in a 14-character column so the article counts line up.
            lista.Items.Add(
                $"{i + 1}.  {ConfiguracionRegional.FormatearMonto(c.Totales.Total),-14} " +
                $"{Numeros.Cantidad(c.Articulos)} art. · {primera}");
        }
        lista.SelectedIndex = 0;
        panel.Children.Add(lista);
        panel.Children.Add(Ui.Pista("↑ ↓ elegir · Enter recuperar · Esc volver"));
        v.Content = panel;

        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
                return;
            }
            // Enter confirms only while a row is selected. Otherwise the key passes through.
            if (e.Key == System.Windows.Input.Key.Enter && lista.SelectedIndex >= 0)
            {
                e.Handled = true;
                v.DialogResult = true;
            }
        };
        v.Loaded += (_, _) =>
        {
            // Focusing the first ListBoxItem, not just the ListBox, lets ↑ and ↓ move the
            // selection straight away. The ?. guards against a container that has not been
            // generated yet.
            lista.Focus();
            (lista.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
        };

        return v.ShowDialog() != true ? null : lista.SelectedIndex;
    }
}
