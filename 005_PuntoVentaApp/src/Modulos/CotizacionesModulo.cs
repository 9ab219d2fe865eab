/*
 * A WPF screen that lists saved quotes and orders and acts on the one selected in the grid. The
 * date, state and search controls reload through RecargarAsync. The type comes from outside
 * through FiltrarTipoAsync. CargarAsync reads _tipo and _porEntregar to choose between the
 * filtered list and the orders-to-deliver list. Each load opens its own database context, wraps
 * every Cotizacion in a Fila row and rewrites the summary line. Toolbar buttons and the keys in
 * TeclaAsync call the same action methods, and selling or creating hands control to
 * PrincipalWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Cotizaciones y pedidos guardados desde la caja (Ctrl+G): se listan por periodo, tipo, estado y
/// texto; se imprimen, se envían por WhatsApp, se anulan o se pasan a la caja para venderlos.
/// </summary>
public sealed class CotizacionesModulo : UserControl, IModulo
{
    private const string ColorModulo = "#155C7A";

    private readonly DataGrid _grid = Piezas.Tabla(30, 14);
    private readonly DatePicker _desde = new() { Width = 130 };
    private readonly DatePicker _hasta = new() { Width = 130 };
    private readonly TextBox _buscar = new() { Width = 220, FontSize = 14 };
    /// <summary>
    /// Each item is a Tuple&lt;string?, string&gt;. Item1 is the state code sent to ListarAsync as
    /// SelectedValue, and Item2 is the name shown in the list.
    /// </summary>
    private readonly ComboBox _estado = new() { Width = 130, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
    /// <summary>
    /// Set through the out parameter of Piezas.Banda in the constructor; CargarAsync rewrites its
    /// text for each view.
    /// </summary>
    private readonly TextBlock _titulo;
    private readonly TextBlock _resumen = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };

    /// <summary>0 = todos, 1 = cotizaciones, 2 = pedidos (el menú lo fija con <see cref="FiltrarTipoAsync"/>).</summary>
    private int _tipo;
    /// <summary>Con true se listan solo los pedidos abiertos cuya entrega ya llegó o pasó.</summary>
    private bool _porEntregar;

    public CotizacionesModulo()
    {
        var raiz = new DockPanel();
        var banda = Piezas.Banda("COTIZACIONES Y PEDIDOS", ColorModulo, out _titulo);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        // The shortcut text on each button matches a key that TeclaAsync handles, so both paths
        // reach the same method.
        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE7BF", "Vender en caja", async (_, _) => await VenderAsync(), "ENTER", primario: true),
            Piezas.Accion("\uE710", "Nueva (desde la caja)", async (_, _) => await NuevaAsync(), "INS"),
            Piezas.Accion("\uE749", "Imprimir", async (_, _) => await ImprimirAsync(), "CTRL+P"),
            Piezas.Accion("\uE8BD", "WhatsApp", async (_, _) => await WhatsAppAsync(), "CTRL+W"),
            Piezas.Accion("\uE823", "Pedidos por entregar", async (_, _) => await PorEntregarAsync(), "CTRL+E"),
            Piezas.Accion("\uE74D", "Anular", async (_, _) => await AnularAsync(), "SUPR"));
        DockPanel.SetDock(acciones, Dock.Top);
        raiz.Children.Add(acciones);

        // The default period is the last 30 days up to today in Lima time. For example, 10 May
        // gives 10 April to 10 May.
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        _desde.SelectedDate = hoy.AddDays(-30);
        _hasta.SelectedDate = hoy;
        _estado.Items.Add(Tuple.Create<string?, string>(null, "Todos"));
        _estado.Items.Add(Tuple.Create<string?, string>(EstadoCotizacion.Abierta, EstadoCotizacion.Nombre(EstadoCotizacion.Abierta)));
        _estado.Items.Add(Tuple.Create<string?, string>(EstadoCotizacion.Vendida, EstadoCotizacion.Nombre(EstadoCotizacion.Vendida)));
        _estado.Items.Add(Tuple.Create<string?, string>(EstadoCotizacion.Anulada, EstadoCotizacion.Nombre(EstadoCotizacion.Anulada)));
        _estado.SelectedIndex = 0;

        var filtros = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 14, 8) };
        filtros.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_desde);
        filtros.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_hasta);
        filtros.Children.Add(new TextBlock { Text = "   Estado ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_estado);
        filtros.Children.Add(new TextBlock { Text = "   Buscar ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_buscar);
        filtros.Children.Add(_resumen);
        DockPanel.SetDock(filtros, Dock.Top);
        raiz.Children.Add(filtros);

        // The column bindings use nameof on Fila, so renaming a Fila property keeps them in step.
        Piezas.Columna(_grid, "Número", nameof(Fila.Numero), 110, negrita: true);
        Piezas.Columna(_grid, "Tipo", nameof(Fila.Tipo), 95);
        Piezas.Columna(_grid, "Fecha", nameof(Fila.Fecha), 120, "dd/MM/yy HH:mm");
        Piezas.Columna(_grid, "Cliente", nameof(Fila.Cliente), 0);
        Piezas.Columna(_grid, "Celular", nameof(Fila.Celular), 110);
        Piezas.Columna(_grid, "Entrega / validez", nameof(Fila.Plazo), 140);
        Piezas.Columna(_grid, "Total", nameof(Fila.Total), 100, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Estado", nameof(Fila.Estado), 95);
        Piezas.Columna(_grid, "Usuario", nameof(Fila.Usuario), 110);
        raiz.Children.Add(new Border { Margin = new Thickness(14, 0, 14, 14), Child = _grid });
        Content = raiz;

        // Attached after the defaults are set, so building the screen triggers no load.
        _desde.SelectedDateChanged += async (_, _) => await RecargarAsync();
        _hasta.SelectedDateChanged += async (_, _) => await RecargarAsync();
        _estado.SelectionChanged += async (_, _) => await RecargarAsync();
        _buscar.TextChanged += async (_, _) => await RecargarAsync();
        // A double-click sells the row, the same as Enter outside the search box.
        _grid.MouseDoubleClick += async (_, _) => await VenderAsync();
    }

    public string Titulo => "Cotizaciones y pedidos";
    /// <summary>
    /// Window.GetWindow gives null while the control is not inside a window, and the ! hides that.
    /// The actions therefore assume the module is on screen.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;
    /// <summary>
    /// Null when no row is selected; every action that uses it returns early in that case.
    /// </summary>
    private Cotizacion? Seleccion => (_grid.SelectedItem as Fila)?.C;

    /// <summary>
    /// Showing the module reloads without resetting _porEntregar, so a "to deliver" view is still
    /// in place if the module is shown again.
    /// </summary>
    public Task AlMostrarAsync() => CargarAsync();

    /// <summary>Lista solo un tipo: 0 todos, 1 cotizaciones, 2 pedidos.</summary>
    public Task FiltrarTipoAsync(int tipo)
    {
        _tipo = tipo;
        // Picking a type from the menu also leaves the "to deliver" view.
        _porEntregar = false;
        return CargarAsync();
    }

    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // HasFlag only tests for Control, so Ctrl+Shift+P still counts as Ctrl+P.
        bool ctrl = mod.HasFlag(ModifierKeys.Control);
        switch (tecla)
        {
            // Enter inside the search box stays there; elsewhere it sells the selected row.
            case Key.Enter when !_buscar.IsKeyboardFocusWithin: await VenderAsync(); return true;
            case Key.Insert: await NuevaAsync(); return true;
            // Delete is guarded like Enter, so inside the search box it erases text instead of
            // voiding the selected document.
            case Key.Delete when !_buscar.IsKeyboardFocusWithin: await AnularAsync(); return true;
            case Key.P when ctrl: await ImprimirAsync(); return true;
            case Key.W when ctrl: await WhatsAppAsync(); return true;
            case Key.E when ctrl: await PorEntregarAsync(); return true;
            // Up and Down have no focus guard, so they move the grid selection even while typing
            // in the search box.
            case Key.Up: Piezas.Mover(_grid, -1); return true;
            case Key.Down: Piezas.Mover(_grid, 1); return true;
        }
        // Any other key is reported as not handled.
        return false;
    }

    private Task RecargarAsync()
    {
        // A filter change goes back from the "to deliver" list to the normal list. Changes made
        // while the module is not on screen are loaded when it is shown.
        _porEntregar = false;
        return IsLoaded ? CargarAsync() : Task.CompletedTask;
    }

    private async Task CargarAsync()
    {
        // _tipo 1 and 2 map to TipoCotizacion codes; 0 or any other value gives null, meaning no
        // type filter.
        string? tipo = _tipo switch { 1 => TipoCotizacion.Cotizacion, 2 => TipoCotizacion.Pedido, _ => null };
        _titulo.Text = _porEntregar ? "Pedidos por entregar"
            : _tipo switch { 1 => "Cotizaciones", 2 => "Pedidos", _ => "Cotizaciones y pedidos" };
        // When a DatePicker is cleared, today stands in for that bound. For example, clearing
        // "desde" lists from today up to "hasta".
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        List<Cotizacion> lista;
        // The context lives only for the query, and the block ends before the grid is filled.
        await using (var db = Sesion.NuevoContexto())
        {
            var servicio = new ServicioCotizaciones(db);
            // The "to deliver" list takes only today's date. The period, state, search text and
            // _tipo are all ignored there.
            lista = _porEntregar
                ? await servicio.PedidosPorEntregarAsync(hoy)
                : await servicio.ListarAsync(tipo, _estado.SelectedValue as string, _buscar.Text,
                    DateOnly.FromDateTime(_desde.SelectedDate ?? hoy.ToDateTime(TimeOnly.MinValue)),
                    DateOnly.FromDateTime(_hasta.SelectedDate ?? hoy.ToDateTime(TimeOnly.MinValue)));
        }
        _grid.ItemsSource = lista.Select(c => new Fila(c)).ToList();
        var abiertas = lista.Where(c => c.Estado == EstadoCotizacion.Abierta).ToList();
        // All listed documents are counted, but only open ones are summed. For example, 5 listed,
        // 2 of them open with totals of 120 and 80, gives "5 documento(s) · abiertos 2 por"
        // followed by 200 formatted as a sum.
        _resumen.Text = $"{lista.Count} documento(s) · abiertos {abiertas.Count} por {ConfiguracionRegional.FormatearMonto(abiertas.Sum(c => c.Total))}";
        // After a reload with rows and no selection, the first row is selected, so Enter and the
        // actions have a target.
        if (_grid.Items.Count > 0 && _grid.SelectedIndex < 0) _grid.SelectedIndex = 0;
    }

    private async Task PorEntregarAsync()
    {
        // Any later filter change clears this through RecargarAsync.
        _porEntregar = true;
        await CargarAsync();
    }

    /// <summary>Una cotización o pedido abierto se carga en la caja para cobrarlo como venta.</summary>
    private async Task VenderAsync()
    {
        if (Seleccion is not { } c) return;
        if (c.Estado != EstadoCotizacion.Abierta)
        {
            // The state name is lowercased in the regional culture to fit the sentence.
            MessageBox.Show(Dueño, $"{c.NumeroTexto} está {EstadoCotizacion.Nombre(c.Estado).ToLower(ConfiguracionRegional.Cultura)}: solo se venden las abiertas.", Titulo);
            return;
        }
        // With an owner other than PrincipalWindow, nothing happens.
        if (Dueño is PrincipalWindow principal) await principal.VenderCotizacionAsync(c.Id);
    }

    /// <summary>Las cotizaciones nacen del ticket de la caja: se abre la caja y allí Ctrl+G las guarda.</summary>
    private async Task NuevaAsync()
    {
        if (Dueño is not PrincipalWindow principal) return;
        MessageBox.Show(Dueño, "Arme el ticket en la caja y guárdelo como cotización o pedido con Ctrl+G.", Titulo);
        // "ventas.pos" is the route key given to NavegarAsync to open the cash register.
        await principal.NavegarAsync("ventas.pos");
    }

    private async Task ImprimirAsync()
    {
        // Printing does not reload the list, unlike WhatsApp and Anular.
        if (Seleccion is { } c) await CotizacionAcciones.ImprimirAsync(Dueño, c.Id);
    }

    private async Task WhatsAppAsync()
    {
        if (Seleccion is not { } c) return;
        await CotizacionAcciones.WhatsAppAsync(Dueño, c.Id);
        // The list is reloaded after sending.
        await CargarAsync();
    }

    private async Task AnularAsync()
    {
        if (Seleccion is not { } c) return;
        // No is the default button, so Enter on the dialog does not void; any answer but Yes
        // cancels.
        if (MessageBox.Show(Dueño, $"¿Anular {c.NumeroTexto} de {c.ClienteNombre}?", Titulo,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            await using var db = Sesion.NuevoContexto();
            // Sesion.Usuario! assumes someone is logged in.
            await new ServicioCotizaciones(db).AnularAsync(c.Id, Sesion.Usuario!.Id);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the service is shown as a warning and the list is
            // still reloaded. Other exceptions propagate and skip the reload.
            MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await CargarAsync();
    }

    /// <summary>
    /// A row wrapper for the grid. Its text properties turn null into "", so those cells show
    /// blank.
    /// </summary>
    private sealed record Fila(Cotizacion C)
    {
        public string Numero => C.NumeroTexto;
        public string Tipo => TipoCotizacion.Nombre(C.Tipo);
        public DateTime Fecha => C.Fecha;
        public string Cliente => C.ClienteNombre ?? "";
        public string Celular => C.ClienteTelefono ?? "";
        /// <summary>Orders show the delivery time; quotes show how long their prices hold.</summary>
        public string Plazo => C.Tipo == TipoCotizacion.Pedido
            ? C.FechaEntrega?.ToString("ddd dd/MM HH:mm", ConfiguracionRegional.Cultura) ?? ""
            : C.ValidaHasta is { } v ? "hasta " + v.ToString("dd/MM/yyyy", ConfiguracionRegional.Cultura) : "";
        public decimal Total => C.Total;
        public string Estado => EstadoCotizacion.Nombre(C.Estado);
        /// <summary>
        /// Blank when the Cotizacion has no Usuario.
        /// </summary>
        public string Usuario => C.Usuario?.Nombre ?? "";
    }
}
