/*
 * Shows a modal product search window and returns the product the user picks, or null if they
 * leave without choosing. Each keystroke in the search box restarts a 180 ms timer, so CargarAsync
 * runs only after typing pauses. CargarAsync asks the product service for up to 100 name matches
 * and fills the four-column list. A version counter throws away results from searches that finish
 * after a newer one has started. Arrow and page keys move the selection, Enter or a double-click
 * records the highlighted product and closes with a true result, and Esc closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PuntoVenta.App;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>Búsqueda de productos por nombre.</summary>
internal static class BuscarProductoDialog
{
    /// <summary>Abre la búsqueda con <paramref name="textoInicial"/> ya escrito (el término con el que entró).</summary>
    public static ProductoVenta? Mostrar(Window owner, string textoInicial = "")
    {
        var v = Ui.Ventana(owner, "Buscar producto", 860);
        var raiz = new DockPanel { Margin = new Thickness(22) };
        var cabecera = new StackPanel();
        DockPanel.SetDock(cabecera, Dock.Top);
        cabecera.Children.Add(Ui.Titulo("Buscar producto"));
        var busqueda = new TextBox { FontSize = 20, Text = textoInicial };
        cabecera.Children.Add(busqueda);
        raiz.Children.Add(cabecera);

        var pista = Ui.Pista("Escriba parte del nombre o el código · ↑ ↓ elegir · Enter agregar · Esc volver");
        DockPanel.SetDock(pista, Dock.Bottom);
        raiz.Children.Add(pista);

        // Focusable is false so keyboard focus stays in the search box; the list is driven only
        // through the window's PreviewKeyDown handler.
        var lista = new ListView
        {
            Height = 420,
            Margin = new Thickness(0, 10, 0, 0),
            FontSize = 16,
            Focusable = false
        };
        var columnas = new GridView();
        columnas.Columns.Add(new GridViewColumn { Header = "Producto", Width = 470,
            DisplayMemberBinding = new System.Windows.Data.Binding("Nombre") });
        columnas.Columns.Add(new GridViewColumn { Header = "Precio", Width = 110,
            DisplayMemberBinding = new System.Windows.Data.Binding("Precio") });
        columnas.Columns.Add(new GridViewColumn { Header = "Stock", Width = 90,
            DisplayMemberBinding = new System.Windows.Data.Binding("Stock") });
        columnas.Columns.Add(new GridViewColumn { Header = "Código", Width = 150,
            DisplayMemberBinding = new System.Windows.Data.Binding("Codigo") });
        lista.View = columnas;
        raiz.Children.Add(lista);
        v.Content = raiz;

        var temporizador = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        var version = 0;
        async Task CargarAsync()
        {
            // Each call takes a new number before awaiting. If calls 1 and 2 overlap and call 1
            // finishes last, it compares 1 against version 2 and returns without touching the
            // list.
            var mia = ++version;
            await using var db = Sesion.NuevoContexto();
            var productos = await new ServicioProductos(db)
                .BuscarPorNombreAsync(busqueda.Text, 100, default);
            if (mia != version) return;                      // llegó una búsqueda más reciente
            lista.ItemsSource = productos.Select(p => new Fila(
                p, p.Nombre, Numeros.Monto(p.PrecioVenta),
                p.UnidadMedida == "KGM" ? Numeros.Cantidad(p.Stock) + " kg" : Numeros.Cantidad(p.Stock),
                p.Codigo)).ToList();
            // Selecting the first row lets Enter add the top match without pressing an arrow key
            // first.
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
        }
        // Stopping the timer on its first tick makes it fire once per pause in typing.
        temporizador.Tick += async (_, _) => { temporizador.Stop(); await CargarAsync(); };
        busqueda.TextChanged += (_, _) => { temporizador.Stop(); temporizador.Start(); };

        ProductoVenta? elegido = null;
        v.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    v.DialogResult = false;                  // volver al TPV con todo en su sitio
                    break;
                case Key.Down:
                    e.Handled = true;
                    Mover(1);
                    break;
                case Key.Up:
                    e.Handled = true;
                    Mover(-1);
                    break;
                case Key.PageDown:
                    e.Handled = true;
                    Mover(10);
                    break;
                case Key.PageUp:
                    e.Handled = true;
                    Mover(-10);
                    break;
                case Key.Enter:
                    {
                        // Enter sobre el producto resaltado: se agrega.
                        if (lista.SelectedItem is Fila f)
                        {
                            // Enter with no row selected is left unhandled.
                            e.Handled = true;
                            elegido = f.Producto;
                            v.DialogResult = true;
                        }
                        break;
                    }
            }

            void Mover(int delta)
            {
                if (lista.Items.Count == 0) return;
                // Clamp keeps the index inside the list. With 5 rows, PageDown from row 2 gives
                // min(12, 4) = 4. With no selection (-1), Down gives 0.
                lista.SelectedIndex = Math.Clamp(lista.SelectedIndex + delta, 0, lista.Items.Count - 1);
                lista.ScrollIntoView(lista.SelectedItem);
            }
        };
        lista.MouseDoubleClick += (_, _) =>
        {
            if (lista.SelectedItem is Fila f) { elegido = f.Producto; v.DialogResult = true; }
        };
        v.Loaded += async (_, _) =>
        {
            // Putting the caret at the end means new typing extends the initial term. The first
            // search runs at once, without waiting for the timer.
            busqueda.Focus();
            busqueda.CaretIndex = busqueda.Text.Length;
            await CargarAsync();
        };
        return v.ShowDialog() == true ? elegido : null;
    }

    private sealed record Fila(ProductoVenta Producto, string Nombre, string Precio,
        string Stock, string Codigo);
}
