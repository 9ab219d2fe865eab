/*
 * Shows a sales reporting screen for a date range chosen either with a period list or with two
 * date pickers. Every view (dashboard, sales register, IGV summary, products, department, seller,
 * payment method and expense breakdowns) is a Func<Task> kept in _vista, and RecargarAsync reruns
 * it whenever the range or the view changes. Each view opens its own database context from Sesion,
 * builds its controls into _contenido and leaves a TablaReporte in _tabla, which the Excel and PDF
 * buttons hand to Exportador. The "reportes_ver" permission is checked both when the module is
 * shown and on every reload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

public sealed class ReportesModulo : UserControl, IModulo
{
    /// <summary>
    /// Accent colour shared by the header band and by the bars of both chart kinds.
    /// </summary>
    private const string ColorModulo = "#155C7A";

    private readonly ContentControl _contenido = new() { Margin = new Thickness(14, 4, 14, 14) };
    private readonly TextBlock _subtitulo = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Recurso("TintaSecundaria"), VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _periodo = new() { FontSize = 14, Width = 160, Margin = new Thickness(0, 0, 8, 0) };
    private readonly DatePicker _desde = new() { Width = 130 };
    private readonly DatePicker _hasta = new() { Width = 130 };
    private readonly StackPanel _exportar = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    /// <summary>
    /// View to run on reload; while null, RecargarAsync does nothing, so date changes before any
    /// view is chosen draw nothing.
    /// </summary>
    private Func<Task>? _vista;
    /// <summary>
    /// Table behind the current view, used only by ExportarAsync; null until a view has been built.
    /// </summary>
    private TablaReporte? _tabla;
    /// <summary>
    /// Reentrancy guard between the period list and the date pickers, so that filling the pickers
    /// from a period is not taken as a manual edit.
    /// </summary>
    private bool _ajustandoFechas;

    public string Titulo => "Reportes";
    /// <summary>
    /// Window hosting this control, passed to the exporter.
    /// </summary>
    private Window Dueño => Window.GetWindow(this);

    /// <summary>
    /// An empty picker counts as the machine's current date, so Desde and Hasta always have a
    /// value.
    /// </summary>
    private DateOnly Desde => DateOnly.FromDateTime(_desde.SelectedDate ?? DateTime.Today);
    private DateOnly Hasta => DateOnly.FromDateTime(_hasta.SelectedDate ?? DateTime.Today);
    /// <summary>
    /// Label used in table headers: a one-day range gives the "Día" form, any longer range the "Del
    /// … al …" form.
    /// </summary>
    private string Periodo => Desde == Hasta ? $"Día {Desde:dd/MM/yyyy}" : $"Del {Desde:dd/MM/yyyy} al {Hasta:dd/MM/yyyy}";

    public ReportesModulo()
    {
        var banda = Piezas.Banda("REPORTES Y TABLERO", ColorModulo, out _);
        DockPanel.SetDock(banda, Dock.Top);

        // Only the first four actions have ALT shortcuts, matching TeclaAsync; the department,
        // seller and payment views reuse ImportesAsync with a selector over the dashboard lists,
        // and payment methods pass null as the quantity column label.
        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE9D9", "Tablero", async (_, _) => await MostrarAsync(TableroAsync), "ALT+1", primario: true),
            Piezas.Accion("\uE8A5", "Registro de ventas", async (_, _) => await MostrarAsync(RegistroAsync), "ALT+2"),
            Piezas.Accion("\uE9D2", "Resumen IGV", async (_, _) => await MostrarAsync(IgvAsync), "ALT+3"),
            Piezas.Accion("\uE8EC", "Productos", async (_, _) => await MostrarAsync(ProductosAsync), "ALT+4"),
            Piezas.Accion("\uE8FD", "Departamentos", async (_, _) => await MostrarAsync(() => ImportesAsync("Ventas por departamento", "Departamento", "Unidades", t => t.Tablero.PorCategoria))),
            Piezas.Accion("\uE77B", "Vendedores", async (_, _) => await MostrarAsync(() => ImportesAsync("Ventas por vendedor", "Vendedor", "Tickets", t => t.Tablero.PorVendedor))),
            Piezas.Accion("\uE8C7", "Medios de pago", async (_, _) => await MostrarAsync(() => ImportesAsync("Cobros por medio de pago", "Medio", null, t => t.Tablero.PorMedio))),
            Piezas.Accion("\uE898", "Gastos", async (_, _) => await MostrarAsync(GastosAsync)));
        DockPanel.SetDock(acciones, Dock.Top);

        // Item order matters: the SelectionChanged switch maps indices 0–5 to ranges, and index 6
        // ("Personalizado") is the one FechaCambiadaAsync selects.
        foreach (var p in new[] { "Hoy", "Ayer", "Últimos 7 días", "Este mes", "Mes anterior", "Este año", "Personalizado" })
            _periodo.Items.Add(p);

        var filtro = new DockPanel { Margin = new Thickness(14, 2, 14, 6) };
        var izquierda = new StackPanel { Orientation = Orientation.Horizontal };
        izquierda.Children.Add(_subtitulo);
        izquierda.Children.Add(new Border { Width = 24 });
        izquierda.Children.Add(_periodo);
        izquierda.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        izquierda.Children.Add(_desde);
        izquierda.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        izquierda.Children.Add(_hasta);
        _exportar.Children.Add(Piezas.Accion("\uE74E", "Excel", async (_, _) => await ExportarAsync(true)));
        _exportar.Children.Add(Piezas.Accion("\uE8A5", "PDF", async (_, _) => await ExportarAsync(false)));
        // The export buttons are added before the left panel so they dock right; the left panel,
        // added last, takes the remaining width.
        DockPanel.SetDock(_exportar, Dock.Right);
        filtro.Children.Add(_exportar);
        filtro.Children.Add(izquierda);
        DockPanel.SetDock(filtro, Dock.Top);

        var raiz = new DockPanel();
        raiz.Children.Add(banda);
        raiz.Children.Add(acciones);
        raiz.Children.Add(filtro);
        // _contenido is the last child, so it fills whatever the band, action bar and filter row
        // leave.
        raiz.Children.Add(_contenido);
        Content = raiz;

        _periodo.SelectionChanged += async (_, _) =>
        {
            // "Today" comes from Lima time, not the machine clock used as the picker fallback.
            var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
            // First day of the current month; previous month example: from the 15th, index 4 gives
            // the 1st of last month through mes minus one day, the last day of last month.
            var mes = new DateOnly(hoy.Year, hoy.Month, 1);
            (DateOnly, DateOnly)? rango = _periodo.SelectedIndex switch
            {
                0 => (hoy, hoy),
                1 => (hoy.AddDays(-1), hoy.AddDays(-1)),
                2 => (hoy.AddDays(-6), hoy),
                3 => (mes, hoy),
                4 => (mes.AddMonths(-1), mes.AddDays(-1)),
                5 => (new DateOnly(hoy.Year, 1, 1), hoy),
                _ => null
            };
            // "Personalizado" (or no selection) keeps the current dates and does not reload.
            if (rango == null) return;
            // The two assignments below raise SelectedDateChanged; with the flag set
            // FechaCambiadaAsync returns at once, so the list does not jump to "Personalizado" and
            // the view reloads only once, below.
            _ajustandoFechas = true;
            _desde.SelectedDate = rango.Value.Item1.ToDateTime(TimeOnly.MinValue);
            _hasta.SelectedDate = rango.Value.Item2.ToDateTime(TimeOnly.MinValue);
            _ajustandoFechas = false;
            await RecargarAsync();
        };
        _desde.SelectedDateChanged += async (_, _) => await FechaCambiadaAsync();
        _hasta.SelectedDateChanged += async (_, _) => await FechaCambiadaAsync();
    }

    // Al cambiar una fecha a mano, queda en Personalizado.
    private async Task FechaCambiadaAsync()
    {
        // Change came from the period handler, which reloads by itself.
        if (_ajustandoFechas) return;
        // Selecting index 6 raises SelectionChanged, whose switch yields null and returns, so the
        // single reload below is the only one.
        _ajustandoFechas = true;
        _periodo.SelectedIndex = 6;
        _ajustandoFechas = false;
        await RecargarAsync();
    }

    public async Task AlMostrarAsync()
    {
        // Without permission the view is replaced by a message and export is hidden; RecargarAsync
        // also refuses to run later.
        if (!Sesion.Puede("reportes_ver"))
        {
            _subtitulo.Text = "";
            _contenido.Content = new TextBlock { Text = "Su usuario no tiene permiso para ver reportes.", FontSize = 18, Margin = new Thickness(10) };
            _exportar.Visibility = Visibility.Collapsed;
            return;
        }
        // First showing: no period picked yet, so the dashboard is made the view and "Este mes" is
        // selected; that selection's handler fills the dates and reloads, so this method returns
        // without reloading itself.
        if (_periodo.SelectedIndex < 0)
        {
            _vista = TableroAsync;
            _periodo.SelectedIndex = 3;
            return;
        }
        await RecargarAsync();
    }

    /// <summary>
    /// Returns true only when the key was handled: Alt (other modifiers may also be held) with 1–4
    /// from the top row or the numeric pad.
    /// </summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (!mod.HasFlag(ModifierKeys.Alt)) return false;
        Func<Task>? destino = tecla is Key.D1 or Key.NumPad1 ? TableroAsync
            : tecla is Key.D2 or Key.NumPad2 ? RegistroAsync
            : tecla is Key.D3 or Key.NumPad3 ? IgvAsync
            : tecla is Key.D4 or Key.NumPad4 ? ProductosAsync
            : null;
        if (destino == null) return false;
        await MostrarAsync(destino);
        return true;
    }

    /// <summary>
    /// Switching views always reloads with the current date range.
    /// </summary>
    private async Task MostrarAsync(Func<Task> vista)
    {
        _vista = vista;
        await RecargarAsync();
    }

    private async Task RecargarAsync()
    {
        // Also covers the state before any view is chosen, or after permission was lost.
        if (_vista == null || !Sesion.Puede("reportes_ver")) return;
        // An inverted range shows a message instead of querying; the previous _tabla stays as it
        // was.
        if (Hasta < Desde)
        {
            _contenido.Content = new TextBlock { Text = "La fecha final es anterior a la inicial.", FontSize = 16 };
            return;
        }
        // Failures are logged and shown in place, so they do not escape into the async event
        // handlers that call this method.
        try
        {
            await _vista();
        }
        catch (Exception ex)
        {
            Registro.Error("Reporte", ex);
            _contenido.Content = new TextBlock { Text = "No se pudo generar el reporte: " + ex.Message, FontSize = 15, TextWrapping = TextWrapping.Wrap };
        }
    }

    /// <summary>
    /// The context is disposed when this method returns; the dashboard is wrapped in Datos so
    /// ImportesAsync selectors can pick one of its lists.
    /// </summary>
    private async Task<Datos> CargarTableroAsync()
    {
        await using var db = Sesion.NuevoContexto();
        var tablero = await new ServicioReportes(db).TableroAsync(Desde, Hasta);
        return new Datos(tablero);
    }

    // --- Vistas ----------------------------------------------------------

    private async Task TableroAsync()
    {
        _subtitulo.Text = "TABLERO";
        // Export may have been hidden by the permission branch of AlMostrarAsync, so each view
        // turns it back on.
        _exportar.Visibility = Visibility.Visible;
        var t = (await CargarTableroAsync()).Tablero;
        // What gets exported is this flat indicator table, not the cards or charts.
        _tabla = ResumenComoTabla(t);

        // Tarjetas
        var tarjetas = new WrapPanel();
        // Adds one card; an optional detail line goes under the value, which assumes the card's
        // child is a StackPanel (the cast throws otherwise).
        void Tarjeta(string titulo, string valor, string? detalle = null, string? color = null)
        {
            var b = Piezas.Tarjeta(titulo, out var texto, color);
            texto.Text = valor;
            if (detalle != null)
                ((StackPanel)b.Child).Children.Add(new TextBlock { Text = detalle, Foreground = Ui.Recurso("TintaSuave"), FontSize = 12 });
            tarjetas.Children.Add(b);
        }
        // The gross-minus-credit-notes breakdown is shown only when there are credit notes in the
        // range.
        Tarjeta("Ventas netas", M(t.VentasNetas), t.NotasCredito > 0 ? $"Brutas {M(t.VentasBrutas)} − NC {M(t.NotasCredito)}" : null, color: "#0F7B5F");
        Tarjeta("Tickets", t.Tickets.ToString("#,##0"), $"Promedio {M(t.TicketPromedio)}");
        Tarjeta("Ganancia bruta", M(t.GananciaBruta), $"Margen {t.MargenPorcentaje:0.#}% (costo promedio)");
        Tarjeta("Gastos", M(t.Gastos), color: "#B4552A");
        // Red when the estimate is negative, green otherwise.
        Tarjeta("Utilidad estimada", M(t.UtilidadEstimada), "Ganancia − gastos", t.UtilidadEstimada < 0 ? "#C62828" : "#0F7B5F");
        Tarjeta("Compras", M(t.Compras));
        Tarjeta("Por cobrar (fiado)", M(t.PorCobrar), "Saldo de clientes hoy");
        Tarjeta("Por pagar", M(t.PorPagar), "Saldo a proveedores hoy");
        // Count cards turn red only when there is something to act on (count above zero).
        Tarjeta("Stock bajo", t.StockBajo.ToString(), "Productos en o bajo el mínimo", t.StockBajo > 0 ? "#C62828" : null);
        Tarjeta("SUNAT sin aceptar", t.SunatPendientes.ToString(), "Pendientes, con error o rechazados", t.SunatPendientes > 0 ? "#C62828" : null);

        // Gráficos
        var graficos = new Grid();
        graficos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        graficos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        graficos.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        graficos.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void Grafico(UIElement cuerpo, int fila, int columna)
        {
            Grid.SetRow(cuerpo, fila);
            Grid.SetColumn(cuerpo, columna);
            graficos.Children.Add(cuerpo);
        }

        Grafico(Panel("Ventas por día", BarrasVerticales(t.PorDia)), 0, 0);
        Grafico(Panel("Cobros por medio de pago", BarrasHorizontales(t.PorMedio.Select(x => (x.Etiqueta, x.Importe, M(x.Importe))))), 0, 1);
        // Bar length follows the amount; the label combines quantity and amount.
        Grafico(Panel("Top 10 productos", BarrasHorizontales(t.TopProductos.Select(x => (x.Etiqueta, x.Importe, $"{Numeros.Cantidad(x.Cantidad)} · {M(x.Importe)}")))), 1, 0);
        Grafico(Panel("Ventas por hora", BarrasHorizontales(t.PorHora.Select(x => (x.Etiqueta, x.Importe, $"{x.Cantidad:0} tk · {M(x.Importe)}")))), 1, 1);

        var cuerpo = new StackPanel();
        cuerpo.Children.Add(tarjetas);
        cuerpo.Children.Add(graficos);
        _contenido.Content = new ScrollViewer { Content = cuerpo, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Two-column summary: indicator name and a money-typed value.
    /// </summary>
    private TablaReporte ResumenComoTabla(Tablero t)
    {
        var tabla = new TablaReporte("Tablero del negocio", Periodo,
            new[] { new ColumnaReporte("Indicador", TipoDato.Texto, 2), new ColumnaReporte("Valor", TipoDato.Dinero, 1) });
        tabla.Agregar("Ventas brutas", t.VentasBrutas);
        // Credit notes are negated so the rows read as a subtraction from gross sales.
        tabla.Agregar("Notas de crédito", -t.NotasCredito);
        tabla.Agregar("Ventas netas", t.VentasNetas);
        // The ticket count is cast to decimal to fit the money-typed value column.
        tabla.Agregar("Tickets", (decimal)t.Tickets);
        tabla.Agregar("Ticket promedio", t.TicketPromedio);
        tabla.Agregar("Ganancia bruta (costo promedio)", t.GananciaBruta);
        tabla.Agregar("Gastos", t.Gastos);
        tabla.Agregar("Utilidad estimada", t.UtilidadEstimada);
        tabla.Agregar("Compras", t.Compras);
        tabla.Agregar("Por cobrar a clientes", t.PorCobrar);
        tabla.Agregar("Por pagar a proveedores", t.PorPagar);
        // One extra row per day of the range, after the fixed indicators.
        foreach (var d in t.PorDia)
            tabla.Agregar($"Venta del {d.Dia:dd/MM/yyyy} ({d.Tickets} tickets)", d.Total);
        return tabla;
    }

    private async Task RegistroAsync()
    {
        _subtitulo.Text = "REGISTRO DE VENTAS";
        await using var db = Sesion.NuevoContexto();
        // Non-tax sale notes are included, as the note passed below tells the user.
        var filas = await new ServicioReportes(db).RegistroVentasAsync(Desde, Hasta, incluirNotasVenta: true);
        MostrarTabla(ServicioReportes.TablaRegistroVentas(filas, Periodo), "Incluye notas de venta (no tributarias). Las notas de crédito restan; las ventas anuladas figuran en cero.");
    }

    private async Task IgvAsync()
    {
        _subtitulo.Text = "RESUMEN DE IGV";
        await using var db = Sesion.NuevoContexto();
        var resumen = await new ServicioReportes(db).ResumenIgvAsync(Desde, Hasta);
        MostrarTabla(ServicioReportes.TablaIgv(resumen, Periodo), "Referencial para el PDT 621: débito fiscal de facturas, boletas y notas de crédito menos el crédito fiscal de compras registradas con factura. Las notas de venta no son comprobantes tributarios. Confirme los importes con su contador.");
    }

    private async Task ImportesAsync(string titulo, string etiqueta, string? cantidad, Func<Datos, IEnumerable<ImporteEtiqueta>> elegir)
    {
        // The title is reused in upper case as the on-screen subtitle and as is in the table.
        _subtitulo.Text = titulo.ToUpperInvariant();
        // Loads the whole dashboard and keeps only the list chosen by the selector.
        var datos = await CargarTableroAsync();
        MostrarTabla(ServicioReportes.TablaImportes(titulo, Periodo, etiqueta, cantidad, elegir(datos)), null);
    }

    private async Task ProductosAsync()
    {
        _subtitulo.Text = "PRODUCTOS MÁS VENDIDOS";
        await using var db = Sesion.NuevoContexto();
        // Half-open DateTime range: the end is midnight after Hasta, so the last day counts in
        // full; Desde = Hasta = D gives D 00:00 up to D+1 00:00.
        var datos = await new ServicioProductos(db).VentasPorPeriodoAsync(Desde.ToDateTime(TimeOnly.MinValue), Hasta.AddDays(1).ToDateTime(TimeOnly.MinValue));
        var tabla = new TablaReporte("Productos más vendidos", Periodo,
            new[] { new ColumnaReporte("Código", TipoDato.Texto, 1), new ColumnaReporte("Producto", TipoDato.Texto, 2), new ColumnaReporte("Departamento", TipoDato.Texto, 1), new ColumnaReporte("Cantidad", TipoDato.Numero, 1), new ColumnaReporte("Importe", TipoDato.Dinero, 1), new ColumnaReporte("Costo", TipoDato.Dinero, 1), new ColumnaReporte("Ganancia", TipoDato.Dinero, 1) });
        foreach (var p in datos)
            tabla.Agregar(p.Codigo, p.Producto, p.Departamento, p.Cantidad, p.Importe, p.Costo, p.Ganancia);
        // The quantity total is left null because units of different products are not added; the
        // product count is placed in the department column.
        tabla.Totales = new object?[] { "", "TOTAL", $"{datos.Count} productos", null, datos.Sum(p => p.Importe), datos.Sum(p => p.Costo), datos.Sum(p => p.Ganancia) };
        MostrarTabla(tabla, "La ganancia se estima con el costo promedio actual de cada producto. No descuenta notas de crédito.");
    }

    private async Task GastosAsync()
    {
        _subtitulo.Text = "GASTOS POR CATEGORÍA";
        await using var db = Sesion.NuevoContexto();
        var gastos = await new ServicioCompras(db, Sesion.Configuracion).GastosPorCategoriaAsync(Desde, Hasta);
        // Expenses carry no quantity, so 0 is passed and the quantity label is null.
        MostrarTabla(ServicioReportes.TablaImportes("Gastos por categoría", Periodo, "Categoría", null,
            gastos.Select(g => new ImporteEtiqueta(g.Categoria, g.Total, 0))), null);
    }

    /// <summary>
    /// Renders any TablaReporte as a read-only grid with an optional pinned totals row and an
    /// optional footnote, and makes it the exportable table.
    /// </summary>
    private void MostrarTabla(TablaReporte tabla, string? nota)
    {
        _tabla = tabla;
        _exportar.Visibility = Visibility.Visible;

        var grid = Piezas.Tabla(28, 13.5);
        for (var i = 0; i < tabla.Columnas.Count; i++)
        {
            var c = tabla.Columnas[i];
            // Binding path "[i]" indexes into each row's string array; width 0 is passed for text,
            // 130 for dates and 105 for other types, and the last flag is true only for a money
            // column in last position.
            Piezas.Columna(grid, c.Titulo, $"[{i}]",
                c.Tipo == TipoDato.Texto ? 0 : c.Tipo == TipoDato.Fecha ? 130 : 105,
                null, c.Derecha, c.Tipo == TipoDato.Dinero && i == tabla.Columnas.Count - 1);
        }
        // Values are formatted once per column index into strings, so the grid displays exactly
        // what Formatear returns.
        var filas = tabla.Filas.Select(f => f.Select((v, i) => tabla.Formatear(v, i)).ToArray()).ToList();
        grid.ItemsSource = filas;

        var contenido = new DockPanel();
        if (tabla.Totales != null)
        {
            // Fila de totales anclada al pie. Es otro DataGrid con las mismas columnas, por
            // eso usa los mismos estilos de celda y se sincroniza el ancho con el principal.
            var totales = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.None,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Background = Piezas.Color("#E8F0EC"),
                RowBackground = Piezas.Color("#E8F0EC"),
                BorderThickness = new Thickness(0),
                Focusable = false,
                IsHitTestVisible = false,
                RowHeight = 30,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // The totals grid copies each column's binding, width and cell style, so its values
            // line up with the main grid.
            foreach (var c in grid.Columns)
                totales.Columns.Add(new DataGridTextColumn { Binding = ((DataGridTextColumn)c).Binding, Width = c.Width, ElementStyle = ((DataGridTextColumn)c).ElementStyle });
            // A single row, formatted the same way as the data rows.
            totales.ItemsSource = new[] { tabla.Totales.Select((v, i) => tabla.Formatear(v, i)).ToArray() };
            // Runs on every layout pass; a column width is copied only when it differs by more
            // than half a pixel, so widths are not reassigned on every pass.
            grid.LayoutUpdated += (_, _) =>
            {
                for (var i = 0; i < grid.Columns.Count && i < totales.Columns.Count; i++)
                    if (Math.Abs(totales.Columns[i].ActualWidth - grid.Columns[i].ActualWidth) > 0.5)
                        totales.Columns[i].Width = new DataGridLength(grid.Columns[i].ActualWidth);
            };
            DockPanel.SetDock(totales, Dock.Bottom);
            contenido.Children.Add(totales);
        }
        // The note is inserted as the first child: DockPanel docks in child order, so the note
        // takes the very bottom, the totals row sits above it, and the grid, added last, fills the
        // rest.
        if (nota != null)
        {
            var aviso = new TextBlock { Text = nota, Foreground = Ui.Recurso("TintaSuave"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(aviso, Dock.Bottom);
            contenido.Children.Insert(0, aviso);
        }
        contenido.Children.Add(grid);
        _contenido.Content = contenido;
    }

    private async Task ExportarAsync(bool excel)
    {
        // Nothing happens before any view has built a table.
        if (_tabla == null) return;
        // File name: title plus start date, with " al" and the end date added only for ranges
        // longer than one day.
        var nombre = $"{_tabla.Titulo} {Desde:yyyy-MM-dd}" + (Desde == Hasta ? "" : $" al {Hasta:yyyy-MM-dd}");
        await Exportador.GuardarAsync(Dueño, _tabla, excel, nombre);
    }

    // --- Piezas visuales -------------------------------------------------

    internal static string M(decimal v) => ConfiguracionRegional.FormatearMonto(v);

    /// <summary>
    /// White rounded card with a title above the given content, used for each dashboard chart.
    /// </summary>
    private static Border Panel(string titulo, UIElement contenido)
    {
        var caja = new StackPanel();
        caja.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 0, 0, 8) });
        caja.Children.Add(contenido);
        return new Border { Background = Brushes.White, BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 10, 10), Child = caja };
    }

    /// <summary>
    /// Placeholder shown by both chart kinds when there is nothing positive to draw.
    /// </summary>
    private static UIElement SinDatos() => new TextBlock { Text = "Sin ventas en el periodo.", Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 10, 0, 10) };

    /// <summary>
    /// One row per item: label, a bar whose length is proportional to the item's value against the
    /// largest value, and the detail text.
    /// </summary>
    private static UIElement BarrasHorizontales(IEnumerable<(string Texto, decimal Valor, string Detalle)> datos)
    {
        var lista = datos.ToList();
        // An empty list or one with no positive value gives the placeholder, so max below is
        // always positive.
        if (lista.Count == 0 || lista.All(x => x.Valor <= 0)) return SinDatos();
        var max = (double)lista.Max(x => x.Valor);

        var grid = new Grid();
        // Labels take up to 220 px, bars share the remaining width with at least 60 px, and the
        // detail text sizes to fit.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto), MaxWidth = 220 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        for (var i = 0; i < lista.Count; i++)
        {
            var (texto, valor, detalle) = lista[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            var etiqueta = new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0), ToolTip = texto };
            // Negative values clamp to an empty bar; example: max 200 and value 50 give pct 0.25.
            var pct = max <= 0 ? 0 : Math.Max(0, (double)valor / max);
            var barra = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pct, GridUnitType.Star) });
            // The filler column gets 1 − pct; the added 0.0001 keeps it non-zero when pct is 1
            // (for 0.25 the columns are 0.25* and 0.7501*). The bar Border sits in column 0 by
            // default.
            barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - pct + 0.0001, GridUnitType.Star) });
            barra.Children.Add(new Border { Background = Piezas.Color(ColorModulo), CornerRadius = new CornerRadius(3), Opacity = 0.85 });
            var valorTxt = new TextBlock { Text = detalle, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold };
            Grid.SetRow(etiqueta, i); Grid.SetRow(barra, i); Grid.SetRow(valorTxt, i);
            Grid.SetColumn(barra, 1); Grid.SetColumn(valorTxt, 2);
            grid.Children.Add(etiqueta);
            grid.Children.Add(barra);
            grid.Children.Add(valorTxt);
        }
        return grid;
    }

    /// <summary>
    /// Column chart of sales per day, or per month when the range is long.
    /// </summary>
    private static UIElement BarrasVerticales(List<VentaDia> dias)
    {
        // All-zero or negative data gives the placeholder instead of flat bars.
        if (dias.Count == 0 || dias.All(d => d.Total <= 0)) return SinDatos();
        // Si hay muchos días, se agrupan por mes para que entre en el panel.
        List<(string Etiqueta, decimal Total, int Tickets)> puntos = dias.Count <= 62
            ? dias.Select(d => (Etiqueta: d.Dia.ToString("dd/MM"), d.Total, d.Tickets)).ToList()
            : dias.GroupBy(d => new { d.Dia.Year, d.Dia.Month })
                  .Select(g => ($"{g.Key.Month:00}/{g.Key.Year % 100:00}", g.Sum(x => x.Total), g.Sum(x => x.Tickets)))
                  .ToList();
        // The 0.01 floor keeps the height division below from dividing by zero.
        var max = (double)Math.Max(0.01m, puntos.Max(p => p.Total));
        // About sixteen labels at most: 31 points give ceil(31/16) = 2, so every second bar is
        // labelled.
        var cada = Math.Max(1, (int)Math.Ceiling(puntos.Count / 16.0)); // etiquetas cada N barras

        // One equal-width cell per point, so bars get thinner as the range grows; width per bar is
        // capped at 38 px below.
        var contenedor = new UniformGrid { Rows = 1, Columns = puntos.Count, Height = 212 };
        for (var i = 0; i < puntos.Count; i++)
        {
            var (etiqueta, total, tickets) = puntos[i];
            var celda = new DockPanel { Margin = new Thickness(1, 0, 1, 0), ToolTip = $"{etiqueta}: {ConfiguracionRegional.FormatearMonto(total)} · {tickets} tickets" };
            var texto = new TextBlock { Text = i % cada == 0 ? etiqueta : "", FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Ui.Recurso("TintaSuave") };
            DockPanel.SetDock(texto, Dock.Bottom);
            celda.Children.Add(texto);
            // Heights scale to 190 px of the 212 px panel, leaving room for the labels; any
            // positive total is at least 2 px and negatives are 0. Example: total 50 with max 200
            // gives 47.5 px.
            var altura = Math.Max(total > 0 ? 2 : 0, (double)Math.Max(0m, total) / max * 190);
            celda.Children.Add(new Border { Background = Piezas.Color(ColorModulo), CornerRadius = new CornerRadius(3, 3, 0, 0), Height = altura, MaxWidth = 38, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Bottom });
            contenedor.Children.Add(celda);
        }
        return contenedor;
    }

    /// <summary>
    /// Holder for the loaded dashboard, the input type of the ImportesAsync selectors.
    /// </summary>
    private sealed record Datos(Tablero Tablero);
}
