/*
 * Drives an inventory screen with four views: stock per warehouse, transfers, inflows/outflows and
 * the warehouse catalog. Construir registers each view's loader. Each loader opens its own
 * context, queries ServicioAlmacenes, fills a grid, and sets Contenido with footer actions. The
 * dialog methods first check a permission, then build a Ficha form, save through the service on
 * confirm, and finally call Vista to reload the current view. In every pick list the main store is
 * a placeholder Almacen with Id 0, which is turned into a null warehouse id before any service
 * call.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Almacenes y sucursales: muestra el stock de cada producto por almacén (el principal es la tienda).
/// Desde aquí se crean los almacenes/sucursales, se <b>trasladan</b> mercaderías entre ellos y se registran
/// <b>ingresos y salidas</b> de un almacén (recepción, merma, consumo), que sí mueven inventario pero no son venta.
/// </summary>
public sealed class AlmacenesModulo : ModuloPeriodo
{
    /// <summary>
    /// The selected entry's text is passed as the movement's motivo, and the first entry is the
    /// form's default; MotivosSalida is used the same way for outflows.
    /// </summary>
    private static readonly string[] MotivosIngreso =
        ["Recepción de mercadería", "Sobrante de conteo físico", "Devolución de cliente", "Producción propia", "Ajuste de inventario", "Otro"];

    private static readonly string[] MotivosSalida =
        ["Merma / vencimiento", "Rotura o pérdida", "Consumo interno", "Muestra / promoción", "Faltante de conteo físico", "Ajuste de inventario", "Otro"];

    /// <summary>
    /// Created once and added to FiltroExtra on every stock render, so the typed search text
    /// survives reloads of that view.
    /// </summary>
    private readonly TextBox _buscar;

    public override string Titulo => "Almacenes";

    public AlmacenesModulo() : base()
    {
        _buscar = new TextBox { Width = 240, FontSize = 14 };
        // Each tuple is glyph, label and loader; EsVista compares against these same method
        // groups, so keyboard handling depends on these exact references.
        Construir("ALMACENES, SUCURSALES Y MOVIMIENTOS",
            ("\uE7B8", "Stock por almacén", StockAsync),
            ("\uE8AB", "Traslados", TrasladosAsync),
            ("\uE896", "Ingresos y salidas", MovimientosAsync),
            ("\uE8F1", "Almacenes y sucursales", AlmacenesAsync));
        _buscar.TextChanged += async (_, _) =>
        {
            // Reloads only when the module is on screen and the stock view is current, so typing
            // never triggers a reload of another view.
            if (IsLoaded && EsVista(StockAsync)) await Vista();
        };
    }

    // ============ Stock por almacén ============

    private static DataGrid GridDe(TablaReporte t)
    {
        // Rows are indexed by position through the "[i]" binding path. Column index 1 gets width 0
        // and the others get 130. Quantities use "#,##0.###", so 1234.5 shows as "1,234.5".
        // Quantity and money columns are right-aligned, and only a column titled "Total" is bold.
        var grid = Piezas.Tabla(altoFila: 30, fuente: 13.5);
        for (var i = 0; i < t.Columnas.Count; i++)
        {
            var c = t.Columnas[i];
            Piezas.Columna(grid, c.Titulo, $"[{i}]", ancho: i == 1 ? 0 : 130,
                formato: c.Tipo == TipoDato.Cantidad ? "#,##0.###" : c.Tipo == TipoDato.Fecha ? "dd/MM/yyyy HH:mm" : null,
                derecha: c.Tipo is TipoDato.Cantidad or TipoDato.Moneda, negrita: c.Titulo == "Total");
        }
        grid.ItemsSource = t.Filas;
        return grid;
    }

    private async Task StockAsync()
    {
        Subtitulo.Text = "Stock por almacén";
        FiltroExtra.Children.Add(new TextBlock { Text = "Buscar producto ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_buscar);

        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioAlmacenes(db);
        var almacenes = await servicio.AlmacenesAsync();
        // The service applies the search text as the product filter; the warehouse list is read
        // first so the column headers can be built from it.
        var filas = await servicio.StockAsync(_buscar.Text);

        var columnas = new List<ColumnaReporte>
        {
            new("Código", TipoDato.Texto, 1),
            new("Producto", TipoDato.Texto, 2.5),
            new("Principal (tienda)", TipoDato.Cantidad, 1),
        };
        // One quantity column per extra warehouse, in the order AlmacenesAsync returned them;
        // values are appended in that same order below so the positions line up.
        columnas.AddRange(almacenes.Select(a => new ColumnaReporte(a.Nombre, TipoDato.Cantidad, 1)));
        columnas.Add(new("Total", TipoDato.Cantidad, 1));
        var tabla = new TablaReporte("Stock por almacén", DateTime.Now.ToString("dd/MM/yyyy HH:mm"), columnas);
        foreach (var f in filas)
        {
            var fila = new List<object> { f.Codigo, f.Producto, f.Principal };
            // A product with no entry for a warehouse gets the value type's default. With two
            // extra warehouses, each row is code, product, principal, w1, w2, total: six cells
            // matching the 3 + 2 + 1 headers.
            fila.AddRange(almacenes.Select(a => (object)f.PorAlmacen.GetValueOrDefault(a.Id)));
            fila.Add(f.Total);
            tabla.Agregar(fila.ToArray());
        }

        // The hint changes when only the main store exists, which is also the case in which
        // NuevoTrasladoAsync refuses to open.
        var aviso = new TextBlock
        {
            Text = almacenes.Count == 0
                ? "Solo existe el almacén principal. Cree depósitos u otras tiendas en \"Almacenes\" (Alt+3) para trasladar mercadería."
                : "Las ventas y compras se hacen en el almacén principal. Si el principal queda en negativo, traslade desde otro almacén.",
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        var panel = new DockPanel();
        DockPanel.SetDock(aviso, Dock.Top);
        panel.Children.Add(aviso);
        panel.Children.Add(GridDe(tabla));

        Contenido.Content = ConPie(panel,
            Piezas.Accion("\uE8AB", "Nuevo traslado", async (_, _) => await NuevoTrasladoAsync(), "INS", primario: true),
            Piezas.Accion("\uE896", "Ingreso", async (_, _) => await NuevoMovimientoAsync("ingreso")),
            Piezas.Accion("\uE898", "Salida", async (_, _) => await NuevoMovimientoAsync("salida")));
        // Tabla_ holds the table currently shown; the catalog view clears it to null instead.
        Tabla_ = tabla;
    }

    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // Insert with no modifiers, and only while the search box lacks focus, opens the view's
        // main action. The movements view opens an inflow, the catalog view defers to the base
        // class, and the stock and transfer views open a new transfer. Returning true marks the
        // key as handled.
        if (mod == ModifierKeys.None && tecla == Key.Insert && !_buscar.IsKeyboardFocused)
        {
            if (EsVista(MovimientosAsync)) await NuevoMovimientoAsync("ingreso");
            else if (EsVista(AlmacenesAsync)) return await base.TeclaAsync(tecla, mod);
            else await NuevoTrasladoAsync();
            return true;
        }
        return await base.TeclaAsync(tecla, mod);
    }

    // ============ Ingresos y salidas ============

    private async Task MovimientosAsync()
    {
        Subtitulo.Text = "Ingresos y salidas por almacén";
        await using var db = Sesion.NuevoContexto();
        var movs = await new ServicioAlmacenes(db).MovimientosAsync(Desde, Hasta);
        var tabla = new TablaReporte("Ingresos y salidas por almacén", Periodo, [new ColumnaReporte("Número", TipoDato.Texto, 1), new ColumnaReporte("Fecha", TipoDato.Fecha, 1), new ColumnaReporte("Almacén", TipoDato.Texto, 1), new ColumnaReporte("Producto", TipoDato.Texto, 2.5), new ColumnaReporte("Movimiento", TipoDato.Texto, 1), new ColumnaReporte("Cantidad", TipoDato.Cantidad, 1), new ColumnaReporte("Motivo", TipoDato.Texto, 2)]);
        // Outflow quantities are shown negated: an outflow of 5 appears as -5 and an inflow of 5
        // as 5. A movement with no Almacen belongs to the main store.
        foreach (var m in movs)
            tabla.Agregar(m.NumeroTexto, m.Fecha, m.Almacen?.Nombre ?? "Principal (tienda)", m.Descripcion,
                TipoMovimientoAlmacen.Nombre(m.Tipo), (m.Tipo == "salida" ? -1m : 1m) * m.Cantidad, m.Motivo);

        var aviso = new TextBlock
        {
            Text = "El ingreso suma mercadería a un almacén (recepción, sobrante) y la salida la resta (merma, consumo, rotura). "
                + "A diferencia del traslado, cambian el stock total y quedan en el kardex.",
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        var panel = new DockPanel();
        DockPanel.SetDock(aviso, Dock.Top);
        panel.Children.Add(aviso);
        panel.Children.Add(GridDe(tabla));
        Contenido.Content = ConPie(panel,
            Piezas.Accion("\uE896", "Registrar ingreso", async (_, _) => await NuevoMovimientoAsync("ingreso"), "INS", primario: true),
            Piezas.Accion("\uE898", "Registrar salida", async (_, _) => await NuevoMovimientoAsync("salida")));
        Tabla_ = tabla;
    }

    private async Task NuevoMovimientoAsync(string tipo)
    {
        // Both movement types require the productos_editar permission; transfers check the same
        // permission.
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede mover inventario.", Titulo);
            return;
        }
        var ingreso = tipo == "ingreso";
        List<Almacen> almacenes;
        await using (var db = Sesion.NuevoContexto())
            almacenes = await new ServicioAlmacenes(db).AlmacenesAsync();
        // Placeholder for the main store at index 0, which is the default selection; its Id 0 is
        // never sent to the service.
        var listaAlmacenes = new List<Almacen> { new() { Id = 0, Nombre = "Principal (tienda)" } };
        listaAlmacenes.AddRange(almacenes);

        var f = new Ficha(Dueño, ingreso ? "Registrar ingreso" : "Registrar salida", 520,
            (ingreso ? "Registrar ingreso" : "Registrar salida") + " (F12)");
        var almacen = f.Lista("Almacén", listaAlmacenes, nameof(Almacen.Nombre), listaAlmacenes[0]);
        Producto? producto = null;
        var productoTexto = f.Texto("Producto");
        productoTexto.IsReadOnly = true;
        var elegir = new Button { Content = "Elegir producto (F2)", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        f.Panel.Children.Add(elegir);
        TextBlock disponible = new() { Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 4, 0, 0) };
        f.Panel.Children.Add(disponible);
        var cantidad = f.Texto("Cantidad", "1", 160);
        var motivo = f.Lista("Motivo", ingreso ? MotivosIngreso : MotivosSalida, "", (ingreso ? MotivosIngreso : MotivosSalida)[0]);
        // The cost field exists only for inflows; for outflows it is null, so the cost check
        // during save is skipped.
        var costo = ingreso ? f.Texto("Costo unitario (opcional; vacío = costo promedio)", null, 180) : null;

        // Shows the current balance of the chosen product in the selected warehouse, using a fresh
        // context per query. With no product chosen the text is cleared, and the main store is
        // queried with a null id.
        async Task Disponible()
        {
            if (producto == null) { disponible.Text = ""; return; }
            var id = almacen.SelectedItem is Almacen a && a.Id > 0 ? a.Id : (long?)null;
            await using var contexto = Sesion.NuevoContexto();
            var saldo = await new ServicioAlmacenes(contexto).DisponibleAsync(id, producto.Id);
            disponible.Text = $"Existencia actual en {(id == null ? "Principal (tienda)" : ((Almacen)almacen.SelectedItem).Nombre)}: {saldo:0.###}";
        }
        // Opens the product picker and reloads the product by Id. If Find returns null, the
        // dialog's name is still shown but producto stays null, so saving raises "Elija el
        // producto (F2)."
        void Buscar()
        {
            var elegido = BuscarProductoDialog.Mostrar(f.Ventana);
            if (elegido == null) return;
            using var contexto = Sesion.NuevoContexto();
            producto = contexto.Productos.Find(elegido.Id);
            productoTexto.Text = producto?.Nombre ?? elegido.Nombre;
            // Started without awaiting, because Buscar is synchronous and is called from click and
            // key handlers.
            _ = Disponible();
        }

        elegir.Click += (_, _) => Buscar();
        almacen.SelectionChanged += async (_, _) => await Disponible();
        // F2 anywhere in the form opens the picker; setting Handled keeps the key from reaching
        // the focused control.
        f.Ventana.PreviewKeyDown += (_, e) => { if (e.Key == Key.F2) { e.Handled = true; Buscar(); } };
        // The callback validates and saves, and it reports problems by throwing
        // InvalidOperationException with a message. If Mostrar returns false the method returns
        // without reloading; otherwise Vista rebuilds the current view.
        if (!f.Mostrar(async () =>
        {
            if (producto == null) throw new InvalidOperationException("Elija el producto (F2).");
            // Only parsing is checked here; the sign and size of the quantity are passed unchanged
            // to RegistrarMovimientoAsync.
            if (!Numeros.TryLeer(cantidad.Text, out var canti)) throw new InvalidOperationException("Cantidad no válida.");
            decimal? costoUnitario = null;
            // A blank cost stays null, which the field label describes as using the average cost.
            // A cost of 0 is accepted and a negative cost is rejected.
            if (costo != null && !string.IsNullOrWhiteSpace(costo.Text))
            {
                if (!Numeros.TryLeer(costo.Text, out var costoLeido) || costoLeido < 0) throw new InvalidOperationException("Costo no válido.");
                costoUnitario = costoLeido;
            }
            // The warehouse id is read again at save time, so the last selection wins even if
            // Disponible showed an earlier one.
            var id = almacen.SelectedItem is Almacen a && a.Id > 0 ? a.Id : (long?)null;
            await using var contexto = Sesion.NuevoContexto();
            var movimiento = await new ServicioAlmacenes(contexto)
                .RegistrarMovimientoAsync(id, producto.Id, tipo, canti, costoUnitario, motivo.Text, Sesion.Usuario.Id);
            MessageBox.Show(f.Ventana, $"{TipoMovimientoAlmacen.Nombre(tipo)} {movimiento.NumeroTexto} registrado.", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }, cantidad)) return;
        await Vista();
    }

    // ============ Traslados ============

    private async Task TrasladosAsync()
    {
        Subtitulo.Text = "Traslados";
        await using var db = Sesion.NuevoContexto();
        // Loads transfers within the module's Desde–Hasta period, the same range used for the
        // movements view.
        var traslados = await new ServicioAlmacenes(db).TrasladosAsync(Desde, Hasta);
        var tabla = new TablaReporte("Traslados entre almacenes", Periodo, [new ColumnaReporte("Traslado", TipoDato.Texto, 1), new ColumnaReporte("Detalle", TipoDato.Texto, 3), new ColumnaReporte("Fecha", TipoDato.Fecha, 1), new ColumnaReporte("Origen", TipoDato.Texto, 1), new ColumnaReporte("Destino", TipoDato.Texto, 1), new ColumnaReporte("Unidades", TipoDato.Cantidad, 1)]);

        foreach (var t in traslados)
            tabla.Agregar(t.NumeroTexto, string.Join(", ", t.Detalles.Select(d => $"{d.Cantidad:0.###} {d.Descripcion}"))
                + (t.Nota == null ? "" : " · " + t.Nota), t.Fecha, t.Origen?.Nombre ?? "Principal (tienda)", t.Destino?.Nombre ?? "Principal (tienda)", t.Detalles.Sum(d => d.Cantidad));
        Contenido.Content = ConPie(GridDe(tabla),
            Piezas.Accion("\uE8AB", "Nuevo traslado", async (_, _) => await NuevoTrasladoAsync(), "INS", primario: true));
        Tabla_ = tabla;
    }

    private async Task NuevoTrasladoAsync()
    {
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede trasladar mercadería.", Titulo);
            return;
        }
        List<Almacen> almacenes;
        await using (var db = Sesion.NuevoContexto())
            almacenes = await new ServicioAlmacenes(db).AlmacenesAsync();
        // With no extra warehouse the list would contain only the main store, leaving nothing to
        // transfer between.
        if (almacenes.Count == 0)
        {
            MessageBox.Show(Dueño, "Primero cree un almacén adicional (Alt+3).", Titulo);
            return;
        }
        var lista = new List<Almacen> { new() { Id = 0, Nombre = "Principal (tienda)" } };
        lista.AddRange(almacenes);

        var f = new Ficha(Dueño, "Nuevo traslado", 640, "Trasladar (F12)");
        var origen = f.Lista("Desde", lista, nameof(Almacen.Nombre), lista[0]);
        // Origin defaults to the main store and destination to the first extra warehouse, which
        // exists thanks to the check above. Equal origin and destination are not checked here.
        var destino = f.Lista("Hacia", lista, nameof(Almacen.Nombre), lista[1]);
        var nota = f.Texto("Nota (motivo, guía, responsable)");

        f.Panel.Children.Add(Ui.Etiqueta("Productos"));
        // Each row is one product to move; the grid edits only the Cantidad text.
        var filas = new ObservableCollection<FilaTraslado>();
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = filas, Height = 220, RowHeight = 30, FontSize = 14, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridTextColumn { Header = "Producto", Binding = new Binding(nameof(FilaTraslado.Nombre)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new Binding(nameof(FilaTraslado.Cantidad)), Width = 110 });
        f.Panel.Children.Add(grid);
        var acciones = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var agregar = new Button { Content = "+ Agregar producto (F2)", Margin = new Thickness(0, 0, 8, 0) };
        var quitar = new Button { Content = "Quitar" };
        void Elegir()
        {
            var elegido = BuscarProductoDialog.Mostrar(f.Ventana);
            if (elegido == null) return;
            // Choosing a product already in the list does nothing, so each product appears at most
            // once.
            if (filas.All(x => x.ProductoId != elegido.Id))
                filas.Add(new FilaTraslado { ProductoId = elegido.Id, Nombre = elegido.Nombre });
        }
        agregar.Click += (_, _) => Elegir();
        quitar.Click += (_, _) => { if (grid.SelectedItem is FilaTraslado fila) filas.Remove(fila); };
        f.Ventana.PreviewKeyDown += (_, e) => { if (e.Key == Key.F2) { e.Handled = true; Elegir(); } };
        acciones.Children.Add(agregar); acciones.Children.Add(quitar);
        f.Panel.Children.Add(acciones);

        if (!f.Mostrar(async () =>
        {
            // Commits any cell still in edit mode, so a quantity the user is typing reaches its
            // FilaTraslado before the rows are read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var lineas = new List<LineaTraslado>();
            // The first unparsable quantity aborts the save and names the product. An empty row
            // list is passed to TrasladarAsync as an empty line list.
            foreach (var fila in filas)
            {
                if (!Numeros.TryLeer(fila.Cantidad, out var cantidad)) throw new InvalidOperationException($"\"{fila.Nombre}\": cantidad no válida.");
                lineas.Add(new(fila.ProductoId, cantidad));
            }
            var idOrigen = IdAlmacen(origen);
            var idDestino = IdAlmacen(destino);
            await using var contexto = Sesion.NuevoContexto();
            var traslado = await new ServicioAlmacenes(contexto).TrasladarAsync(idOrigen, idDestino, lineas, nota.Text, Sesion.Usuario.Id);
            MessageBox.Show(f.Ventana, $"Traslado {traslado.NumeroTexto} registrado.", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }, nota)) return;
        await Vista();
    }

    // ============ Catálogo ============

    private async Task AlmacenesAsync()
    {
        Subtitulo.Text = "Almacenes y sucursales";
        await using var db = Sesion.NuevoContexto();
        // Inactive warehouses are included so they can still be edited and reactivated.
        var almacenes = await new ServicioAlmacenes(db).AlmacenesAsync(incluirInactivos: true);
        var grid = Piezas.Tabla(altoFila: 34);
        Piezas.Columna(grid, "Nombre", nameof(Almacen.Nombre), ancho: 220);
        Piezas.Columna(grid, "Tipo", nameof(Almacen.TipoNombre), ancho: 130);
        Piezas.Columna(grid, "Dirección", nameof(Almacen.Direccion));
        Piezas.Columna(grid, "Responsable", nameof(Almacen.Responsable), ancho: 160);
        Piezas.Columna(grid, "Activo", nameof(Almacen.Activo), ancho: 70);
        grid.ItemsSource = almacenes;
        grid.MouseDoubleClick += async (_, _) => { if (grid.SelectedItem is Almacen a) await ModificarAsync(a); };
        var aviso = new TextBlock
        {
            Text = "El almacén principal es donde se vende y se compra. Cree depósitos y sucursales para guardar y mover mercadería; luego use Traslados o Ingresos y salidas. "
                 + "Nota: las ventas siempre salen del principal (este sistema atiende una caja).",
            Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap
        };
        var panel = new DockPanel();
        DockPanel.SetDock(aviso, Dock.Top);
        panel.Children.Add(aviso); panel.Children.Add(grid);
        Contenido.Content = ConPie(panel,
            Piezas.Accion("\uE710", "Nuevo almacén / sucursal", async (_, _) => await ModificarAsync(null), "INS", primario: true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) =>
            {
                if (grid.SelectedItem is Almacen a) await ModificarAsync(a);
            }));
        // The catalog is a plain entity grid with no report table, so Tabla_ is cleared.
        Tabla_ = null;
    }

    private async Task ModificarAsync(Almacen? existente)
    {
        // Editing the catalog requires config_sistema, a stricter permission than moving stock.
        if (!Sesion.Puede("config_sistema"))
        {
            MessageBox.Show(Dueño, "Solo un administrador edita almacenes.", Titulo);
            return;
        }
        // The form edits a copy, so the object bound to the catalog grid is untouched unless the
        // save succeeds and the view reloads.
        var a = existente is null
            ? new Almacen()
            : new Almacen
            {
                Id = existente.Id, Nombre = existente.Nombre, Tipo = existente.Tipo, Direccion = existente.Direccion,
                Responsable = existente.Responsable, Telefono = existente.Telefono, Activo = existente.Activo, CreadoPor = existente.CreadoPor
            };
        var f = new Ficha(Dueño, existente is null ? "Nuevo almacén o sucursal" : a.Nombre, 460, "Guardar (F12)");
        var nombre = f.Texto("Nombre *", a.Nombre);
        // Pairs are rebuilt as Tuple<string, string>: Item1 is the stored code and Item2 the shown
        // label. The current type is preselected, falling back to the first entry.
        var tipos = TipoAlmacen.Todos.Select(t => Tuple.Create(t.Item1, t.Item2)).ToList();
        var tipo = f.Lista("Tipo", tipos, "Item2", tipos.FirstOrDefault(t => t.Item1 == a.Tipo) ?? tipos[0]);
        var direccion = f.Texto("Dirección", a.Direccion);
        var responsable = f.Texto("Responsable", a.Responsable);
        var telefono = f.Texto("Teléfono", a.Telefono, 200);
        var activo = new CheckBox { Content = "Activo", IsChecked = a.Activo, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(activo);

        if (!f.Mostrar(async () =>
        {
            a.Nombre = nombre.Text;
            // This cast must match the tuple type built above, or reading the selection fails.
            a.Tipo = ((Tuple<string, string>)tipo.SelectedItem).Item1;
            a.Direccion = direccion.Text; a.Responsable = responsable.Text; a.Telefono = telefono.Text;
            a.Activo = activo.IsChecked == true;
            await using var contexto = Sesion.NuevoContexto();
            // GuardarAsync returns an error text or null; a non-null text is rethrown so the form
            // reports it the same way as the other validation messages.
            var error = await new ServicioAlmacenes(contexto).GuardarAsync(a);
            if (error != null) throw new InvalidOperationException(error);
            return true;
        }, nombre)) return;
        await Vista();
    }

    /// <summary>
    /// Cantidad is kept as text so any input can be typed in the grid; it is parsed only when the
    /// transfer is saved.
    /// </summary>
    private sealed class FilaTraslado
    {
        public long ProductoId { get; init; }

        public string Nombre { get; init; } = "";

        public string Cantidad { get; set; } = "1";
    }

    /// <summary>
    /// Turns a warehouse combo selection into the id the service expects. With no selection or Id ≤
    /// 0 it returns null, meaning the main store: the placeholder gives null and a warehouse with
    /// Id 7 gives 7.
    /// </summary>
    internal static long? IdAlmacen(System.Windows.Controls.ComboBox combo)
    {
        var a = combo.SelectedItem as Almacen;
        return a is null || a.Id <= 0 ? default(long?) : a.Id;
    }
}
