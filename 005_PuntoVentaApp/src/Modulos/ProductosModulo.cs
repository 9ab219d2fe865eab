/*
 * Shows the product catalogue in a searchable grid and handles creating, editing and deactivating
 * products, editing departments (categories), CSV import and writing a sample CSV template. Each
 * load, save or delete opens its own short-lived context from Sesion, passes it to
 * ServicioProductos and disposes it at the end. After every change CargarAsync rebuilds the rows,
 * keeping the edited product selected when its Id is passed in. The search box does not query on
 * every keystroke: a timer waits for a 200 ms pause in typing. Creating, deleting, importing, the
 * template and the department buttons first check the "productos_editar" permission.
 */
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using Microsoft.Win32;

namespace PuntoVenta.App.Modulos;

/// <summary>Productos: lista filtrable, alta/edición/eliminación, departamentos e importación CSV.</summary>
public sealed class ProductosModulo : UserControl, IModulo
{
    private const string ColorModulo = "#155C7A";
    private readonly TextBox _busqueda = new() { FontSize = 17, Width = 380 };
    private readonly CheckBox _inactivos = new() { Content = "Mostrar eliminados", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), Focusable = false };
    private readonly TextBlock _contador = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), Foreground = Ui.Recurso("TintaSuave") };
    private readonly DataGrid _grid = Piezas.Tabla();
    /// <summary>
    /// Debounce timer for the search box. Each keystroke restarts it, so typing "arroz" quickly
    /// triggers a single load 200 ms after the last letter.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _temporizador = new() { Interval = TimeSpan.FromMilliseconds(200) };

    public string Titulo => "Productos";
    /// <summary>
    /// Owner window for the dialogs. The null-forgiving operator assumes the control is already
    /// hosted in a window when any action runs.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;

    public ProductosModulo()
    {
        Piezas.Columna(_grid, "Código", nameof(Fila.Codigo), 140);
        Piezas.Columna(_grid, "Descripción", nameof(Fila.Nombre), 0);
        Piezas.Columna(_grid, "Departamento", nameof(Fila.Departamento), 140);
        Piezas.Columna(_grid, "Se vende", nameof(Fila.Vende), 90);
        Piezas.Columna(_grid, "Costo", nameof(Fila.Costo), 90, formato: "#,##0.00", derecha: true);
        Piezas.Columna(_grid, "Precio venta", nameof(Fila.Precio), 100, formato: "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Mayoreo", nameof(Fila.Mayoreo), 110, derecha: true);
        Piezas.Columna(_grid, "Existencia", nameof(Fila.Existencia), 100, derecha: true);
        Piezas.Columna(_grid, "Estado", nameof(Fila.Estado), 90);

        var raiz = new DockPanel();
        // The out value from the band is discarded.
        var banda = Piezas.Banda("PRODUCTOS", ColorModulo, out _, derecha: null);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nuevo", async (_, _) => await NuevoAsync(), tecla: "INS", primario: true),
            Piezas.Accion("\uE70F", "Modificar", async (_, _) => await ModificarAsync(), tecla: "ENTER"),
            Piezas.Accion("\uE74D", "Eliminar", async (_, _) => await EliminarAsync(), tecla: "DEL"),
            Piezas.Accion("\uE8FD", "Departamentos", async (_, _) => await DepartamentosAsync()),
            Piezas.Accion("\uE9D9", "Ventas por periodo", async (_, _) => await VentasPorPeriodoWindow.MostrarAsync(Dueño)),
            Piezas.Accion("\uE8B5", "Importar…", async (_, _) => await ImportarAsync()),
            Piezas.Accion("\uE8A5", "Plantilla", (_, _) => DescargarPlantilla()));
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);

        var filtro = new WrapPanel { Margin = new Thickness(10, 0, 10, 8) };
        filtro.Children.Add(new TextBlock { Text = "Buscar por descripción o código: ", VerticalAlignment = VerticalAlignment.Center });
        filtro.Children.Add(_busqueda);
        filtro.Children.Add(_inactivos);
        filtro.Children.Add(_contador);
        DockPanel.SetDock(filtro, Dock.Top);
        raiz.Children.Add(filtro);

        _grid.Margin = new Thickness(10, 0, 10, 10);
        raiz.Children.Add(_grid);
        Content = raiz;

        // Stop then Start resets the countdown, so only the last change in a burst of typing
        // reaches the Tick handler.
        _busqueda.TextChanged += (_, _) => { _temporizador.Stop(); _temporizador.Start(); };
        // The timer is stopped before the await so it does not fire again while the load is still
        // running.
        _temporizador.Tick += async (_, _) => { _temporizador.Stop(); await CargarAsync(); };
        // Toggling "show deleted" reloads immediately, without the debounce.
        _inactivos.Click += async (_, _) => await CargarAsync();
        _grid.MouseDoubleClick += async (_, _) => await ModificarAsync();
    }

    public async Task AlMostrarAsync()
    {
        await CargarAsync();
        _busqueda.Focus();
    }

    /// <summary>
    /// Returns true when the key was handled here and false to leave it unhandled by this method.
    /// </summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        switch (tecla)
        {
            case Key.Enter: await ModificarAsync(); return true;
            case Key.Down: Piezas.Mover(_grid, 1); return true;
            case Key.Up: Piezas.Mover(_grid, -1); return true;
            case Key.PageDown: Piezas.Mover(_grid, 15); return true;
            case Key.PageUp: Piezas.Mover(_grid, -15); return true;
            case Key.Insert: await NuevoAsync(); return true;
            // Delete removes a product only while the search box is empty. With text present the
            // case does not match, so the key is not consumed here.
            case Key.Delete when _busqueda.Text.Length == 0: await EliminarAsync(); return true;
            case Key.N when mod.HasFlag(ModifierKeys.Control): await NuevoAsync(); return true;
            // Escape clears a non-empty search. Clearing raises TextChanged, which reloads the
            // full list through the debounce timer.
            case Key.Escape when _busqueda.Text.Length > 0: _busqueda.Clear(); return true;
        }
        return false;
    }

    /// <summary>Lo que se ve por fila, ya resuelto para la grilla.</summary>
    private sealed record Fila(Producto Producto, string Codigo, string Nombre, string Departamento,
                               string Vende, decimal Costo, decimal Precio, string Mayoreo, string Existencia, string Estado);

    /// <summary>
    /// Passing seleccionar reselects that product after the reload. Leaving it null selects the
    /// first row.
    /// </summary>
    private async Task CargarAsync(long? seleccionar = null)
    {
        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioProductos(db);
        // The search text and the include-deleted flag go to ListarAsync. Each product is
        // flattened into display strings, so the grid binds to plain Fila properties.
        var lista = (await servicio.ListarAsync(_busqueda.Text, _inactivos.IsChecked == true))
            .Select(p => new Fila(p,
                p.CodigoBarras ?? p.CodigoInterno ?? "",
                p.Nombre,
                p.Categoria?.Nombre ?? "",
                p.EsPesable ? "Granel" : "Unidad",
                Math.Round(p.CostoPromedio, 2),
                p.PrecioVenta,
                p.PrecioMayoreo is > 0
                    ? Numeros.Monto(p.PrecioMayoreo.Value) +
                      (p.CantidadMayoreo is > 0 ? " ≥" + Numeros.Cantidad(p.CantidadMayoreo.Value) : "")
                    : "",
                p.ControlaStock ? Numeros.Cantidad(p.Stock) + (p.Stock <= p.StockMinimo ? " ⚠" : "") : "—",
                p.Activo ? "Activo" : "Eliminado"))
            .ToList();
        _grid.ItemsSource = lista;
        // A count of exactly 500 shows the refine-search hint instead of the plain count.
        _contador.Text = lista.Count == 500 ? "Mostrando 500: refine la búsqueda" : $"{lista.Count} producto(s)";
        // An empty list leaves nothing to select or scroll to.
        if (lista.Count == 0) return;
        // FindIndex returns -1 when the product is no longer in the filtered list, for example a
        // new product that does not match the current search. Math.Max turns that into row 0.
        _grid.SelectedIndex = Math.Max(0, seleccionar is null ? 0 : lista.FindIndex(f => f.Producto.Id == seleccionar));
        _grid.ScrollIntoView(_grid.SelectedItem);
    }

    private async Task NuevoAsync()
    {
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede crear productos.", Titulo);
            return;
        }
        // The editor returns the saved product, or null when cancelled. Only a save triggers a
        // reload with that product selected.
        var p = ProductoEditorDialog.Mostrar(Dueño, new Producto());
        if (p is not null) await CargarAsync(p.Id);
        _busqueda.Focus();
    }

    private async Task ModificarAsync()
    {
        if (_grid.SelectedItem is not Fila f) return;
        var p = ProductoEditorDialog.Mostrar(Dueño, f.Producto);
        if (p is not null) await CargarAsync(p.Id);
        _busqueda.Focus();
    }

    private async Task EliminarAsync()
    {
        // No selected row means nothing to delete, so no permission or confirmation prompt
        // appears.
        if (_grid.SelectedItem is not Fila f) return;
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede eliminar productos.", Titulo);
            return;
        }
        // The default button is No, so pressing Enter on the prompt does not delete.
        if (MessageBox.Show(Dueño, "¿Eliminar \"" + f.Nombre + "\"?\nDeja de aparecer en la venta; su historial se conserva.",
            Titulo, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            await using (var db = Sesion.NuevoContexto())
                await new ServicioProductos(db).DesactivarAsync(f.Producto.Id, Sesion.Usuario!.Id);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The list reloads whether the deactivation succeeded or failed. No Id is passed, so the
        // selection returns to the first row.
        await CargarAsync();
    }

    // ---------- importar / plantilla / departamentos ----------

    /// <summary>El formato que esperan tanto el importador como la plantilla. El orden de las
    /// columnas es el que lee <c>ServicioProductos.ImportarCsvAsync</c>; no lo cambie solo en uno.</summary>
    private const string EncabezadoPlantilla = "codigo_barras;nombre;precio_venta;costo;stock;stock_minimo;departamento";

    internal void DescargarPlantilla()
    {
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede importar productos.", Titulo);
            return;
        }
        var sf = new SaveFileDialog { Title = "Guardar plantilla de productos", Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = "plantilla_productos.csv" };
        // A cancelled save dialog writes nothing.
        if (sf.ShowDialog(Dueño) != true) return;

        var sb = new StringBuilder();
        // The header comes from the shared constant, so the template's column order matches what
        // the importer reads.
        sb.AppendLine(EncabezadoPlantilla);
        sb.AppendLine("7751234567890;ARROZ COSTEÑO 1KG;4.50;3.80;20;5;ABARROTES");
        sb.AppendLine("7751234567891;ACEITE PRIMOR 1L;9.90;8.20;15;3;ABARROTES");
        sb.AppendLine("7751234567892;FIDEOS DON VITTORIO 500G;3.20;2.40;30;5;ABARROTES");
        try
        {
            // UTF-8 con BOM: que Excel reconozca los acentos al abrirlo.
            File.WriteAllText(sf.FileName, sb.ToString(), new UTF8Encoding(true));
            MessageBox.Show(Dueño,
                "Plantilla guardada. Ábrala en Excel, complete una fila por producto y guárdela como CSV.\n\n" +
                "Columnas: " + EncabezadoPlantilla.Replace(";", " · ") + "\n\n" +
                "Luego use \"Importar…\" para cargarla. El precio y el costo van con punto decimal (4.50).",
                "Plantilla de productos", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (IOException ex) { MessageBox.Show(Dueño, "No se pudo guardar la plantilla: " + ex.Message, Titulo); }
    }

    internal async Task ImportarAsync()
    {
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede importar productos.", Titulo);
            return;
        }
        // This is a three-way prompt. Cancel aborts, Yes writes the template instead of importing,
        // and No goes on to choose a file.
        var formato = MessageBox.Show(Dueño,
            "Formato del archivo CSV (una fila por producto, separado por punto y coma o coma):\n\n" +
            EncabezadoPlantilla + "\n" +
            "7751234567890;ARROZ COSTEÑO 1KG;4.50;3.80;20;5;ABARROTES\n\n" +
            "Si el código ya existe se actualizan nombre, precio y costo (no el stock).\n\n" +
            "¿Descargar primero la plantilla? (Sí = descargar plantilla · No = ya tengo el archivo)",
            "Importar productos", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
        if (formato == MessageBoxResult.Cancel) return;
        if (formato == MessageBoxResult.Yes) { DescargarPlantilla(); return; }

        var dlg = new OpenFileDialog { Filter = "Archivo CSV (*.csv;*.txt)|*.csv;*.txt", Title = "Importar productos" };
        if (dlg.ShowDialog(Dueño) != true) return;

        // A wait cursor covers the import. The finally block restores it even if reading the file
        // throws.
        Cursor = Cursors.Wait;
        try
        {
            await using (var db = Sesion.NuevoContexto())
            {
                // ImportarCsvAsync returns a message string, which is shown to the user as is.
                var resultado = await new ServicioProductos(db).ImportarCsvAsync(dlg.FileName, Sesion.Usuario!.Id);
                MessageBox.Show(Dueño, resultado, "Importar productos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (IOException ex) { MessageBox.Show(Dueño, "No se pudo leer el archivo: " + ex.Message, Titulo); }
        finally { Cursor = null; }
        // The list reloads after the import attempt whether it succeeded or not.
        await CargarAsync();
    }

    /// <summary>
    /// Opens a modal department manager. Its local functions capture the list box and the window v,
    /// so they can refresh the list and parent their own messages.
    /// </summary>
    internal async Task DepartamentosAsync()
    {
        var v = Piezas.Ventana(Dueño, "Departamentos", 460, 560);
        var lista = new ListBox { FontSize = 16 };
        // Re-queries the categories into the list box. It runs on load and after every change.
        async Task CargarDeptos()
        {
            await using var db = Sesion.NuevoContexto();
            lista.ItemsSource = await new ServicioProductos(db).CategoriasAsync();
            lista.DisplayMemberPath = "Nombre";
        }

        var raiz = new DockPanel { Margin = new Thickness(16) };
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nuevo", async (_, _) => await Nuevo(), primario: true),
            Piezas.Accion("\uE70F", "Renombrar", async (_, _) => { if (lista.SelectedItem is Categoria c) await Nuevo(c); }),
            Piezas.Accion("\uE74D", "Eliminar", async (_, _) => await Eliminar()));
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);
        raiz.Children.Add(lista);
        v.Content = raiz;
        // Without permission the whole action bar is disabled, so the window becomes read-only.
        if (!Sesion.Puede("productos_editar")) barra.IsEnabled = false;
        // Enter closes the window, since there is nothing to confirm.
        v.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) v.Close(); };

        // Handles both new and rename. A null actual sends Id 0 to GuardarCategoriaAsync, and a
        // category sends its own Id and current name.
        async Task Nuevo(Categoria? actual = null)
        {
            var nombre = TextoDialog.Pedir(v, actual is null ? "Nuevo departamento" : "Renombrar departamento",
                "Nombre:", actual?.Nombre ?? "");
            // A null from the text dialog means it was cancelled.
            if (nombre is null) return;
            await using (var db = Sesion.NuevoContexto())
            {
                // A null result means success. Any other string is an error message to show.
                var error = await new ServicioProductos(db).GuardarCategoriaAsync(actual?.Id ?? 0, nombre);
                if (error is not null) MessageBox.Show(v, error, v.Title);
            }
            await CargarDeptos();
        }

        async Task Eliminar()
        {
            if (lista.SelectedItem is not Categoria c) return;
            await using var db = Sesion.NuevoContexto();
            // A rejected delete comes back as an error string, not an exception.
            var error = await new ServicioProductos(db).EliminarCategoriaAsync(c.Id);
            if (error is not null) MessageBox.Show(v, error, v.Title);
            await CargarDeptos();
        }

        // Departments are loaded once the window is shown, not before.
        v.Loaded += async (_, _) => await CargarDeptos();
        // ShowDialog blocks until the window closes.
        v.ShowDialog();
        // Products are reloaded after the window closes, so the Departamento column reflects any
        // renames.
        await CargarAsync();
    }
}
