using System.Windows;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Diálogo del POS: el producto tiene más de una presentación
/// ("la unidad, caja de 20, blíster de 10"). La lista numerada permite elegir
/// la forma de venta con su número, o con ↑ ↓ y Enter.
/// </summary>
internal static class ElegirPresentacionDialog
{
    /// <returns>La forma de venta elegida; null si se canceló (no agrega nada).</returns>
    public static ProductoVenta? Mostrar(Window owner, ProductoVenta producto,
        IReadOnlyList<ProductoPresentacion> presentaciones)
    {
        // El número es la tecla que elige la opción: 1 la unidad y
        // desde 2 cada presentación en su orden.
        var opciones = new List<(string texto, ProductoVenta resultado)>
        {
            ($"1   Unidad / fracción   S/ {producto.PrecioVenta:0.00}", producto)
        };
        for (int i = 0; i < presentaciones.Count; i++)
        {
            var p = presentaciones[i];
            // The number shown is i + 2 because option 1 is the unit. Number keys reach only the
            // first nine options, so from the ninth presentation on, a choice needs the arrows and
            // Enter or a double-click.
            opciones.Add(($"{i + 2}   {p.Nombre} ({p.Factor:0.###} und.)   S/ {p.Precio:0.00}",
                ServicioProductos.EnPresentacion(producto, p)));
        }

        var v = Ui.Ventana(owner, "¿Cómo lo vende?", 520);
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(22, 16, 22, 16) };
        panel.Children.Add(Ui.Titulo(producto.Nombre));
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Stock: {producto.Stock:0.###} unidades",
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 0, 0, 8),
        });
        var lista = new System.Windows.Controls.ListBox
        {
            ItemsSource = opciones.Select(o => o.texto).ToList(),
            FontSize = 17,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FuenteCodigo"),
        };
        panel.Children.Add(lista);
        panel.Children.Add(Ui.Pista("Número o ↑ ↓ y Enter · Esc cancelar"));
        v.Content = panel;

        ProductoVenta? elegido = null;
        void Confirmar(int i)
        {
            // An out-of-range index does nothing and the dialog stays open. That covers a digit
            // beyond the list (7 with three options) and a SelectedIndex of -1.
            if (i < 0 || i >= opciones.Count) return;
            elegido = opciones[i].resultado;
            // Setting DialogResult closes the window, so ShowDialog returns true and the method
            // hands back elegido.
            v.DialogResult = true;
        }

        lista.MouseDoubleClick += (_, _) => Confirmar(lista.SelectedIndex);
        // PreviewKeyDown tunnels from the window, so these keys are handled before the ListBox
        // gets them.
        v.PreviewKeyDown += (_, e) =>
        {
            // Enter elige el seleccionado; los números D1..D9 y los del
            // pad eligen por posición.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
            }
            else if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
                Confirmar(lista.SelectedIndex);
            }
            else if (e.Key is >= System.Windows.Input.Key.D1 and <= System.Windows.Input.Key.D9)
            {
                e.Handled = true;
                // D1 maps to index 0, the unit, and D3 to index 2, the second presentation.
                Confirmar(e.Key - System.Windows.Input.Key.D1);
            }
            else if (e.Key is >= System.Windows.Input.Key.NumPad1 and <= System.Windows.Input.Key.NumPad9)
            {
                e.Handled = true;
                Confirmar(e.Key - System.Windows.Input.Key.NumPad1);
            }
        };
        // The first item is selected and focused on load so Enter or the arrows work straight
        // away.
        v.Loaded += (_, _) => { lista.SelectedIndex = 0; lista.Focus(); };
        return v.ShowDialog() == true ? elegido : null;
    }
}
