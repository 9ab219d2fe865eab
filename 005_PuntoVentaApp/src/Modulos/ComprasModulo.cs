/*
 * Builds the purchasing and expenses screen: a header band, a module action bar, a subtitle and a
 * content area that shows one of five panels at a time. Each panel method creates its own controls
 * and returns a tuple of subtitle, view and reload function. MostrarAsync puts the subtitle and
 * view in place, stores the reload function in _recargar and runs it once. AlMostrarAsync reruns
 * that stored function, so coming back to the module refreshes the current panel instead of
 * rebuilding it. Every reload opens a fresh data context from Sesion, queries a service and
 * rebinds the grid, and most actions that create, edit or void records call Puede first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Compras y gastos: registro de las facturas de los proveedores, las
/// cuentas por pagar, las órdenes de compra, los datos de proveedores y los
/// gastos del negocio.</summary>
public sealed class ComprasModulo : UserControl, IModulo
{
    private const string ColorModulo = "#155C7A";
    /// <summary>
    /// Reload function of the panel now on screen. It stays null until the first panel is shown,
    /// and AlMostrarAsync uses that null to decide whether to build the purchases panel.
    /// </summary>
    private Func<Task>? _recargar;

    public string Titulo => "Compras";

    /// <summary>
    /// Owner window for every dialog and message box. The null-forgiving operator assumes the
    /// control is already hosted in a window, because Window.GetWindow returns null for an element
    /// that is not in one.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;

    public ComprasModulo()
    {
        var raiz = new DockPanel();
        var banda = Piezas.Banda("COMPRAS Y GASTOS", ColorModulo, out _);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        // These buttons call the same panel methods and purchase dialog that TeclaAsync maps to
        // Insert and Alt+1 through Alt+5.
        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva compra", async (_, _) => await NuevaCompraAsync(), "INS", true),
            Piezas.Accion("\uE8FD", "Compras", async (_, _) => await MostrarAsync(PanelCompras), "ALT+1", false),
            Piezas.Accion("\uE823", "Cuentas por pagar", async (_, _) => await MostrarAsync(PanelCuentasPorPagar), "ALT+2", false),
            Piezas.Accion("\uE8C7", "Gastos", async (_, _) => await MostrarAsync(PanelGastos), "ALT+3", false),
            Piezas.Accion("\uE716", "Proveedores", async (_, _) => await MostrarAsync(PanelProveedores), "ALT+4", false),
            Piezas.Accion("\uE8A5", "Órdenes de compra", async (_, _) => await MostrarAsync(PanelOrdenes), "ALT+5", false));
        DockPanel.SetDock(acciones, Dock.Top);
        raiz.Children.Add(acciones);

        // _subtitulo and _contenido are field initializers, so they already exist here even though
        // they are declared below the constructor.
        DockPanel.SetDock(_subtitulo, Dock.Top);
        raiz.Children.Add(_subtitulo);
        // The content area is added last with no dock, so the DockPanel gives it all the space the
        // three top-docked children leave.
        raiz.Children.Add(_contenido);
        Content = raiz;
    }

    private readonly ContentControl _contenido = new() { Margin = new Thickness(14, 6, 14, 14) };
    private readonly TextBlock _subtitulo = new() { FontSize = 16, FontWeight = FontWeights.SemiBold,
        Foreground = Ui.Recurso("TintaSecundaria"), Margin = new Thickness(14, 4, 14, 0) };

    /// <summary>
    /// On first display this builds the purchases panel. On later displays it only reloads the
    /// panel already built, which keeps its date filters or search text.
    /// </summary>
    public async Task AlMostrarAsync()
    {
        if (_recargar is null) await MostrarAsync(PanelCompras);
        else await _recargar();
    }

    /// <summary>
    /// Returns true when the key was handled. Insert is handled whatever modifiers are held, while
    /// the digit keys count only with Alt and work from either the top row or the numeric keypad.
    /// </summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (tecla == Key.Insert) { await NuevaCompraAsync(); return true; }
        if (!mod.HasFlag(ModifierKeys.Alt)) return false;
        // The panel methods are used as method groups here. The matching panel is built only when
        // MostrarAsync invokes it.
        Func<(string, UIElement, Func<Task>)>? panel = tecla switch
        {
            Key.D1 or Key.NumPad1 => PanelCompras,
            Key.D2 or Key.NumPad2 => PanelCuentasPorPagar,
            Key.D3 or Key.NumPad3 => PanelGastos,
            Key.D4 or Key.NumPad4 => PanelProveedores,
            Key.D5 or Key.NumPad5 => PanelOrdenes,
            _ => null,
        };
        // Any other Alt combination is reported as unhandled.
        if (panel is null) return false;
        await MostrarAsync(panel);
        return true;
    }

    /// <summary>
    /// Each call builds a brand-new panel, so switching panels drops the previous panel's filters.
    /// The reload runs after the view is already on screen.
    /// </summary>
    private async Task MostrarAsync(Func<(string, UIElement, Func<Task>)> crear)
    {
        var (subtitulo, vista, recargar) = crear();
        _subtitulo.Text = subtitulo;
        _contenido.Content = vista;
        _recargar = recargar;
        await recargar();
    }

    /// <summary>
    /// Checks the session for the "productos_editar" permission. On refusal it shows a message and
    /// returns false, so callers only have to return.
    /// </summary>
    private bool Puede()
    {
        if (Sesion.Puede("productos_editar")) return true;
        MessageBox.Show(Dueño, "Su usuario no puede registrar compras ni gastos.", Titulo);
        return false;
    }

    private async Task NuevaCompraAsync()
    {
        if (!Puede()) return;
        // When the dialog reports a saved purchase, the module switches to the purchases panel,
        // even if a different panel was open.
        if (await NuevaCompraDialog.MostrarAsync(Dueño)) await MostrarAsync(PanelCompras);
    }

    // --- Compras registradas ---------------------------------------------------
    private (string, UIElement, Func<Task>) PanelCompras()
    {
        // "Today" is taken from Lima local time, and the default range runs from 30 days before
        // today through today.
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        DatePicker desde = new() { SelectedDate = hoy.AddDays(-30), Width = 140 };
        DatePicker hasta = new() { SelectedDate = hoy, Width = 140 };
        var totales = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0) };
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Fecha", nameof(Compra.Fecha), 100);
        Piezas.Columna(grid, "Proveedor", nameof(Compra.Proveedor));
        // Columns whose binding path is a literal string, such as "Documento", "Pagado" and
        // "Saldo", bind to properties of the anonymous rows built in RecargarAsync rather than to
        // Compra itself.
        Piezas.Columna(grid, "Documento", "Documento", 150);
        Piezas.Columna(grid, "Total", nameof(Compra.Total), 100, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(grid, "Pagado", "Pagado", 100, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Saldo", "Saldo", 100, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Estado", "Estado", 100);
        Piezas.Columna(grid, "Vence", "Vence", 100);

        async Task RecargarAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioCompras(db, Sesion.Configuracion);
            // A cleared date picker falls back to today for that end of the range.
            DateOnly d = DateOnly.FromDateTime(desde.SelectedDate ?? hoy), h = DateOnly.FromDateTime(hasta.SelectedDate ?? hoy);
            List<Compra> compras = await servicio.ListarAsync(d, h);
            // Each purchase becomes a display row. Documento joins the document type's name with
            // serie-number, Saldo is forced to 0 for voided purchases, and Estado capitalises the
            // stored state, so "pagada" shows as "Pagada".
            grid.ItemsSource = compras.Select(c => new
            {
                c.Id, Fecha = c.Fecha.ToString("dd/MM/yyyy"), Proveedor = c.Proveedor.RazonSocial, Documento = $"{ServicioCompras.TiposDocumento.FirstOrDefault(t => t.Codigo == c.TipoComprobante).Nombre} {c.Serie}-{c.Numero}",
                c.Total, Pagado = c.MontoPagado, Saldo = c.EstadoPago == "anulada" ? 0 : c.Total - c.MontoPagado,
                Estado = char.ToUpper(c.EstadoPago[0]) + c.EstadoPago[1..],
                Vence = c.FechaVencimiento?.ToString("dd/MM/yyyy") ?? "",
            }).ToList();
            // The totals leave voided purchases out. For example, two live purchases of 100 with
            // 40 paid and of 50 fully paid give "2 compra(s)", a Total of 150 and Por pagar of 60.
            List<Compra> hechas = compras.Where(c => c.EstadoPago != "anulada").ToList();
            totales.Text = $"{hechas.Count} compra(s) · Total {ConfiguracionRegional.FormatearMonto(hechas.Sum(c => c.Total))} · Por pagar {ConfiguracionRegional.FormatearMonto(hechas.Sum(c => c.Total - c.MontoPagado))}";
        }

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE8A5", "Ver detalle / pagar", async (_, _) =>
            {
                // Rows are anonymous objects, so the Id is read through reflection. The pattern
                // also ends the action when nothing is selected.
                if (grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) is not long id) return;
                await CompraDetalleDialog.MostrarAsync(Dueño, id);
                await RecargarAsync();
            }, null, true),
            Piezas.Accion("\uE74D", "Anular compra", async (_, _) =>
            {
                if (grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) is not long id || !Puede()) return;
                // A null reply means the user cancelled, and nothing is voided.
                string? motivo = TextoDialog.Pedir(Dueño, "Anular compra", "Se sacará del inventario lo que ingresó.\nMotivo:");
                if (motivo is null) return;
                try
                {
                    await using var db = Sesion.NuevoContexto();
                    // The service receives the reason and the logged-in user's Id. The
                    // null-forgiving operator assumes a user is in the session.
                    await new ServicioCompras(db, Sesion.Configuracion).AnularAsync(id, motivo, Sesion.Usuario!.Id);
                }
                catch (InvalidOperationException ex) { MessageBox.Show(Dueño, ex.Message, "Anular compra", MessageBoxButton.OK, MessageBoxImage.Warning); }
                await RecargarAsync();
            }));

        // Every date change reloads at once, opening a new context each time.
        desde.SelectedDateChanged += async (_, _) => await RecargarAsync();
        hasta.SelectedDateChanged += async (_, _) => await RecargarAsync();
        grid.MouseDoubleClick += async (_, _) =>
        {
            // Double-clicking a row does the same as the "Ver detalle / pagar" button.
            if (grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) is long id)
            {
                await CompraDetalleDialog.MostrarAsync(Dueño, id);
                await RecargarAsync();
            }
        };

        var barra = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        barra.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(desde);
        barra.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(hasta);
        barra.Children.Add(totales);

        // The filter bar docks top and the actions dock bottom before the grid is added last, so
        // the grid fills the middle.
        var panel = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        panel.Children.Add(barra);
        DockPanel.SetDock(acciones, Dock.Bottom);
        panel.Children.Add(acciones);
        panel.Children.Add(grid);
        return ("COMPRAS", panel, RecargarAsync);
    }

    // --- Órdenes de compra (pedidos de reposición) ----------------------------
    private (string, UIElement, Func<Task>) PanelOrdenes()
    {
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        // Orders default to a wider window than purchases: the last 60 days up to today.
        DatePicker desde = new() { SelectedDate = hoy.AddDays(-60), Width = 140 };
        DatePicker hasta = new() { SelectedDate = hoy, Width = 140 };
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Orden", nameof(OrdenCompra.Numero), 110);
        Piezas.Columna(grid, "Fecha", nameof(OrdenCompra.Fecha), 100);
        Piezas.Columna(grid, "Proveedor", nameof(OrdenCompra.Proveedor));
        Piezas.Columna(grid, "Entrega", "Entrega", 100);
        Piezas.Columna(grid, "Productos", "Items", 90, derecha: true);
        Piezas.Columna(grid, "Total", nameof(OrdenCompra.Total), 110, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(grid, "Estado", nameof(OrdenCompra.Estado), 100);

        async Task RecargarAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioOrdenesCompra(db);
            List<OrdenCompra> ordenes = await servicio.ListarAsync(DateOnly.FromDateTime(desde.SelectedDate ?? hoy), DateOnly.FromDateTime(hasta.SelectedDate ?? hoy));
            // Items counts the order's detail lines. Proveedor and Entrega fall back to empty text
            // when missing.
            grid.ItemsSource = ordenes.Select(o => new
            {
                o.Id, Numero = o.NumeroTexto, Fecha = o.Fecha.ToString("dd/MM/yyyy"),
                Proveedor = o.Proveedor?.RazonSocial ?? "", Entrega = o.FechaEntrega?.ToString("dd/MM/yyyy") ?? "",
                Items = o.Detalles.Count, o.Total, Estado = EstadoOrdenCompra.Nombre(o.Estado),
            }).ToList();
        }

        // Yields null when no row is selected or when the row's Id is not a long.
        long? Seleccion() => grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) as long?;

        // Reloads the full order from a fresh context by its Id instead of using the display row,
        // so later checks see current data. With no selection it tells the user and returns null.
        async Task<OrdenCompra?> OrdenSeleccionada()
        {
            if (Seleccion() is not long id) { MessageBox.Show(Dueño, "Elija una orden.", Titulo); return null; }
            await using var db = Sesion.NuevoContexto();
            return await new ServicioOrdenesCompra(db).ObtenerAsync(id);
        }

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva orden", async (_, _) =>
            {
                // Passing null opens the dialog for a new order. The grid reloads only when the
                // dialog reports that it saved.
                if (Puede() && await OrdenCompraDialog.MostrarAsync(Dueño, null)) await RecargarAsync();
            }, null, true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) =>
            {
                OrdenCompra? orden = await OrdenSeleccionada();
                if (orden is null) return;
                // The state check runs before the permission check, so even a user without rights
                // is told that only pending orders can be edited.
                if (orden.Estado != EstadoOrdenCompra.Pendiente)
                {
                    MessageBox.Show(Dueño, "Solo se editan órdenes pendientes.", Titulo);
                    return;
                }
                if (Puede() && await OrdenCompraDialog.MostrarAsync(Dueño, orden)) await RecargarAsync();
            }),
            Piezas.Accion("\uE896", "Recibir mercadería (crear compra)", async (_, _) =>
            {
                OrdenCompra? orden = await OrdenSeleccionada();
                // In this action permission is checked before the order state, the reverse of the
                // Editar button.
                if (orden is null || !Puede()) return;
                if (orden.Estado != EstadoOrdenCompra.Pendiente)
                {
                    MessageBox.Show(Dueño, $"La orden está {EstadoOrdenCompra.Nombre(orden.Estado).ToLowerInvariant()}.", Titulo);
                    return;
                }
                // The purchase dialog receives the order to fill in. Afterwards only the orders
                // list reloads; the module stays on this panel.
                if (await NuevaCompraDialog.MostrarAsync(Dueño, orden)) await RecargarAsync();
            }),
            Piezas.Accion("\uE8A5", "PDF para el proveedor", async (_, _) =>
            {
                OrdenCompra? orden = await OrdenSeleccionada();
                if (orden is null) return;
                // Export needs no permission. The table header carries the company name and RUC
                // from the session configuration, and the file is named after the order number.
                await Exportador.GuardarAsync(Dueño,
                    ServicioOrdenesCompra.Tabla(orden, $"{Sesion.Configuracion.RazonSocial} · RUC {Sesion.Configuracion.Ruc}"),
                    excel: false, nombreArchivo: orden.NumeroTexto);
            }),
            Piezas.Accion("\uE74D", "Anular", async (_, _) =>
            {
                // Voiding uses the grid selection directly and does not load the order first, then
                // asks for confirmation.
                if (Seleccion() is not long id || !Puede()) return;
                if (MessageBox.Show(Dueño, "¿Anular la orden de compra?", Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try
                {
                    await using var db = Sesion.NuevoContexto();
                    await new ServicioOrdenesCompra(db).AnularAsync(id);
                }
                catch (InvalidOperationException ex) { MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning); }
                await RecargarAsync();
            }));

        desde.SelectedDateChanged += async (_, _) => await RecargarAsync();
        hasta.SelectedDateChanged += async (_, _) => await RecargarAsync();

        var barra = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        barra.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(desde);
        barra.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(hasta);
        barra.Children.Add(new TextBlock { Text = "   (las pendientes se muestran siempre)", Foreground = Ui.Recurso("TintaSuave"), VerticalAlignment = VerticalAlignment.Center });

        var panel = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        panel.Children.Add(barra);
        DockPanel.SetDock(acciones, Dock.Bottom);
        panel.Children.Add(acciones);
        panel.Children.Add(grid);
        return ("ÓRDENES DE COMPRA", panel, RecargarAsync);
    }

    // --- Cuentas por pagar -----------------------------------------------------
    private (string, UIElement, Func<Task>) PanelCuentasPorPagar()
    {
        // This panel has no date filter and lists every account that the service returns.
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Proveedor", nameof(CuentaPorPagar.Proveedor));
        Piezas.Columna(grid, "Documento", nameof(CuentaPorPagar.Documento), 150);
        Piezas.Columna(grid, "Fecha", nameof(CuentaPorPagar.Fecha), 100, "dd/MM/yyyy");
        Piezas.Columna(grid, "Vence", nameof(CuentaPorPagar.Vence), 100, "dd/MM/yyyy");
        Piezas.Columna(grid, "Total", nameof(CuentaPorPagar.Total), 100, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Pagado", nameof(CuentaPorPagar.Pagado), 100, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Saldo", nameof(CuentaPorPagar.Saldo), 110, "#,##0.00", derecha: true, negrita: true);

        var resumen = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };

        async Task RecargarAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioCompras(db, Sesion.Configuracion);
            List<CuentaPorPagar> cuentas = await servicio.CuentasPorPagarAsync();
            // The service's CuentaPorPagar objects are bound directly, so SelectedItem can be
            // pattern-matched to that type below.
            grid.ItemsSource = cuentas;
            DateOnly hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
            // An account counts as overdue when DiasVencida is positive for today's Lima date. For
            // example, balances of 100, 50 and 30 owed to two suppliers, with only the 50 overdue,
            // read "Por pagar 180 a 2 proveedor(es) · ⚠ 1 vencida(s) por 50".
            List<CuentaPorPagar> vencidas = cuentas.Where(c => c.DiasVencida(hoy) > 0).ToList();
            resumen.Text = $"Por pagar {ConfiguracionRegional.FormatearMonto(cuentas.Sum(c => c.Saldo))} a {cuentas.Select(c => c.Proveedor).Distinct().Count()} proveedor(es)"
                         + (vencidas.Count > 0 ? $" · ⚠ {vencidas.Count} vencida(s) por {ConfiguracionRegional.FormatearMonto(vencidas.Sum(c => c.Saldo))}" : "");
            // The summary turns to the alert colour whenever at least one account is overdue.
            resumen.Foreground = vencidas.Count > 0 ? Ui.Recurso("Alerta") : Ui.Recurso("Tinta");
        }

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE8C7", "Pagar", async (_, _) =>
            {
                // Paying happens inside the purchase detail dialog, which is opened by the
                // account's CompraId.
                if (grid.SelectedItem is not CuentaPorPagar c) return;
                await CompraDetalleDialog.MostrarAsync(Dueño, c.CompraId);
                await RecargarAsync();
            }, null, true));

        grid.MouseDoubleClick += async (_, _) =>
        {
            if (grid.SelectedItem is not CuentaPorPagar c) return;
            await CompraDetalleDialog.MostrarAsync(Dueño, c.CompraId);
            await RecargarAsync();
        };

        var panel = new DockPanel();
        DockPanel.SetDock(resumen, Dock.Top);
        panel.Children.Add(resumen);
        DockPanel.SetDock(acciones, Dock.Bottom);
        panel.Children.Add(acciones);
        panel.Children.Add(grid);
        return ("CUENTAS POR PAGAR", panel, RecargarAsync);
    }

    // --- Gastos del negocio ----------------------------------------------------
    private (string, UIElement, Func<Task>) PanelGastos()
    {
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        // Expenses default to the first day of the current month through today.
        DatePicker desde = new() { SelectedDate = new DateTime(hoy.Year, hoy.Month, 1), Width = 140 };
        DatePicker hasta = new() { SelectedDate = hoy, Width = 140 };
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Fecha", nameof(Gasto.Fecha), 100);
        Piezas.Columna(grid, "Categoría", nameof(Gasto.Categoria), 170);
        Piezas.Columna(grid, "Descripción", nameof(Gasto.Descripcion));
        // The "Pago" column is filled from the display row built in RecargarAsync.
        Piezas.Columna(grid, "Pago", "Pago", 150);
        Piezas.Columna(grid, "Comprobante", nameof(Gasto.ComprobanteAdjunto), 130);
        Piezas.Columna(grid, "Monto", nameof(Gasto.Monto), 100, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(grid, "Estado", "Estado", 90);

        var categorias = Piezas.Tabla(26, 13);
        Piezas.Columna(categorias, "Categoría", nameof(GastoPorCategoria.Categoria));
        Piezas.Columna(categorias, "Total", nameof(GastoPorCategoria.Total), 100, "#,##0.00", derecha: true, negrita: true);
        categorias.Width = 300;
        categorias.Margin = new Thickness(12, 0, 0, 0);

        var total = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };

        async Task RecargarAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioCompras(db, Sesion.Configuracion);
            DateOnly d = DateOnly.FromDateTime(desde.SelectedDate ?? hoy), h = DateOnly.FromDateTime(hasta.SelectedDate ?? hoy);
            List<Gasto> gastos = await servicio.GastosAsync(d, h);
            // Pago names the payment medium and adds " (caja)" when the expense is tied to a cash
            // session. Voided expenses stay in the list, marked in Estado.
            grid.ItemsSource = gastos.Select(g => new { g.Id, Fecha = g.Fecha.ToString("dd/MM/yyyy"), g.Categoria, g.Descripcion, g.ComprobanteAdjunto, g.Monto,
                Pago = GeneradorTicket.NombreMedio(g.Medio) + (g.CajaSesionId.HasValue ? " (caja)" : ""), Estado = g.Anulado ? "Anulado" : "" }).ToList();
            // Category totals come from a second service query over the same range.
            List<GastoPorCategoria> porCategoria = await servicio.GastosPorCategoriaAsync(d, h);
            categorias.ItemsSource = porCategoria;
            // The headline total is the sum of those category totals, not of the Monto column in
            // the grid.
            total.Text = "Total de gastos: " + ConfiguracionRegional.FormatearMonto(porCategoria.Sum(c => c.Total));
        }

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nuevo gasto", async (_, _) =>
            {
                // GastoDialog is synchronous. A non-null result means an expense was saved and the
                // list needs reloading.
                if (Puede() && GastoDialog.Mostrar(Dueño) is not null) await RecargarAsync();
            }, null, true),
            Piezas.Accion("\uE74D", "Anular gasto", async (_, _) =>
            {
                long? id = grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) as long?;
                if (id is null || !Puede()) return;
                if (MessageBox.Show(Dueño, "¿Anular el gasto seleccionado? Si salió de caja, el dinero vuelve a entrar.",
                    "Anular gasto", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                try
                {
                    await using var db = Sesion.NuevoContexto();
                    // The current cash session Id and user Id go to the service, and the
                    // confirmation text says money taken from the till goes back in.
                    await new ServicioCompras(db, Sesion.Configuracion).AnularGastoAsync(id.Value, Sesion.CajaSesionId, Sesion.Usuario!.Id);
                }
                catch (InvalidOperationException ex) { MessageBox.Show(Dueño, ex.Message, "Anular gasto"); }
                await RecargarAsync();
            }));

        desde.SelectedDateChanged += async (_, _) => await RecargarAsync();
        hasta.SelectedDateChanged += async (_, _) => await RecargarAsync();

        var barra = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        barra.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(desde);
        barra.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(hasta);
        barra.Children.Add(total);

        var panel = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top); panel.Children.Add(barra);
        DockPanel.SetDock(acciones, Dock.Bottom); panel.Children.Add(acciones);
        // The category table docks right before the grid is added, so the grid takes the remaining
        // width.
        DockPanel.SetDock(categorias, Dock.Right); panel.Children.Add(categorias);
        panel.Children.Add(grid);
        return ("GASTOS", panel, RecargarAsync);
    }

    // --- Proveedores -----------------------------------------------------------
    private (string, UIElement, Func<Task>) PanelProveedores()
    {
        var busqueda = new TextBox { FontSize = 15, Width = 320 };
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "RUC", nameof(Proveedor.Ruc), 130);
        Piezas.Columna(grid, "Razón social", nameof(Proveedor.RazonSocial));
        Piezas.Columna(grid, "Contacto", nameof(Proveedor.Contacto), 150);
        Piezas.Columna(grid, "Teléfono", nameof(Proveedor.Telefono), 120);
        Piezas.Columna(grid, "Días de crédito", nameof(Proveedor.DiasCredito), 120, derecha: true);

        async Task AbrirAsync(Proveedor? p)
        {
            if (!Puede()) return;
            // A new Proveedor instance opens the dialog in create mode. The list reloads only when
            // the dialog returns a result.
            if (ProveedorDialog.Mostrar(Dueño, p ?? new Proveedor()) is not null) await RecargarAsync();
        }

        async Task RecargarAsync()
        {
            await using var db = Sesion.NuevoContexto();
            // Proveedor entities are bound directly, which lets the Modificar and double-click
            // handlers match SelectedItem as Proveedor.
            grid.ItemsSource = await new ServicioCompras(db, Sesion.Configuracion).ProveedoresAsync(busqueda.Text);
        }

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nuevo proveedor", async (_, _) => await AbrirAsync(null), null, true),
            Piezas.Accion("\uE70F", "Modificar", async (_, _) => { if (grid.SelectedItem is Proveedor p) await AbrirAsync(p); }));

        // Each keystroke reruns the search with a new context, and the text is passed as typed,
        // empty included.
        busqueda.TextChanged += async (_, _) => await RecargarAsync();
        grid.MouseDoubleClick += async (_, _) => { if (grid.SelectedItem is Proveedor p) await AbrirAsync(p); };

        var barra = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        barra.Children.Add(new TextBlock { Text = "Buscar RUC o nombre: ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(busqueda);

        var panel = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top); panel.Children.Add(barra);
        DockPanel.SetDock(acciones, Dock.Bottom); panel.Children.Add(acciones);
        panel.Children.Add(grid);
        return ("PROVEEDORES", panel, RecargarAsync);
    }
}
