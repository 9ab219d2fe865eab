/*
 * Shows a modal window listing price lists, each with its number of products that have a special
 * price, its general discount and its status. From there the user can create or edit a list, or
 * assign a list to a registered customer or remove it. Creating and editing go through a form
 * whose grid of per-product prices is validated and then saved together with the list. Each
 * database operation opens its own context from Sesion and disposes it when the operation ends.
 * The grid reloads when the window loads and after each successful create or edit.
 */
using System.Windows;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Mantenimiento de listas de precios y de los precios especiales de cada producto.</summary>
internal static class ListasPrecioWindow
{
    /// <summary>
    /// Builds the whole window, then blocks on ShowDialog until it closes; the final await only
    /// returns an already completed task.
    /// </summary>
    public static async Task MostrarAsync(Window owner)
    {
        var v = Piezas.Ventana(owner, "Listas de precios", 900, 560);
        var panel = new System.Windows.Controls.DockPanel { Margin = new Thickness(16) };
        var ayuda = new System.Windows.Controls.TextBlock
        {
            Text = "Asigne una lista a un cliente: al venderle (F4 Cliente antes de agregar productos) se usa el precio de la lista. Productos sin precio propio usan el descuento general.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 0, 0, 8),
        };
        System.Windows.Controls.DockPanel.SetDock(ayuda, System.Windows.Controls.Dock.Top);
        panel.Children.Add(ayuda);
        var grid = Piezas.Tabla(34);
        Piezas.Columna(grid, "Lista", "Nombre");
        Piezas.Columna(grid, "Productos con precio", "Productos", 170, derecha: true);
        Piezas.Columna(grid, "Descuento general %", "Descuento", 160, "0.##", derecha: true);
        Piezas.Columna(grid, "Estado", "Estado", 100);
        // New and Edit reload the grid only when the editor reports a save. Assign needs a
        // selected list and a customer with a positive Id, so an unsaved or anonymous customer
        // gets a message instead. Remove needs only the customer.
        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva lista", async (_, _) => { if (await EditarAsync(v, null)) await Cargar(); }, null, true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) => { var s = Seleccion(); if (s != null && await EditarAsync(v, s)) await Cargar(); }),
            Piezas.Accion("\uE716", "Asignar a un cliente", async (_, _) =>
            {
                var s = Seleccion(); if (s == null) return;
                var cliente = ClienteDialog.Mostrar(v)?.Cliente;
                if (cliente is null || cliente.Id <= 0) { MessageBox.Show(v, "Elija un cliente registrado.", v.Title); return; }
                await using var db = Sesion.NuevoContexto();
                await new ServicioCatalogoAvanzado(db).AsignarListaAsync(cliente.Id, s.Id);
                MessageBox.Show(v, $"{cliente.Nombre} compra con la lista \"{s.Nombre}\".", v.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }),
            Piezas.Accion("\uE74D", "Quitar lista a un cliente", async (_, _) =>
            {
                var cliente = ClienteDialog.Mostrar(v)?.Cliente;
                if (cliente is null || cliente.Id <= 0) return;
                await using var db = Sesion.NuevoContexto();
                // Passing null as the list id detaches the customer from any list.
                await new ServicioCatalogoAvanzado(db).AsignarListaAsync(cliente.Id, null);
                MessageBox.Show(v, $"{cliente.Nombre} vuelve a comprar con precios normales.", v.Title);
            }));
        System.Windows.Controls.DockPanel.SetDock(acciones, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(acciones);
        panel.Children.Add(grid);
        v.Content = panel;
        // Escape is marked handled before closing so it does not propagate further.
        v.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; v.Close(); } };
        // Loading on Loaded fills the grid once the window exists, since ShowDialog does not
        // return until the window closes.
        v.Loaded += async (_, _) => await Cargar();
        v.ShowDialog();
        await Task.CompletedTask;

        // Rows are anonymous objects: Productos is the count of the list's items, and Lista keeps
        // the entity itself so the row can be mapped back to it.
        async Task Cargar()
        {
            await using var db = Sesion.NuevoContexto();
            grid.ItemsSource = (await new ServicioCatalogoAvanzado(db).ListasAsync())
                .Select(l => new { l.Id, l.Nombre, Productos = l.Items.Count, Descuento = l.DescuentoGeneral, Estado = l.Activa ? "Activa" : "Inactiva", Lista = l }).ToList();
        }
        // Rows are anonymous types, so reflection reads their Lista property; the result is null
        // when nothing is selected or the property is absent.
        ListaPrecio? Seleccion() => (grid.SelectedItem?.GetType().GetProperty("Lista")?.GetValue(grid.SelectedItem)) as ListaPrecio;
    }

    /// <summary>Crea o edita una lista. La lista se guarda junto a sus precios especiales.</summary>
    private static Task<bool> EditarAsync(Window owner, ListaPrecio? existente) => Task.FromResult(Editar(owner, existente));

    /// <summary>
    /// Runs synchronously; EditarAsync just wraps the returned flag in a completed task.
    /// </summary>
    private static bool Editar(Window owner, ListaPrecio? existente)
    {
        var f = new Ficha(owner, existente is null ? "Nueva lista de precios" : existente.Nombre, 720);
        var nombre = f.Texto("Nombre *", existente?.Nombre);
        var descuento = f.Texto("Descuento general % (para productos sin precio propio)", existente?.DescuentoGeneral.ToString("0.##") ?? "0", ancho: 140);
        var activa = new System.Windows.Controls.CheckBox { Content = "Activa", IsChecked = existente?.Activa ?? true, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(activa);

        // Precios especiales por producto.
        f.Panel.Children.Add(Ui.Etiqueta("Precios especiales por producto"));
        // Rows are seeded from the existing items. The name is empty when Producto is not loaded,
        // and prices become text via Numeros.Monto so the user edits them as strings.
        var filas = new System.Collections.ObjectModel.ObservableCollection<FilaPrecio>(
            (existente?.Items ?? []).Select(i => new FilaPrecio { ProductoId = i.ProductoId, Nombre = i.Producto?.Nombre ?? "", PrecioNormal = Numeros.Monto(i.Producto?.PrecioVenta ?? 0), Precio = Numeros.Monto(i.Precio) }));
        var grid = new System.Windows.Controls.DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = filas, Height = 240, RowHeight = 30, FontSize = 14, HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column };
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Producto", Binding = new System.Windows.Data.Binding("Nombre"), IsReadOnly = true, Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Precio normal", Binding = new System.Windows.Data.Binding("PrecioNormal"), IsReadOnly = true, Width = 120 });
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Precio en la lista", Binding = new System.Windows.Data.Binding("Precio"), Width = 140 });
        f.Panel.Children.Add(grid);
        var botones = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var agregar = new System.Windows.Controls.Button { Content = "+ Agregar producto", Margin = new Thickness(0, 0, 8, 0) };
        var quitar = new System.Windows.Controls.Button { Content = "Quitar producto" };
        agregar.Click += (_, _) =>
        {
            var p = BuscarProductoDialog.Mostrar(f.Ventana);
            // A product already in the list is ignored without notice; a new row starts with its
            // normal sale price as the list price.
            if (p is null || filas.Any(x => x.ProductoId == p.Id)) return;
            filas.Add(new FilaPrecio { ProductoId = p.Id, Nombre = p.Nombre, PrecioNormal = Numeros.Monto(p.PrecioVenta), Precio = Numeros.Monto(p.PrecioVenta) });
        };
        // Removal only changes the in-memory rows; nothing reaches the database until the form
        // saves.
        quitar.Click += (_, _) => { if (grid.SelectedItem is FilaPrecio sel) filas.Remove(sel); };
        botones.Children.Add(agregar);
        botones.Children.Add(quitar);
        f.Panel.Children.Add(botones);

        // This is the save callback. Committing the row edit first ensures a price still being
        // typed is included. Parse failures throw InvalidOperationException with a message naming
        // the bad field. Values are rounded to two decimals with Math.Round's default to-even
        // rule, so 12.345 becomes 12.34. A null existente?.Id makes GuardarListaAsync create a new
        // list instead of updating one.
        return f.Mostrar(async () =>
        {
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            if (!Numeros.TryLeer(descuento.Text, out var desc)) throw new InvalidOperationException("Descuento no válido.");
            var precios = new List<(long ProductoId, decimal Precio)>();
            foreach (var fila in filas)
            {
                if (!Numeros.TryLeer(fila.Precio, out var p)) throw new InvalidOperationException($"\"{fila.Nombre}\": precio no válido.");
                precios.Add((fila.ProductoId, Math.Round(p, 2)));
            }
            await using var db = Sesion.NuevoContexto();
            await new ServicioCatalogoAvanzado(db).GuardarListaAsync(existente?.Id, nombre.Text, Math.Round(desc, 2), activa.IsChecked == true, precios);
            return true;
        }, nombre);
    }

    /// <summary>
    /// Holds one editable row of the price grid. Prices are kept as strings so invalid input stays
    /// in the cell until save. Only Precio has a setter because it is the only editable column.
    /// </summary>
    private sealed class FilaPrecio
    {
        public long ProductoId { get; init; }
        public string Nombre { get; init; } = "";
        public string PrecioNormal { get; init; } = "";
        public string Precio { get; set; } = "";
    }
}
