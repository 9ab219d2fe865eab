/*
 * Shows the business's money accounts with their balances, a ledger per account over a date range,
 * and a cash flow split by category. It also lets the user create or edit accounts, record manual
 * income or expense, move money between accounts, and void manual entries. The constructor builds
 * a fixed header, action bar and filter bar once, and later only the inner content control is
 * swapped. The field _vista remembers which of the three views is current, so date changes, saved
 * dialogs and voids refresh by calling it again. Each view rebuilds _tabla, the report the Excel
 * action exports, and each database call opens its own context from Sesion and disposes it when
 * done.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Finanzas: las cuentas donde cae la plata (caja, bancos, wallets de cobranza, tarjetas) y su saldo
/// al día; los movimientos de cada una, los ingresos o egresos que no nacen de una venta/compra/gasto
/// y las transferencias entre cuentas; y el flujo de caja por categoría. Honestidad contable: ventas,
/// cobranzas, compras, gastos e incluso el cierre de caja ya existen en el sistema y aparecen aquí una
/// sola vez — esta vista solo registra lo que ningún otro módulo registraría.
/// </summary>
public sealed class FinanzasModulo : UserControl, IModulo
{
    /// <summary>
    /// Accent color passed to the header band at the top of the module.
    /// </summary>
    private const string ColorModulo = "#155C7A";
    /// <summary>
    /// Host for whichever view is active; each view method replaces its Content with a freshly
    /// built panel.
    /// </summary>
    private readonly ContentControl _contenido;
    private readonly TextBlock _subtitulo;
    private readonly DatePicker _desde = new() { Width = 130 };
    private readonly DatePicker _hasta = new() { Width = 130 };
    private readonly ComboBox _cuenta = new() { Width = 220, DisplayMemberPath = "Nombre", Margin = new Thickness(0, 0, 12, 0) };
    /// <summary>
    /// Holds SaldosAsync, MovimientosAsync or FlujoAsync. Comparisons such as _vista ==
    /// MovimientosAsync work because two delegates to the same instance method on the same object
    /// compare equal.
    /// </summary>
    private Func<Task> _vista;
    /// <summary>
    /// Report behind the Excel action. It is set to null when the movements view has no account,
    /// and the Excel action then does nothing.
    /// </summary>
    private TablaReporte? _tabla;
    /// <summary>
    /// Ledger of the account last loaded by MovimientosAsync, including its opening, closing and
    /// summed figures.
    /// </summary>
    private LibroCuenta? _libro;
    /// <summary>
    /// Assigned only in MovimientosAsync; AnularAsync reads the selected ledger line from this
    /// grid.
    /// </summary>
    private DataGrid? _gridLibro;
    /// <summary>
    /// True while RecargarCuentasAsync refills the account combo, so the SelectionChanged handler
    /// ignores selection changes made by code and does not reload.
    /// </summary>
    private bool _cargando;

    public string Titulo => "Finanzas";
    /// <summary>
    /// Owner for message boxes and dialogs; the null-forgiving operator assumes the control is
    /// already inside a window when these open.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;
    /// <summary>
    /// When the picker is cleared, the range falls back to today. Hasta also serves as the cut-off
    /// date for the balances view.
    /// </summary>
    private DateOnly Desde => DateOnly.FromDateTime(_desde.SelectedDate ?? DateTime.Today);
    private DateOnly Hasta => DateOnly.FromDateTime(_hasta.SelectedDate ?? DateTime.Today);

    public FinanzasModulo()
    {
        _contenido = new ContentControl { Margin = new Thickness(14, 4, 14, 14) };
        _subtitulo = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Recurso("TintaSecundaria"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Balances is the starting view, so the first AlMostrarAsync shows account balances.
        _vista = SaldosAsync;

        var raiz = new DockPanel();
        // The band's out value is discarded; only the band itself is docked.
        var banda = Piezas.Banda("FINANZAS", ColorModulo, out _, null);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        // Each button goes through the same methods as the keyboard shortcuts handled in
        // TeclaAsync. Excel exports the current view's _tabla and does nothing while it is null.
        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE8C7", "Cuentas y saldos", async (_, _) => await MostrarAsync(SaldosAsync), tecla: "ALT+1", primario: true),
            Piezas.Accion("\uE8FD", "Movimientos", async (_, _) => await MostrarAsync(MovimientosAsync), tecla: "ALT+2"),
            Piezas.Accion("\uE9D9", "Flujo de caja", async (_, _) => await MostrarAsync(FlujoAsync), tecla: "ALT+3"),
            Piezas.Accion("\uE896", "Ingreso", async (_, _) => await MovimientoManualAsync("ingreso"), tecla: "CTRL+I"),
            Piezas.Accion("\uE898", "Egreso", async (_, _) => await MovimientoManualAsync("egreso"), tecla: "CTRL+E"),
            Piezas.Accion("\uE8AB", "Transferencia", async (_, _) => await TransferenciaAsync(), tecla: "CTRL+T"),
            Piezas.Accion("\uE74E", "Excel", async (_, _) => { if (_tabla is not null) await Exportador.GuardarAsync(Dueño, _tabla, excel: true); }));
        DockPanel.SetDock(acciones, Dock.Top);
        raiz.Children.Add(acciones);

        // Default range runs from the first of the current month to today, using Lima time. For
        // example, on the 17th the range is the 1st to the 17th.
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        // The date handlers are attached further down, so setting these initial dates does not
        // trigger a load.
        _desde.SelectedDate = new DateTime(hoy.Year, hoy.Month, 1);
        _hasta.SelectedDate = hoy;
        var barra = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 2, 14, 6) };
        barra.Children.Add(_subtitulo);
        barra.Children.Add(new Border { Width = 24 });
        barra.Children.Add(_cuenta);
        barra.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(_desde);
        barra.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        barra.Children.Add(_hasta);
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);

        raiz.Children.Add(_contenido);
        Content = raiz;

        // Changing either date reloads the current view through MostrarAsync, which checks the
        // permission again.
        _desde.SelectedDateChanged += async (_, _) => { if (!_cargando) await MostrarAsync(_vista); };
        _hasta.SelectedDateChanged += async (_, _) => { if (!_cargando) await MostrarAsync(_vista); };
        // A new account selection matters only in the movements view. Here _vista is called
        // directly, without the permission check in MostrarAsync.
        _cuenta.SelectionChanged += async (_, _) => { if (!_cargando && _vista == MovimientosAsync) await _vista(); };
    }

    /// <summary>
    /// The permission is checked on every showing. Without it, the content is replaced by a message
    /// and no data is loaded.
    /// </summary>
    public Task AlMostrarAsync()
        => Sesion.Puede("reportes_ver") ? _vista() : SinPermiso();

    private Task SinPermiso()
    {
        _contenido.Content = new TextBlock
        {
            Text = "Su usuario no tiene permiso para ver finanzas.",
            FontSize = 18,
            Margin = new Thickness(10),
        };
        return Task.CompletedTask;
    }

    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (mod.HasFlag(ModifierKeys.Alt))
        {
            Func<Task>? vista = tecla switch
            {
                Key.D1 or Key.NumPad1 => SaldosAsync,
                Key.D2 or Key.NumPad2 => MovimientosAsync,
                Key.D3 or Key.NumPad3 => FlujoAsync,
                _ => null,
            };
            if (vista is null) return false;
            await MostrarAsync(vista);
            return true;
        }

        if (mod.HasFlag(ModifierKeys.Control))
        {
            switch (tecla)
            {
                case Key.I: await MovimientoManualAsync("ingreso"); return true;
                case Key.E: await MovimientoManualAsync("egreso"); return true;
                case Key.T: await TransferenciaAsync(); return true;
                default: return false;
            }
        }

        // Plain Insert and Delete depend on the current view: Insert adds an account only in
        // balances, and Delete voids only in movements. Otherwise the key is left for the caller.
        switch (tecla)
        {
            case Key.Insert when _vista == SaldosAsync: await EditarCuentaAsync(null); return true;
            case Key.Delete when _vista == MovimientosAsync: await AnularAsync(); return true;
        }
        return false;
    }

    /// <summary>
    /// The permission is checked before _vista changes, so a denied user keeps the previous view
    /// stored. The new view is stored before it runs, so any refresh it triggers reloads that view.
    /// </summary>
    private async Task MostrarAsync(Func<Task> vista)
    {
        if (!Sesion.Puede("reportes_ver"))
        {
            await SinPermiso();
            return;
        }
        _vista = vista;
        await vista();
    }

    /// <summary>
    /// The combo's previous selection is restored by Id, because the freshly loaded list holds new
    /// objects. If that Id is gone it falls back to the first account, and to null when the list is
    /// empty. Setting ItemsSource and SelectedItem fires SelectionChanged, which _cargando
    /// suppresses.
    /// </summary>
    private async Task<List<CuentaFinanciera>> RecargarCuentasAsync()
    {
        await using var db = Sesion.NuevoContexto();
        var cuentas = await new ServicioFinanzas(db).CuentasAsync();
        var elegida = (_cuenta.SelectedItem as CuentaFinanciera)?.Id;
        _cargando = true;
        _cuenta.ItemsSource = cuentas;
        _cuenta.SelectedItem = cuentas.FirstOrDefault(c => c.Id == elegida) ?? cuentas.FirstOrDefault();
        _cargando = false;
        return cuentas;
    }

    private async Task SaldosAsync()
    {
        _subtitulo.Text = "Cuentas y saldos al día";
        _cuenta.Visibility = Visibility.Collapsed;
        // The combo is reloaded even though it is hidden here, so the movements view and the
        // manual-entry dialogs see accounts created from this screen.
        await RecargarCuentasAsync(); // una cuenta nueva aparece también en el selector de movimientos

        await using var db = Sesion.NuevoContexto();
        // Balances are computed as of the Hasta date; Desde does not affect this view.
        var saldos = await new ServicioFinanzas(db).SaldosAsync(Hasta);
        // Generation timestamp shown in the exported report subtitle.
        var al = ConfiguracionRegional.AhoraLima();

        var dock = new DockPanel();

        // Un saldo por tipo de cuenta y, al final, el total.
        var tarjetas = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var (tipo, nombre) in TipoCuentaFinanciera.Todos)
        {
            tarjetas.Children.Add(Piezas.Tarjeta(nombre, out var txt));
            txt.Text = ConfiguracionRegional.FormatearMonto(saldos.Where(s => s.Cuenta.Tipo == tipo).Sum(s => s.Saldo));
        }
        tarjetas.Children.Add(Piezas.Tarjeta("Total disponible", out var total, "#177A45"));
        total.Text = ConfiguracionRegional.FormatearMonto(saldos.Sum(s => s.Saldo));
        DockPanel.SetDock(tarjetas, Dock.Top);
        dock.Children.Add(tarjetas);

        // Anonymous row per balance. Tipo holds the display name, and Desde is converted to
        // DateTime so the grid can format it. The Cuenta object rides along so double-click and
        // Editar can get the entity back.
        var filas = saldos.Select(s => new
        {
            s.Cuenta.Id,
            s.Cuenta.Nombre,
            Tipo = TipoCuentaFinanciera.Nombre(s.Cuenta.Tipo),
            Banco = s.Cuenta.Banco ?? "",
            Numero = s.Cuenta.Numero ?? "",
            Medios = string.Join(", ", s.Cuenta.Medios.Select(GeneradorTicket.NombreMedio)),
            Desde = s.Cuenta.FechaSaldoInicial.ToDateTime(TimeOnly.MinValue),
            s.Saldo,
            Cuenta = s.Cuenta,
        }).ToList();

        var grid = Piezas.Tabla(34);
        // The bindings use nameof on CuentaFinanciera, but they resolve against the anonymous
        // rows, whose Nombre, Tipo, Banco and Numero properties share those names. Tipo therefore
        // shows the display name, not the stored code.
        Piezas.Columna(grid, "Cuenta", nameof(CuentaFinanciera.Nombre), ancho: 0);
        Piezas.Columna(grid, "Tipo", nameof(CuentaFinanciera.Tipo), ancho: 170);
        Piezas.Columna(grid, "Banco", nameof(CuentaFinanciera.Banco), ancho: 130);
        Piezas.Columna(grid, "Número", nameof(CuentaFinanciera.Numero), ancho: 170);
        Piezas.Columna(grid, "Medios de pago", "Medios", ancho: 220);
        Piezas.Columna(grid, "Desde", "Desde", formato: "dd/MM/yyyy", ancho: 95);
        Piezas.Columna(grid, "Saldo", "Saldo", ancho: 120, formato: "#,##0.00", derecha: true, negrita: true);
        grid.ItemsSource = filas;
        grid.MouseDoubleClick += async (_, _) =>
        {
            // El doble clic abre la ficha.
            if (grid.SelectedItem is null) return;
            // The rows are anonymous, so the account is read by reflection. The property name
            // "Cuenta" here must stay the same as in the projection above, or GetProperty returns
            // null and the ! throws.
            await EditarCuentaAsync((CuentaFinanciera)grid.SelectedItem.GetType().GetProperty("Cuenta")!.GetValue(grid.SelectedItem)!);
        };

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva cuenta", async (_, _) => await EditarCuentaAsync(null), tecla: "INS", primario: true),
            Piezas.Accion("\uE70F", "Editar cuenta", async (_, _) =>
            {
                if (grid.SelectedItem is not null)
                    await EditarCuentaAsync((CuentaFinanciera)grid.SelectedItem.GetType().GetProperty("Cuenta")!.GetValue(grid.SelectedItem)!);
            }, tecla: "ENTER"),
            Piezas.Accion("\uE8FD", "Ver movimientos", async (_, _) =>
            {
                if (grid.SelectedItem is null) return;
                // The cast to long must match the type of the anonymous Id, which comes from
                // CuentaFinanciera.Id. Setting the combo selection fires SelectionChanged, but
                // _vista is still SaldosAsync then, so nothing reloads until MostrarAsync switches
                // views. RecargarCuentasAsync then keeps this choice by Id.
                var id = (long)grid.SelectedItem.GetType().GetProperty("Id")!.GetValue(grid.SelectedItem)!;
                _cuenta.SelectedItem = ((List<CuentaFinanciera>)_cuenta.ItemsSource).FirstOrDefault(c => c.Id == id);
                await MostrarAsync(MovimientosAsync);
            }));
        // The setup hint appears only when there are no accounts at all.
        if (saldos.Count is 0)
            acciones.Children.Add(new TextBlock
            {
                Text = "   Cree sus cuentas (caja, bancos, Yape…) y asigne a cada una los medios de pago que recibe.",
                Foreground = Ui.Recurso("TintaSuave"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        DockPanel.SetDock(acciones, Dock.Bottom);
        dock.Children.Add(acciones);

        dock.Children.Add(grid);
        _contenido.Content = dock;

        // The export mirrors the grid rows but leaves out the Desde column. Totales needs one
        // entry per column: six here, with only Cuenta and Saldo filled.
        _tabla = new TablaReporte("Saldos de cuentas", $"Al {Hasta:dd/MM/yyyy} (generado {al:dd/MM/yyyy HH:mm})",
        [
            new ColumnaReporte("Cuenta", Ancho: 1.5),
            new ColumnaReporte("Tipo"),
            new ColumnaReporte("Banco"),
            new ColumnaReporte("Número"),
            new ColumnaReporte("Medios"),
            new ColumnaReporte("Saldo", TipoDato.Monto),
        ]);
        foreach (var s in filas)
            _tabla.Agregar(s.Nombre, s.Tipo, s.Banco, s.Numero, s.Medios, s.Saldo);
        _tabla.Totales = ["TOTAL", null, null, null, null, saldos.Sum(s => s.Saldo)];
    }

    /// <summary>Crear o editar una cuenta, con sus medios de pago asignados.</summary>
    private async Task EditarCuentaAsync(CuentaFinanciera? existente)
    {
        // Account editing needs the config_empresa permission, which is separate from the
        // reportes_ver permission that guards viewing.
        if (!Sesion.Puede("config_empresa"))
        {
            MessageBox.Show(Dueño, "Solo un administrador puede crear o editar cuentas.", "Finanzas");
            return;
        }
        // A new account starts with its opening-balance date set to today in Lima. An existing
        // account is the object taken from the grid row, and AceptarAsync writes the form values
        // into that same object before saving.
        var c = existente ?? new CuentaFinanciera { FechaSaldoInicial = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()) };

        var ventana = Ui.Ventana(Dueño, existente is null ? "Nueva cuenta" : "Editar cuenta", 560);
        var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };
        panel.Children.Add(Ui.Titulo(existente is null ? "Nueva cuenta" : c.Nombre));

        // Appends a label and a text box to panel in call order, so the order of the Campo calls
        // below sets the order of the form.
        TextBox Campo(string etiqueta, string? valor = null)
        {
            panel.Children.Add(Ui.Etiqueta(etiqueta));
            var t = new TextBox { Text = valor ?? "", FontSize = 15 };
            panel.Children.Add(t);
            return t;
        }

        var nombre = Campo("Nombre *", c.Nombre);

        panel.Children.Add(Ui.Etiqueta("Tipo"));
        // Items are (code, name) tuples: the name (Item2) is shown, and SelectedValue yields the
        // code (Item1) that is stored in Tipo.
        var tipo = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        foreach (var (t, n) in TipoCuentaFinanciera.Todos) tipo.Items.Add(Tuple.Create(t, n));
        tipo.SelectedValue = c.Tipo;
        panel.Children.Add(tipo);

        panel.Children.Add(Ui.Etiqueta("Banco o entidad"));
        var banco = new ComboBox { IsEditable = true, ItemsSource = BancosPeru.Todos, Text = c.Banco ?? "", FontSize = 15 };
        panel.Children.Add(banco);

        var numero = Campo("Número de cuenta", c.Numero);
        var cci = Campo("CCI (20 dígitos)", c.Cci);
        var saldo = Campo("Saldo inicial", Numeros.Monto(c.SaldoInicial));

        panel.Children.Add(Ui.Etiqueta("Fecha del saldo inicial"));
        var fecha = new DatePicker { SelectedDate = c.FechaSaldoInicial.ToDateTime(TimeOnly.MinValue), Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(fecha);

        panel.Children.Add(Ui.Etiqueta("Medios de pago que caen en esta cuenta"));
        var medios = new WrapPanel();
        var casillas = ServicioFinanzas.MediosAsignables.Select(m =>
        {
            var casilla = new CheckBox
            {
                Content = GeneradorTicket.NombreMedio(m),
                Tag = m,
                IsChecked = c.Medios.Contains(m),
                Margin = new Thickness(0, 4, 16, 0),
            };
            return casilla;
        }).ToList();
        foreach (var casilla in casillas) medios.Children.Add(casilla);
        panel.Children.Add(medios);

        var activa = new CheckBox { Content = "Cuenta activa", IsChecked = c.Activa, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(activa);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);

        var guardar = new Button
        {
            Content = "Guardar (F12)",
            Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        panel.Children.Add(guardar);
        ventana.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760 };

        // Only the initial balance is checked here. Any other rejection comes back from
        // GuardarCuentaAsync as a message string, and null means it was saved.
        async Task AceptarAsync()
        {
            error.Visibility = Visibility.Collapsed;
            if (!Numeros.TryLeer(saldo.Text, out var inicial))
            {
                Ui.MostrarError(error, errorTexto, "Saldo inicial no válido.");
                return;
            }
            c.Nombre = nombre.Text;
            c.Tipo = (string)tipo.SelectedValue;
            c.Banco = banco.Text;
            c.Numero = numero.Text;
            c.Cci = cci.Text;
            // decimal.Round with two places uses banker's rounding: 10.005 becomes 10.00 and
            // 10.015 becomes 10.02.
            c.SaldoInicial = decimal.Round(inicial, 2);
            c.FechaSaldoInicial = DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today);
            // Checked method codes are stored comma-joined; for example, two checked boxes with
            // codes a and b give "a,b". No boxes checked gives an empty string.
            c.MediosPago = string.Join(",", casillas.Where(k => k.IsChecked == true).Select(k => (string)k.Tag));
            c.Activa = activa.IsChecked == true;

            await using var db = Sesion.NuevoContexto();
            var result = await new ServicioFinanzas(db).GuardarCuentaAsync(c, Sesion.Usuario.Id);
            if (result is not null) { Ui.MostrarError(error, errorTexto, result); return; }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            ventana.DialogResult = true;
        }
        guardar.Click += async (_, _) => await AceptarAsync();
        // PreviewKeyDown sees keys before the focused control does, so Escape and F12 work from
        // any field and are marked handled so the field does not also act on them.
        ventana.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key is Key.Escape) { e.Handled = true; ventana.DialogResult = false; }
            if (e.Key is Key.F12) { e.Handled = true; await AceptarAsync(); }
        };
        Ui.EnfocarAlCargar(ventana, nombre);
        // The current view is refreshed only after a successful save; cancelling leaves the screen
        // as it was.
        if (ventana.ShowDialog() == true)
            await _vista();
    }

    private async Task MovimientosAsync()
    {
        _subtitulo.Text = "Movimientos";
        _cuenta.Visibility = Visibility.Visible;
        // Reloads the accounts so the combo reflects new or edited accounts before the ledger is
        // read for the selected one.
        var cuentas = await RecargarCuentasAsync();
        if (_cuenta.SelectedItem is not CuentaFinanciera cuenta)
        {
            _contenido.Content = new TextBlock
            {
                Text = cuentas.Count is 0
                    ? "Primero cree una cuenta en \"Cuentas y saldos\" (Alt+1)."
                    : "Elija una cuenta.",
                FontSize = 16,
                Margin = new Thickness(10),
            };
            // Clearing _tabla stops the Excel action from exporting a report left over from
            // another view.
            _tabla = null;
            return;
        }

        await using var db = Sesion.NuevoContexto();
        // Ledger for one account between Desde and Hasta, with opening and closing balances and
        // summed income and expenses.
        var libro = await new ServicioFinanzas(db).LibroAsync(cuenta.Id, Desde, Hasta);
        _libro = libro;

        var dock = new DockPanel();
        var sumas = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 10) };
        sumas.Children.Add(Piezas.Tarjeta("Saldo anterior", out var ant));
        ant.Text = ConfiguracionRegional.FormatearMonto(_libro.SaldoAnterior);
        sumas.Children.Add(Piezas.Tarjeta("Ingresos", out var ing, "#177A45"));
        ing.Text = ConfiguracionRegional.FormatearMonto(_libro.Ingresos);
        sumas.Children.Add(Piezas.Tarjeta("Egresos", out var egr, "#C4362A"));
        egr.Text = ConfiguracionRegional.FormatearMonto(_libro.Egresos);
        sumas.Children.Add(Piezas.Tarjeta("Saldo final", out var fin));
        fin.Text = ConfiguracionRegional.FormatearMonto(_libro.SaldoFinal);
        DockPanel.SetDock(sumas, Dock.Top);
        dock.Children.Add(sumas);

        _gridLibro = Piezas.Tabla();
        Piezas.Columna(_gridLibro, "Fecha", nameof(LineaLibro.Fecha), formato: "dd/MM/yyyy HH:mm", ancho: 145);
        Piezas.Columna(_gridLibro, "Origen", nameof(LineaLibro.Origen), ancho: 130);
        Piezas.Columna(_gridLibro, "Categoría", nameof(LineaLibro.Categoria), ancho: 160);
        Piezas.Columna(_gridLibro, "Concepto", nameof(LineaLibro.Concepto), ancho: 0);
        // Three-section format: positive amounts use the first section, the empty second section
        // makes negatives use the first as well, and the third section prints zero as an empty
        // literal. A line with 0 income therefore shows a blank Ingreso cell.
        Piezas.Columna(_gridLibro, "Ingreso", "Ingreso", ancho: 100, formato: "#,##0.00;;''", derecha: true);
        Piezas.Columna(_gridLibro, "Egreso", "Egreso", ancho: 100, formato: "#,##0.00;;''", derecha: true);
        Piezas.Columna(_gridLibro, "Saldo", "Saldo", ancho: 110, formato: "#,##0.00", derecha: true, negrita: true);
        _gridLibro.ItemsSource = _libro.Lineas;

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE74D", "Anular movimiento manual", async (_, _) => await AnularAsync(), tecla: "DEL"));
        acciones.Children.Add(new TextBlock
        {
            Text = "   Ventas, compras, gastos y caja se corrigen en su propio módulo; aquí solo se anulan ingresos, egresos y transferencias manuales.",
            Foreground = Ui.Recurso("TintaSuave"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(acciones, Dock.Bottom);
        dock.Children.Add(acciones);
        dock.Children.Add(_gridLibro);
        _contenido.Content = dock;

        _tabla = new TablaReporte($"Movimientos {cuenta.Nombre}", $"Del {Desde:dd/MM/yyyy} al {Hasta:dd/MM/yyyy}",
        [
            new ColumnaReporte("Fecha", TipoDato.FechaHora),
            new ColumnaReporte("Origen"),
            new ColumnaReporte("Categoría"),
            new ColumnaReporte("Concepto", Ancho: 2),
            new ColumnaReporte("Ingreso", TipoDato.Monto),
            new ColumnaReporte("Egreso", TipoDato.Monto),
            new ColumnaReporte("Saldo", TipoDato.Monto),
        ]);
        // The export starts with an opening-balance row, with Saldo anterior under Origen and the
        // amount under Saldo, so the running balances below follow from it as on the cards.
        _tabla.Agregar(null, "Saldo anterior", null, null, null, null, _libro.SaldoAnterior);
        foreach (var l in _libro.Lineas)
            _tabla.Agregar(l.Fecha, l.Origen, l.Categoria, l.Concepto, l.Ingreso, l.Egreso, l.Saldo);
        // Seven entries to match the seven columns; the TOTAL label sits under Origen.
        _tabla.Totales =
        [
            null, "TOTAL", null, null,
            _libro.Ingresos,
            _libro.Egresos,
            _libro.SaldoFinal,
        ];
    }

    private async Task AnularAsync()
    {
        // A line without a MovimientoId, or no selection at all, gets the prompt and nothing is
        // voided.
        if (_gridLibro?.SelectedItem is not LineaLibro linea || linea.MovimientoId is not { } id)
        {
            MessageBox.Show(Dueño, "Elija un ingreso, egreso o transferencia registrado a mano.", "Finanzas");
            return;
        }
        var motivo = TextoDialog.Pedir(
            Dueño,
            "Anular movimiento",
            $"{linea.Concepto} · {ConfiguracionRegional.FormatearMonto(linea.Ingreso + linea.Egreso)}\n\nMotivo:");
        // Null means the reason dialog was cancelled, and nothing is sent to the service.
        if (motivo is null) return;

        // An InvalidOperationException from the service is shown as a warning. Other exceptions
        // pass out of this method, skipping the refresh below.
        try
        {
            await using var db = Sesion.NuevoContexto();
            await new ServicioFinanzas(db).AnularAsync(id, motivo, Sesion.Usuario.Id);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, "Finanzas", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The view reloads after a successful void and also after a rejected one.
        await _vista();
    }

    /// <summary>Registrar un ingreso o egreso que no nace de una venta, compra, gasto ni caja.</summary>
    private async Task MovimientoManualAsync(string tipo)
    {
        // The accounts are reloaded first, so both the empty check and the dialog's combo use the
        // current list.
        var cuentas = await RecargarCuentasAsync();
        if (cuentas.Count is 0)
        {
            MessageBox.Show(Dueño, "Primero cree una cuenta.", "Finanzas");
            return;
        }
        // Any tipo other than "ingreso" gets the expense title and categories, but the raw tipo
        // string is what reaches RegistrarAsync.
        var ingreso = tipo == "ingreso";

        var ventana = Ui.Ventana(Dueño, ingreso ? "Registrar ingreso" : "Registrar egreso", 520);
        var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };
        panel.Children.Add(Ui.Titulo(ingreso ? "Ingreso" : "Egreso"));

        panel.Children.Add(Ui.Etiqueta("Cuenta"));
        // Preselects the account chosen in the movements filter, or the first account when the
        // filter has none.
        var cuenta = new ComboBox { ItemsSource = cuentas, DisplayMemberPath = "Nombre", SelectedItem = _cuenta.SelectedItem ?? cuentas[0], FontSize = 15 };
        panel.Children.Add(cuenta);

        panel.Children.Add(Ui.Etiqueta("Categoría *"));
        // The category is editable, so free text can be saved; the suggestion list depends on
        // whether this is income or expense.
        var categoria = new ComboBox
        {
            IsEditable = true,
            ItemsSource = ingreso ? CategoriaFinanciera.Ingresos : CategoriaFinanciera.Egresos,
            FontSize = 15,
        };
        panel.Children.Add(categoria);

        panel.Children.Add(Ui.Etiqueta("Concepto"));
        var concepto = new TextBox { FontSize = 15 };
        panel.Children.Add(concepto);

        panel.Children.Add(Ui.Etiqueta("Monto *"));
        var monto = new TextBox { Width = 160, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(monto);

        panel.Children.Add(Ui.Etiqueta("N.º de operación / voucher"));
        var referencia = new TextBox { FontSize = 15 };
        panel.Children.Add(referencia);

        panel.Children.Add(Ui.Etiqueta("Fecha"));
        var fecha = new DatePicker { SelectedDate = ConfiguracionRegional.AhoraLima().Date, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(fecha);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        var guardar = new Button
        {
            Content = "Registrar (F12)",
            Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        panel.Children.Add(guardar);
        ventana.Content = panel;

        async Task AceptarAsync()
        {
            error.Visibility = Visibility.Collapsed;
            if (!Numeros.TryLeer(monto.Text, out var importe))
            {
                Ui.MostrarError(error, errorTexto, "Monto no válido.");
                return;
            }
            // Disabling the button stops a second submit, for example F12 pressed again while the
            // save is still awaiting. The finally block re-enables it after success or failure.
            if (!guardar.IsEnabled) return;
            guardar.IsEnabled = false;
            try
            {
                await using var db = Sesion.NuevoContexto();
                // The amount is rounded to cents before sending. Fecha supplies the time of day,
                // and the service can reject the entry by throwing InvalidOperationException,
                // which is shown in the dialog.
                await new ServicioFinanzas(db).RegistrarAsync(
                    ((CuentaFinanciera)cuenta.SelectedItem).Id,
                    Fecha(fecha), tipo, categoria.Text, concepto.Text,
                    decimal.Round(importe, 2), referencia.Text, Sesion.Usuario.Id);
                ventana.DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                Ui.MostrarError(error, errorTexto, ex.Message);
            }
            finally
            {
                guardar.IsEnabled = true;
            }
        }

        guardar.Click += async (_, _) => await AceptarAsync();
        ventana.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key is Key.Escape) { e.Handled = true; ventana.DialogResult = false; }
            if (e.Key is Key.F12) { e.Handled = true; await AceptarAsync(); }
        };
        Ui.EnfocarAlCargar(ventana, categoria);
        if (ventana.ShowDialog() == true)
            await _vista();
    }

    /// <summary>Mover plata entre dos cuentas propias: no cambia el flujo de caja del negocio.</summary>
    private async Task TransferenciaAsync()
    {
        var cuentas = await RecargarCuentasAsync();
        // A transfer needs two distinct accounts, so the dialog opens only when the reloaded list
        // has at least two.
        if (cuentas.Count < 2)
        {
            MessageBox.Show(Dueño, "Necesita al menos dos cuentas activas.", "Finanzas");
            return;
        }

        var ventana = Ui.Ventana(Dueño, "Transferencia entre cuentas", 500);
        var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };
        panel.Children.Add(Ui.Titulo("Transferencia"));

        panel.Children.Add(Ui.Etiqueta("Desde"));
        // Origin starts at the first account and destination at the second, so the two defaults
        // differ.
        var origen = new ComboBox { ItemsSource = cuentas, DisplayMemberPath = "Nombre", SelectedIndex = 0, FontSize = 15 };
        panel.Children.Add(origen);

        panel.Children.Add(Ui.Etiqueta("Hacia"));
        var destino = new ComboBox { ItemsSource = cuentas, DisplayMemberPath = "Nombre", SelectedIndex = 1, FontSize = 15 };
        panel.Children.Add(destino);

        panel.Children.Add(Ui.Etiqueta("Monto *"));
        var monto = new TextBox { Width = 160, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(monto);

        panel.Children.Add(Ui.Etiqueta("N.º de operación / detalle"));
        var referencia = new TextBox { FontSize = 15 };
        panel.Children.Add(referencia);

        panel.Children.Add(Ui.Etiqueta("Fecha"));
        var fecha = new DatePicker { SelectedDate = ConfiguracionRegional.AhoraLima().Date, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(fecha);

        panel.Children.Add(Ui.Pista("Ej.: depositar el efectivo de la caja en el banco. No cuenta como ingreso ni egreso en el flujo."));
        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        var guardar = new Button
        {
            Content = "Transferir (F12)",
            Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        panel.Children.Add(guardar);
        ventana.Content = panel;

        async Task AceptarAsync()
        {
            error.Visibility = Visibility.Collapsed;
            if (!Numeros.TryLeer(monto.Text, out var importe))
            {
                Ui.MostrarError(error, errorTexto, "Monto no válido.");
                return;
            }
            // Same double-submit guard as the manual entry dialog: the button stays disabled while
            // TransferirAsync runs.
            if (!guardar.IsEnabled) return;
            guardar.IsEnabled = false;
            try
            {
                await using var db = Sesion.NuevoContexto();
                // Sends both account ids, the time from Fecha and the amount rounded to cents; a
                // rejection arrives as InvalidOperationException and is shown in the dialog.
                await new ServicioFinanzas(db).TransferirAsync(
                    ((CuentaFinanciera)origen.SelectedItem).Id,
                    ((CuentaFinanciera)destino.SelectedItem).Id,
                    Fecha(fecha), decimal.Round(importe, 2), referencia.Text, Sesion.Usuario.Id);
                ventana.DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                Ui.MostrarError(error, errorTexto, ex.Message);
            }
            finally
            {
                guardar.IsEnabled = true;
            }
        }

        guardar.Click += async (_, _) => await AceptarAsync();
        ventana.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key is Key.Escape) { e.Handled = true; ventana.DialogResult = false; }
            if (e.Key is Key.F12) { e.Handled = true; await AceptarAsync(); }
        };
        Ui.EnfocarAlCargar(ventana, monto);
        if (ventana.ShowDialog() == true)
            await _vista();
    }

    /// <summary>
    /// Turns the picked day into a timestamp; with no day picked it uses the current moment.
    /// </summary>
    private static DateTime Fecha(DatePicker picker)
    {
        // Si el día elegido es hoy se guarda la hora actual; si es otro día, el mediodía.
        var ahora = ConfiguracionRegional.AhoraLima();
        var dia = picker.SelectedDate?.Date ?? ahora.Date;
        // If today is picked at 16:40 Lima time, the result is now. If yesterday is picked, it is
        // yesterday at 12:00.
        return dia == ahora.Date ? ahora : dia.AddHours(12);
    }

    private async Task FlujoAsync()
    {
        _subtitulo.Text = "Flujo de caja";
        // The cash flow covers every account, so the account filter is hidden and not reloaded.
        _cuenta.Visibility = Visibility.Collapsed;

        await using var db = Sesion.NuevoContexto();
        // Totals, net and per-category rows for the date range, plus collections whose payment
        // method has no account assigned.
        var flujo = await new ServicioFinanzas(db).FlujoAsync(Desde, Hasta);

        var dock = new DockPanel();
        var resumen = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 10) };
        resumen.Children.Add(Piezas.Tarjeta("Ingresos", out var ingresos, "#177A45"));
        ingresos.Text = ConfiguracionRegional.FormatearMonto(flujo.TotalIngresos);
        resumen.Children.Add(Piezas.Tarjeta("Egresos", out var egresos, "#C4362A"));
        egresos.Text = ConfiguracionRegional.FormatearMonto(flujo.TotalEgresos);
        // The net card is green at zero or above and red only when the net is negative.
        resumen.Children.Add(Piezas.Tarjeta("Flujo neto", out var neto, flujo.Neto >= 0 ? "#177A45" : "#C4362A"));
        neto.Text = ConfiguracionRegional.FormatearMonto(flujo.Neto);
        DockPanel.SetDock(resumen, Dock.Top);
        dock.Children.Add(resumen);

        // Lists those collections by label and amount, as a warning that they are left out of the
        // figures until their methods are assigned to an account.
        if (flujo.SinCuenta.Count > 0)
        {
            // Cobros con medios de pago que ninguna cuenta tiene asignados.
            var aviso = new TextBlock
            {
                Text = "Cobros con medios sin cuenta asignada (no suman aquí): "
                       + string.Join(", ", flujo.SinCuenta.Select(s => $"{s.Etiqueta} {ConfiguracionRegional.FormatearMonto(s.Importe)}"))
                       + ". Asígnelos en Cuentas y saldos.",
                Foreground = Ui.Recurso("AtencionTexto"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            };
            DockPanel.SetDock(aviso, Dock.Top);
            dock.Children.Add(aviso);
        }

        // Income and expense tables sit side by side in two equal columns.
        var desglose = new UniformGrid { Rows = 1 };
        desglose.Children.Add(TablaFlujo("Ingresos por categoría", flujo.Ingresos));
        desglose.Children.Add(TablaFlujo("Egresos por categoría", flujo.Egresos));
        dock.Children.Add(desglose);

        _contenido.Content = dock;
        _tabla = new TablaReporte("Flujo de caja", $"Del {Desde:dd/MM/yyyy} al {Hasta:dd/MM/yyyy}",
        [
            new ColumnaReporte("Tipo"), new ColumnaReporte("Categoría", Ancho: 2), new ColumnaReporte("Monto", TipoDato.Monto),
        ]);
        foreach (var f in flujo.Ingresos) _tabla.Agregar("Ingreso", f.Categoria, f.Monto);
        // Expenses are exported as negative amounts, so in the Monto column income and expense
        // rows read as signed figures above the NETO row.
        foreach (var f in flujo.Egresos) _tabla.Agregar("Egreso", f.Categoria, -f.Monto);
        _tabla.Totales = ["NETO", null, flujo.Neto];
    }

    /// <summary>
    /// Builds a two-column grid, category and bold amount, bound directly to the given rows. The
    /// right margin keeps it apart from the grid next to it.
    /// </summary>
    internal static DataGrid TablaFlujo(string titulo, List<FilaFlujo> filas)
    {
        var grid = Piezas.Tabla();
        Piezas.Columna(grid, titulo, nameof(FilaFlujo.Categoria), ancho: 0);
        Piezas.Columna(grid, "Monto", nameof(FilaFlujo.Monto), ancho: 130, formato: "#,##0.00", derecha: true, negrita: true);
        grid.ItemsSource = filas;
        grid.Margin = new Thickness(0, 0, 8, 0);
        return grid;
    }
}
