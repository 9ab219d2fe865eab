/*
 * Provides four screens of a period-based module: serial/IMEI numbers, returns to suppliers, a
 * valued kardex and customer types. Each screen method fills the filter strip, builds a fresh grid
 * with its footer actions, and sets Tabla_ to a report table holding the same rows. Each loads its
 * data through its own short-lived database context. The dialog methods open a Ficha, save inside
 * its callback, and await Vista only when the dialog reports success. The search box, state combo
 * and _grid field are shared by every screen, and the Insert key starts the registering action of
 * whichever screen is active.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Series/IMEI, devoluciones a proveedor, kardex valorizado y tipos de clientes.</summary>
public sealed class InventarioAvanzadoModulo : ModuloPeriodo
{
    /// <summary>
    /// Search box shared by the series and kardex screens. Each of them adds this same instance to
    /// the filter strip, so text typed on one screen is still applied when the other is opened. Its
    /// text goes straight to the service as the filter.
    /// </summary>
    private readonly TextBox _buscar;
    /// <summary>
    /// Items are Tuple&lt;string,string&gt;. DisplayMemberPath shows Item2 as the label, and
    /// SelectedValuePath makes SelectedValue the Item1 state key that SeriesAsync passes to the
    /// service.
    /// </summary>
    private readonly ComboBox _estado;
    /// <summary>
    /// Grid of the screen built last. The delete, credit-note and detail actions read its
    /// selection. The first two pattern-match the row type, so a selection on another screen's grid
    /// is ignored.
    /// </summary>
    private DataGrid? _grid;

    public override string Titulo => "Inventario avanzado";

    public InventarioAvanzadoModulo()
    {
        _buscar = new TextBox { Width = 220, FontSize = 14 };
        _estado = new ComboBox { Width = 170, FontSize = 14, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
        // Registers each screen as a glyph, a label and the method that builds it. EsVista
        // compares against these same method groups to tell which screen is active.
        Construir("SERIES, DEVOLUCIONES Y KARDEX VALORIZADO",
            ("\uE8B3", "Series / IMEI", SeriesAsync),
            ("\uE898", "Devoluciones a proveedor", DevolucionesAsync),
            ("\uE9D2", "Kardex valorizado", KardexValorizadoAsync),
            ("\uE716", "Tipos de clientes", TiposClienteAsync));
        foreach (var (valor, texto) in new[] { ("", "Todos los estados"), ("disponible", "Disponibles"),
            ("vendida", "Vendidas"), ("devuelta", "Devueltas") })
            _estado.Items.Add(Tuple.Create(valor, texto));
        // Preselects the second entry, so the series screen first lists available units. It is set
        // before the handlers below are attached, so no refresh fires during construction.
        _estado.SelectedIndex = 1;
        // Every keystroke re-queries, but only once the module is loaded and only while a screen
        // that reads the box is showing. Otherwise typing would rebuild an unrelated screen.
        _buscar.TextChanged += async (_, _) => { if (IsLoaded && (EsVista(SeriesAsync) || EsVista(KardexValorizadoAsync))) await Vista(); };
        _estado.SelectionChanged += async (_, _) => { if (IsLoaded && EsVista(SeriesAsync)) await Vista(); };
    }

    /// <summary>
    /// Handles a bare Insert to open the series or return dialog, depending on the active screen,
    /// and returns true so the key is consumed. Insert is left alone while the search box has
    /// focus, so it keeps its normal editing role there. Every other key goes to the base class.
    /// </summary>
    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (mod == ModifierKeys.None && tecla == Key.Insert && !_buscar.IsKeyboardFocused)
        {
            if (EsVista(SeriesAsync)) { await RegistrarSeriesAsync(); return true; }
            if (EsVista(DevolucionesAsync)) { await NuevaDevolucionAsync(); return true; }
        }
        return await base.TeclaAsync(tecla, mod);
    }

    private static TextBlock Nota(string texto) => new()
    {
        Text = texto, Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Docks the note at the top. The body, added last, fills the remaining space because a
    /// DockPanel stretches its last child by default.
    /// </summary>
    private static DockPanel ConNota(string nota, UIElement cuerpo)
    {
        var panel = new DockPanel();
        var bloque = Nota(nota);
        DockPanel.SetDock(bloque, Dock.Top);
        panel.Children.Add(bloque);
        panel.Children.Add(cuerpo);
        return panel;
    }

    /// <summary>
    /// Dates are hidden because the series list is filtered only by text and state, not by period.
    /// </summary>
    private async Task SeriesAsync()
    {
        Subtitulo.Text = "Series / IMEI";
        OcultarFechasSiCorresponde(true);
        FiltroExtra.Children.Add(new TextBlock { Text = "Buscar ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_buscar);
        FiltroExtra.Children.Add(new Border { Width = 10 });
        FiltroExtra.Children.Add(_estado);

        await using var db = Sesion.NuevoContexto();
        // The rows are materialized with ToList before the context is disposed at the end of the
        // method. Both the grid and the report loop reuse this list.
        var series = (await new ServicioInventarioAvanzado(db).SeriesAsync(_buscar.Text, _estado.SelectedValue as string))
            .Select(s => new FilaSerieVista(s)).ToList();
        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "Producto", nameof(FilaSerieVista.Producto));
        Piezas.Columna(_grid, "Serie / IMEI", nameof(FilaSerieVista.Numero), 200, negrita: true);
        Piezas.Columna(_grid, "Estado", nameof(FilaSerieVista.Estado), 150);
        Piezas.Columna(_grid, "Ingreso", nameof(FilaSerieVista.Ingreso), 100, "dd/MM/yyyy");
        Piezas.Columna(_grid, "Venta", nameof(FilaSerieVista.Venta), 120);
        Piezas.Columna(_grid, "Fecha venta", nameof(FilaSerieVista.FechaVenta), 130, "dd/MM/yyyy HH:mm");
        Piezas.Columna(_grid, "Nota", nameof(FilaSerieVista.Nota), 180);
        _grid.ItemsSource = series;
        Contenido.Content = ConPie(ConNota("Registre los números de serie o IMEI de cada unidad. Al vender ese producto el sistema pide elegir la serie " +
            "(o escanéela directo en la caja) y el número sale en el comprobante. Si anula la venta, la serie vuelve a estar disponible.", _grid),
            Piezas.Accion("\uE710", "Registrar series", async (_, _) => await RegistrarSeriesAsync(), "INS", primario: true),
            Piezas.Accion("\uE74D", "Eliminar serie", async (_, _) => await EliminarSerieAsync()));
        // The subtitle is the current timestamp, since this screen has no period. The intake date
        // is formatted as text here, while the grid binds the DateTime with its own format.
        Tabla_ = new TablaReporte("Series / IMEI", DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            new[] { new ColumnaReporte("Producto", Ancho: 2), new ColumnaReporte("Serie", Ancho: 1), new ColumnaReporte("Estado", Ancho: 1),
                new ColumnaReporte("Ingreso", Ancho: 1), new ColumnaReporte("Venta"), new ColumnaReporte("Nota") });
        foreach (var fila in series)
            Tabla_.Agregar(fila.Producto, fila.Numero, fila.Estado, fila.S.FechaIngreso.ToString("dd/MM/yyyy"), fila.Venta, fila.Nota);
    }

    /// <summary>
    /// Maps the flag onto the base class's hide or show call for the date pickers.
    /// </summary>
    private void OcultarFechasSiCorresponde(bool ocultar)
    {
        if (ocultar) OcultarFechas(); else MostrarFechas();
    }

    /// <summary>
    /// Checks the product-editing permission, then asks for a product; cancelling the product
    /// search ends the method without opening the form. The service's return value n is what the
    /// confirmation reports as the number registered.
    /// </summary>
    private async Task RegistrarSeriesAsync()
    {
        if (!Sesion.Puede("productos_editar")) { MessageBox.Show(Dueño, "Su usuario no puede registrar series.", Titulo); return; }
        var producto = BuscarProductoDialog.Mostrar(Dueño, "");
        if (producto is null) return;
        var f = new Ficha(Dueño, "Registrar series", 520, "Guardar (F12)");
        f.Panel.Children.Add(new TextBlock { Text = producto.Nombre, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        f.Panel.Children.Add(Ui.Etiqueta("Series / IMEI (una por línea; puede escanearlas seguidas)"));
        var numeros = new TextBox
        {
            AcceptsReturn = true, Height = 220, FontSize = 15,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.FindResource("FuenteCodigo"),
        };
        f.Panel.Children.Add(numeros);
        var nota = f.Texto("Nota (compra, proveedor, garantía)");
        if (f.Mostrar(async () =>
        {
            await using var db = Sesion.NuevoContexto();
            var n = await new ServicioInventarioAvanzado(db).RegistrarSeriesAsync(producto.Id,
                numeros.Text.Split(new[] { '\n', '\r', ',', ';' }), null, nota.Text, Sesion.Usuario.Id);
            MessageBox.Show(f.Ventana, $"{n} serie(s) registradas para {producto.Nombre}.", Titulo,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }, numeros)) await Vista();
    }

    /// <summary>
    /// Works only when a series row is selected. The permission and confirmation checks come before
    /// any database access.
    /// </summary>
    private async Task EliminarSerieAsync()
    {
        if (_grid?.SelectedItem is not FilaSerieVista f) return;
        if (!Sesion.Puede("productos_editar")) { MessageBox.Show(Dueño, "Su usuario no puede eliminar series.", Titulo); return; }
        if (MessageBox.Show(Dueño, $"¿Eliminar la serie {f.Numero} de {f.Producto}?", Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var db = Sesion.NuevoContexto();
            await new ServicioInventarioAvanzado(db).EliminarSerieAsync(f.S.Id);
        }
        catch (InvalidOperationException ex) { MessageBox.Show(Dueño, ex.Message, Titulo); }
        await Vista();
    }

    /// <summary>
    /// Uses the Desde–Hasta period, so the date pickers are shown again.
    /// </summary>
    private async Task DevolucionesAsync()
    {
        Subtitulo.Text = "Devoluciones a proveedor";
        OcultarFechasSiCorresponde(false);
        await using var db = Sesion.NuevoContexto();
        var devoluciones = (await new ServicioInventarioAvanzado(db).DevolucionesAsync(Desde, Hasta)).Select(d => new FilaDevolucion(d)).ToList();
        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "Número", nameof(FilaDevolucion.Numero), 100);
        Piezas.Columna(_grid, "Fecha", nameof(FilaDevolucion.Fecha), 130, "dd/MM/yyyy HH:mm");
        Piezas.Columna(_grid, "Proveedor", nameof(FilaDevolucion.Proveedor), 200);
        Piezas.Columna(_grid, "Compra", nameof(FilaDevolucion.Compra), 110);
        Piezas.Columna(_grid, "Detalle", nameof(FilaDevolucion.Detalle), 0);
        Piezas.Columna(_grid, "Motivo", nameof(FilaDevolucion.Motivo), 160);
        Piezas.Columna(_grid, "Total costo", nameof(FilaDevolucion.Total), 110, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(_grid, "N. crédito prov.", nameof(FilaDevolucion.NotaCredito), 130);
        _grid.ItemsSource = devoluciones;
        Contenido.Content = ConPie(ConNota("La mercadería sale del inventario (kardex \"devolución entregada\"). Registre luego la nota de crédito que le emita " +
            "el proveedor para descontarla de lo que le debe.", _grid),
            Piezas.Accion("\uE898", "Nueva devolución", async (_, _) => await NuevaDevolucionAsync(), "INS", primario: true),
            Piezas.Accion("\uE8A5", "Registrar nota de crédito del proveedor", async (_, _) => await NotaCreditoAsync()));
        Tabla_ = new TablaReporte("Devoluciones a proveedor", Periodo,
            new[] { new ColumnaReporte("Número", Ancho: 1), new ColumnaReporte("Fecha", TipoDato.Fecha), new ColumnaReporte("Proveedor", Ancho: 1.5),
                new ColumnaReporte("Compra"), new ColumnaReporte("Detalle", Ancho: 2.5), new ColumnaReporte("Motivo"),
                new ColumnaReporte("Total", TipoDato.Moneda), new ColumnaReporte("N. crédito") });
        foreach (var d in devoluciones)
            Tabla_.Agregar(d.Numero, d.Fecha, d.Proveedor, d.Compra, d.Detalle, d.Motivo, d.Total, d.NotaCredito);
        // One entry per report column. Only index 6, the cost total, is summed; the other columns
        // get null except the label.
        Tabla_.Totales = new object?[] { "TOTAL", null, null, null, null, null, devoluciones.Sum(f => f.Total), null };
    }

    /// <summary>
    /// Suppliers are loaded in a context that is closed before the dialog opens. The dialog is not
    /// shown at all when no supplier exists.
    /// </summary>
    private async Task NuevaDevolucionAsync()
    {
        if (!Sesion.Puede("productos_editar")) { MessageBox.Show(Dueño, "Su usuario no puede devolver mercadería.", Titulo); return; }
        List<Proveedor> proveedores;
        await using (var db = Sesion.NuevoContexto())
            proveedores = await new ServicioCompras(db, Sesion.Configuracion).ProveedoresAsync("");
        if (proveedores.Count == 0)
        { MessageBox.Show(Dueño, "Primero registre el proveedor en Compras → Proveedores.", Titulo); return; }

        var f = new Ficha(Dueño, "Devolución a proveedor", 760, "Registrar devolución (F12)");
        var proveedor = f.Lista<Proveedor>("Proveedor", proveedores, nameof(Proveedor.RazonSocial));
        f.Panel.Children.Add(Ui.Etiqueta("Compra de origen (opcional)"));
        var compra = new ComboBox { FontSize = 15, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
        f.Panel.Children.Add(compra);
        // Each supplier change resets the purchase list to the "(sin compra)" entry with id 0. It
        // then appends that supplier's purchases dated from one year before today through today,
        // so the origin purchase stays optional.
        proveedor.SelectionChanged += async (_, _) =>
        {
            compra.Items.Clear(); compra.Items.Add(Tuple.Create<long, string>(0, "(sin compra)")); compra.SelectedIndex = 0;
            if (proveedor.SelectedItem is not Proveedor p) return;
            await using var db = Sesion.NuevoContexto();
            foreach (var c in await new ServicioCompras(db, Sesion.Configuracion).ListarAsync(DateOnly.FromDateTime(DateTime.Today).AddYears(-1), DateOnly.FromDateTime(DateTime.Today), p.Id))
                compra.Items.Add(Tuple.Create<long, string>(c.Id, $"{c.Serie}-{c.Numero} · {c.Fecha:dd/MM/yyyy} · S/ {c.Total:#,##0.00}"));
        };
        // The first supplier is chosen once the handler is attached, so its purchases are listed.
        proveedor.SelectedIndex = 0;
        var motivo = f.Texto("Motivo * (vencido, dañado, error de despacho…)");

        f.Panel.Children.Add(Ui.Etiqueta("Productos (costo vacío = costo promedio)"));
        // An ObservableCollection lets the grid show rows added by AgregarAsync and removed by
        // Quitar without resetting ItemsSource.
        var filas = new ObservableCollection<FilaLineaDev>();
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = filas, Height = 200, RowHeight = 30,
            FontSize = 14, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridTextColumn { Header = "Producto", Binding = new Binding(nameof(FilaLineaDev.Nombre)),
            IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new Binding(nameof(FilaLineaDev.Cantidad)), Width = 90 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Costo unit.", Binding = new Binding(nameof(FilaLineaDev.Costo)), Width = 100 });
        // A DataGridComboBoxColumn has a single ItemsSource for every row. The styles bind each
        // cell's combo to its own row's Lotes instead. Both the display and editing styles are
        // set, so the chosen lot shows outside edit mode too.
        grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Lote", Width = 150, DisplayMemberPath = nameof(Lote.Numero), SelectedItemBinding = new Binding(nameof(FilaLineaDev.Lote)),
            ElementStyle = new Style(typeof(ComboBox)) { Setters = { new Setter(ItemsControl.ItemsSourceProperty, new Binding(nameof(FilaLineaDev.Lotes))) } },
            EditingElementStyle = new Style(typeof(ComboBox)) { Setters = { new Setter(ItemsControl.ItemsSourceProperty, new Binding(nameof(FilaLineaDev.Lotes))) } },
        });
        f.Panel.Children.Add(grid);
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var agregar = new Button { Content = "+ Agregar producto (F2)", Margin = new Thickness(0, 0, 8, 0) };
        var quitar = new Button { Content = "Quitar" };
        var seriesTexto = f.Texto("Series / IMEI que devuelve (opcional, separadas por coma)");

        // A product already in the list is ignored, so each product appears on at most one line.
        // Lots with stock are loaded only for products that use lots, and the first one is
        // preselected. Other products get an empty list and a null Lote.
        async Task AgregarAsync()
        {
            var producto = BuscarProductoDialog.Mostrar(f.Ventana, "");
            if (producto is null || filas.Any(x => x.ProductoId == producto.Id)) return;
            await using var db = Sesion.NuevoContexto();
            var lotes = producto.UsaLote ? await new ServicioInventarioAvanzado(db).LotesConStockAsync(producto.Id) : new List<Lote>();
            filas.Add(new FilaLineaDev { ProductoId = producto.Id, Nombre = producto.Nombre, Lotes = lotes, Lote = lotes.FirstOrDefault() });
        }

        agregar.Click += async (_, _) => await AgregarAsync();
        quitar.Click += (_, _) => { if (grid.SelectedItem is FilaLineaDev x) filas.Remove(x); };
        // Hooked on the dialog window, so F2 adds a product wherever the focus is inside the form.
        f.Ventana.PreviewKeyDown += async (_, e) => { if (e.Key == Key.F2) { e.Handled = true; await AgregarAsync(); } };
        botones.Children.Add(agregar); botones.Children.Add(quitar);
        // Insert places the button row directly under the grid rather than at the end of the
        // panel.
        f.Panel.Children.Insert(f.Panel.Children.IndexOf(grid) + 1, botones);

        if (f.Mostrar(async () =>
        {
            // Commits a cell still being edited, so a quantity or cost typed just before saving
            // reaches the FilaLineaDev that is read below.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (proveedor.SelectedItem is not Proveedor p) throw new InvalidOperationException("Elija el proveedor de la lista.");
            var lineas = new List<LineaDevolucionProveedor>();
            foreach (var x in filas)
            {
                // Quantities are parsed from the grid's text with Numeros.TryLeer. An unreadable
                // value stops the save with an InvalidOperationException naming the product.
                if (!Numeros.TryLeer(x.Cantidad, out var c)) throw new InvalidOperationException($"\"{x.Nombre}\": cantidad no válida.");
                decimal? costo = null;
                // A blank cost stays null, which the form label presents as using the average
                // cost. A negative cost is rejected, and zero is accepted.
                if (!string.IsNullOrWhiteSpace(x.Costo))
                {
                    if (!Numeros.TryLeer(x.Costo, out var cs) || cs < 0) throw new InvalidOperationException($"\"{x.Nombre}\": costo no válido.");
                    costo = cs;
                }
                lineas.Add(new LineaDevolucionProveedor(x.ProductoId, c, costo, x.Lote?.Id));
            }
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioInventarioAvanzado(db);
            var series = new List<long>();
            // Codes are split on comma, semicolon or newline, normalized by the service, and
            // emptied entries are dropped. Each remaining code must be found as available,
            // otherwise the save stops naming that code. The collected ids go to the return.
            foreach (var n in seriesTexto.Text.Split(',', ';', '\n').Select(ServicioInventarioAvanzado.NormalizarSerie).Where(n => n.Length > 0))
                series.Add((await servicio.BuscarDisponibleAsync(n) ?? throw new InvalidOperationException($"La serie {n} no está disponible.")).Id);
            // The sentinel id 0, or no selection at all, becomes a null purchase.
            var compraId = compra.SelectedValue is long id && id > 0 ? id : (long?)null;
            var d = await servicio.DevolverAProveedorAsync(p.Id, compraId, motivo.Text, lineas, series, Sesion.Usuario.Id);
            MessageBox.Show(f.Ventana, $"Devolución {d.NumeroTexto} registrada por S/ {d.Total:#,##0.00} (a costo).", Titulo,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }, proveedor)) await Vista();
    }

    /// <summary>
    /// Needs a return selected on the returns grid. The field is prefilled with any number already
    /// stored, so a saved credit note can be corrected.
    /// </summary>
    private async Task NotaCreditoAsync()
    {
        if (_grid?.SelectedItem is not FilaDevolucion fila) return;
        var f = new Ficha(Dueño, "Nota de crédito del proveedor · " + fila.Numero, 460, "Guardar (F12)");
        var numero = f.Texto("Serie-número de la nota de crédito (ej. FC01-123)", fila.D.NotaCreditoProveedor);
        if (f.Mostrar(async () =>
        {
            await using var db = Sesion.NuevoContexto();
            await new ServicioInventarioAvanzado(db).RegistrarNotaCreditoProveedorAsync(fila.D.Id, numero.Text);
            return true;
        }, numero)) await Vista();
    }

    /// <summary>
    /// Lists one summary row per product for the period, filtered by the search text. The grid
    /// columns are generated from the report table's columns.
    /// </summary>
    private async Task KardexValorizadoAsync()
    {
        Subtitulo.Text = "Kardex valorizado";
        OcultarFechasSiCorresponde(false);
        FiltroExtra.Children.Add(new TextBlock { Text = "Producto ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_buscar);
        await using var db = Sesion.NuevoContexto();
        var filas = await new ServicioInventarioAvanzado(db).ResumenValorizadoAsync(Desde, Hasta, _buscar.Text);
        var tabla = new TablaReporte("Kardex valorizado (costo promedio)", Periodo,
            new[] { new ColumnaReporte("Código"), new ColumnaReporte("Producto", Ancho: 2.5), new ColumnaReporte("Und."),
                new ColumnaReporte("Inicial cant.", TipoDato.Cantidad), new ColumnaReporte("Inicial S/", TipoDato.Moneda),
                new ColumnaReporte("Entradas cant.", TipoDato.Cantidad), new ColumnaReporte("Entradas S/", TipoDato.Moneda),
                new ColumnaReporte("Salidas cant.", TipoDato.Cantidad), new ColumnaReporte("Salidas S/", TipoDato.Moneda),
                new ColumnaReporte("Final cant.", TipoDato.Cantidad), new ColumnaReporte("Final S/", TipoDato.Moneda),
                new ColumnaReporte("Costo prom.", TipoDato.Moneda) });
        foreach (var x in filas)
            tabla.Agregar(x.Codigo, x.Producto, x.Unidad, x.InicialCantidad, x.InicialValor, x.EntradasCantidad, x.EntradasValor,
                x.SalidasCantidad, x.SalidasValor, x.FinalCantidad, x.FinalValor, x.CostoPromedio);
        // Only the S/ value columns are totalled; quantity and average-cost positions stay null.
        tabla.Totales = new object?[] { "TOTAL", null, null, null, filas.Sum(x => x.InicialValor), null, filas.Sum(x => x.EntradasValor),
            null, filas.Sum(x => x.SalidasValor), null, filas.Sum(x => x.FinalValor), null };

        _grid = Piezas.Tabla(30, 13.5);
        for (var i = 0; i < tabla.Columnas.Count; i++)
        {
            var c = tabla.Columnas[i];
            // Each column binds by index ("[0]", "[1]", …) into a report row. Column 1 gets 230,
            // column 2 gets 55, column 0 gets 100 and every other column gets 90. Money and
            // quantity columns are right-aligned with their own formats, and only "Final S/" is
            // bold.
            Piezas.Columna(_grid, c.Titulo, $"[{i}]", ancho: i switch { 1 => 230, 2 => 55, 0 => 100, _ => 90 },
                formato: c.Tipo switch { TipoDato.Cantidad => "#,##0.###", TipoDato.Moneda => "#,##0.00", _ => null },
                derecha: c.Tipo is TipoDato.Moneda or TipoDato.Cantidad, negrita: c.Titulo == "Final S/");
        }
        _grid.ItemsSource = tabla.Filas;
        // Double-click, Enter and the footer action all pass the captured list. Grid rows come
        // from tabla.Filas, which were added in the same order, so a grid index addresses the
        // matching FilaKardexValorizado.
        _grid.MouseDoubleClick += async (_, _) => await DetalleKardexAsync(filas);
        Contenido.Content = ConPie(ConNota("Registro de inventario permanente valorizado (formato 13.1 resumido). " +
            "Doble clic o Enter en un producto para ver el detalle de movimientos.", _grid),
            Piezas.Accion("\uE8FD", "Detalle del producto", async (_, _) => await DetalleKardexAsync(filas), "ENTER", primario: true));
        // Handling Enter in PreviewKeyDown stops the DataGrid's default move to the next row, so
        // the selected row stays the one opened.
        _grid.PreviewKeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await DetalleKardexAsync(filas); } };
        Tabla_ = tabla;
    }

    /// <summary>
    /// The kardex grid rows carry no product reference, so the selection is mapped by index. An
    /// index outside the list, or no selection, does nothing. The movements for the product and
    /// period are shown in a separate report window.
    /// </summary>
    private async Task DetalleKardexAsync(List<FilaKardexValorizado> filas)
    {
        if (_grid is null || _grid.SelectedIndex < 0 || _grid.SelectedIndex >= filas.Count) return;
        var fila = filas[_grid.SelectedIndex];
        await using var db = Sesion.NuevoContexto();
        var mov = await new ServicioInventarioAvanzado(db).DetalleValorizadoAsync(fila.ProductoId, Desde, Hasta);
        var tabla = new TablaReporte($"Kardex valorizado · {fila.Producto}", Periodo,
            new[] { new ColumnaReporte("Fecha", TipoDato.Fecha), new ColumnaReporte("Operación", Ancho: 1.3), new ColumnaReporte("Referencia"),
                new ColumnaReporte("Ent. cant.", TipoDato.Cantidad), new ColumnaReporte("Ent. costo", TipoDato.Moneda), new ColumnaReporte("Ent. S/", TipoDato.Moneda),
                new ColumnaReporte("Sal. cant.", TipoDato.Cantidad), new ColumnaReporte("Sal. costo", TipoDato.Moneda), new ColumnaReporte("Sal. S/", TipoDato.Moneda),
                new ColumnaReporte("Saldo cant.", TipoDato.Cantidad), new ColumnaReporte("Saldo costo", TipoDato.Moneda), new ColumnaReporte("Saldo S/", TipoDato.Moneda) });
        foreach (var m in mov)
            tabla.Agregar(m.Fecha, m.Tipo, m.Referencia, m.EntradaCantidad, m.EntradaCosto, m.EntradaValor,
                m.SalidaCantidad, m.SalidaCosto, m.SalidaValor, m.SaldoCantidad, m.SaldoCosto, m.SaldoValor);
        ReporteTablaWindow.Mostrar(Dueño, tabla, $"{fila.Codigo} · unidad {fila.Unidad}. Costos del kardex (promedio ponderado).");
    }

    private async Task TiposClienteAsync()
    {
        Subtitulo.Text = "Tipos de clientes";
        OcultarFechasSiCorresponde(true);
        await using var db = Sesion.NuevoContexto();
        // The service returns pairs of type and client count; each pair becomes a FilaTipo row.
        var tipos = (await new ServicioInventarioAvanzado(db).TiposConConteoAsync()).Select(x => new FilaTipo(x.Item1, x.Item2)).ToList();
        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "Tipo", nameof(FilaTipo.Nombre), 220, negrita: true);
        Piezas.Columna(_grid, "Descripción", nameof(FilaTipo.Descripcion));
        Piezas.Columna(_grid, "Clientes", nameof(FilaTipo.Clientes), 100, derecha: true);
        Piezas.Columna(_grid, "Activo", nameof(FilaTipo.Activo), 80);
        _grid.ItemsSource = tipos;
        Contenido.Content = ConPie(ConNota("Clasifique a sus clientes; el tipo se asigna en la ficha del cliente (Clientes → Modificar).", _grid),
            Piezas.Accion("\uE710", "Nuevo tipo", async (_, _) => await TipoAsync(null), primario: true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (_grid.SelectedItem is FilaTipo f) await TipoAsync(f.T); }));
        Tabla_ = new TablaReporte("Tipos de clientes", DateTime.Now.ToString("dd/MM/yyyy"), new[]
        {
            new ColumnaReporte("Tipo"), new ColumnaReporte("Descripción", Ancho: 2), new ColumnaReporte("Clientes", TipoDato.Numero, 1), new ColumnaReporte("Activo"),
        });
        foreach (var f in tipos) Tabla_.Agregar(f.Nombre, f.Descripcion, f.Clientes, f.Activo);
    }

    /// <summary>
    /// Checks the client-editing permission, which is separate from the product permission used by
    /// the series and return dialogs. Edits go into a copy that keeps Id and CreadoPor, so
    /// cancelling leaves the listed object untouched.
    /// </summary>
    private async Task TipoAsync(TipoCliente? existente)
    {
        if (!Sesion.Puede("clientes_editar")) { MessageBox.Show(Dueño, "Su usuario no puede editar tipos de clientes.", Titulo); return; }
        var tipo = existente is null
            ? new TipoCliente()
            : new TipoCliente { Id = existente.Id, Nombre = existente.Nombre, Descripcion = existente.Descripcion, Activo = existente.Activo, CreadoPor = existente.CreadoPor };
        var f = new Ficha(Dueño, existente is null ? "Nuevo tipo de cliente" : tipo.Nombre, 460, "Guardar (F12)");
        var nombre = f.Texto("Nombre * (Mayorista, Corporativo, VIP…)", tipo.Nombre);
        var descripcion = f.Texto("Descripción", tipo.Descripcion);
        var activo = new CheckBox { Content = "Activo", IsChecked = tipo.Activo, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(activo);
        if (f.Mostrar(async () =>
        {
            // Form values are copied into the copy only at save time. A non-null error string from
            // the service is raised as an InvalidOperationException, so the save does not count as
            // successful.
            tipo.Nombre = nombre.Text; tipo.Descripcion = descripcion.Text; tipo.Activo = activo.IsChecked == true;
            await using var db = Sesion.NuevoContexto();
            var error = await new ServicioInventarioAvanzado(db).GuardarTipoClienteAsync(tipo);
            if (error is not null) throw new InvalidOperationException(error);
            return true;
        }, nombre)) await Vista();
    }

    /// <summary>
    /// Adapts a FilaSerie for binding. The state code goes through EstadoSerie.Nombre, and null
    /// sale and note become empty text.
    /// </summary>
    private sealed record FilaSerieVista(FilaSerie S)
    {
        public string Producto => S.Producto;
        public string Numero => S.Numero;
        public string Estado => EstadoSerie.Nombre(S.Estado);
        /// <summary>
        /// The DateOnly intake date becomes midnight of that day, so the grid's "dd/MM/yyyy" column
        /// can format it as a DateTime.
        /// </summary>
        public DateTime Ingreso => S.FechaIngreso.ToDateTime(TimeOnly.MinValue);
        public string Venta => S.Venta ?? "";
        public DateTime? FechaVenta => S.FechaVenta;
        public string Nota => S.Nota ?? "";
    }

    private sealed record FilaDevolucion(DevolucionProveedor D)
    {
        public string Numero => D.NumeroTexto;
        public DateTime Fecha => D.Fecha;
        public string Proveedor => D.Proveedor?.RazonSocial ?? "";
        public string Compra => D.Compra is { } c ? c.Serie + "-" + c.Numero : "";
        /// <summary>
        /// Joins the lines as quantity, description and optional lot. For example, quantities 2 and
        /// 1.5 with one lot "L1" give "2 Aceite (lote L1), 1.5 Arroz"; the "0.###" format drops
        /// trailing zeros.
        /// </summary>
        public string Detalle => string.Join(", ", D.Detalles.Select(x => $"{x.Cantidad:0.###} {x.Descripcion}" + (x.Lote is { } l ? $" (lote {l.Numero})" : "")));
        public string Motivo => D.Motivo;
        public decimal Total => D.Total;
        /// <summary>
        /// A missing credit note is shown as "pendiente".
        /// </summary>
        public string NotaCredito => D.NotaCreditoProveedor ?? "pendiente";
    }

    /// <summary>
    /// Editable line of the return grid. Cantidad and Costo are strings, so whatever is typed
    /// reaches the save callback, which parses and validates it. Quantity starts at "1".
    /// </summary>
    private sealed class FilaLineaDev
    {
        public long ProductoId { get; init; }
        public string Nombre { get; init; } = "";
        public string Cantidad { get; set; } = "1";
        public string Costo { get; set; } = "";
        public Lote? Lote { get; set; }
        public List<Lote> Lotes { get; init; } = new();
        public bool UsaLote => Lotes.Count > 0;
    }

    /// <summary>
    /// Row for the customer-types grid pairing a type with its client count. Activo is rendered as
    /// "Sí" or "No" text for both the grid and the report.
    /// </summary>
    private sealed record FilaTipo(TipoCliente T, int Clientes)
    {
        public string Nombre => T.Nombre;
        public string Descripcion => T.Descripcion ?? "";
        public string Activo => T.Activo ? "Sí" : "No";
    }
}
