/*
 * Builds the accounting views for the selected period: journal, ledger, trial balance, adjusting
 * entries, chart of accounts, the PLE 14.1 sales file and an export sheet for an accounting
 * system. Construir registers each view with an icon and a handler. Vista re-runs the current
 * handler, which fills Subtitulo, FiltroExtra and Contenido and sets Tabla_ to the matching report
 * table, or to null when there is nothing to export. The journal, ledger, balance and export views
 * load entries through AsientosAsync, using Desde, Hasta and the shared sales-notes checkbox. The
 * adjusting-entry and chart views query or write through their own short-lived contexts.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Contabilidad: libros (diario, mayor, balance), asientos de ajuste, plan de cuentas,
/// PLE de ventas y exportación contable.
/// </summary>
public sealed class ContabilidadModulo : ModuloPeriodo
{
    /// <summary>
    /// Shared by the journal, ledger, balance and export views. Its state decides whether sales
    /// notes are included when entries are loaded.
    /// </summary>
    private readonly CheckBox _notasVenta;
    /// <summary>
    /// Editable account picker for the ledger. Items are "code name" strings, and only the text
    /// before the first space is used as the code.
    /// </summary>
    private readonly ComboBox _cuenta;
    /// <summary>
    /// Raised while MayorAsync replaces the items and selection, so the SelectionChanged that the
    /// refill triggers does not start another render.
    /// </summary>
    private bool _llenando;

    public override string Titulo => "Contabilidad";

    /// <summary>
    /// Fila editable del asiento de ajuste.
    /// </summary>
    private sealed class LineaEditable
    {
        /// <summary>
        /// Kept as text so blank cells stay empty. Parsing and error reporting happen in Registrar.
        /// </summary>
        public string Cuenta { get; set; } = "";
        public string Debe { get; set; } = "";
        public string Haber { get; set; } = "";
    }

    public ContabilidadModulo()
    {
        _notasVenta = new CheckBox
        {
            Content = "Incluir notas de venta",
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _cuenta = new ComboBox { Width = 300, IsEditable = true, IsTextSearchEnabled = true };

        // The cast on the first handler sets the tuple type, so the remaining method groups
        // convert to Func<Task>.
        Construir("CONTABILIDAD", new[]
        {
            ("\uE8A5", "Libro diario",              (Func<Task>)DiarioAsync),
            ("\uE8FD", "Libro mayor",               MayorAsync),
            ("\uE9D2", "Balance de comprobación",   BalanceAsync),
            ("\uE70F", "Asientos de ajuste",        AjustesAsync),
            ("\uE8F1", "Plan de cuentas",           PlanAsync),
            ("\uE8B5", "PLE ventas 14.1",           PleAsync),
            ("\uE74E", "Exportar a sistema contable", ExportarAsync),
        });

        // Re-renders whichever view is current, so totals follow the checkbox.
        _notasVenta.Click += async (_, _) => await Vista();
        _cuenta.SelectionChanged += async (_, _) =>
        {
            // Acts only in the ledger, and not while the user is browsing the open list or while
            // MayorAsync is refilling the items.
            if (EsVista(MayorAsync) && !_cuenta.IsDropDownOpen && !_llenando) await Vista();
        };
        _cuenta.DropDownClosed += async (_, _) =>
        {
            // Closing the list re-renders the ledger even if the selection did not change.
            if (EsVista(MayorAsync)) await Vista();
        };
    }

    // ------------------------------------------------------------------
    // Carga de asientos
    // ------------------------------------------------------------------

    private async Task<List<Asiento>> AsientosAsync()
    {
        // A new context for each load, disposed once the entries are returned.
        await using var db = Sesion.NuevoContexto();
        var s = new ServicioContabilidad(db, Sesion.Configuracion);
        // An indeterminate checkbox counts as false.
        return await s.AsientosAsync(Desde, Hasta, _notasVenta.IsChecked == true);
    }

    // ------------------------------------------------------------------
    // Libro diario
    // ------------------------------------------------------------------

    private async Task DiarioAsync()
    {
        Subtitulo.Text = "Libro diario";
        FiltroExtra.Children.Add(_notasVenta);
        var asientos = await AsientosAsync();
        // These rows feed both the grid and the export table below.
        var filas = ServicioContabilidad.Diario(asientos);

        var grid = Piezas.Tabla(28, 13);
        Piezas.Columna(grid, "N.º", nameof(FilaDiario.Numero), 55, derecha: true);
        Piezas.Columna(grid, "Fecha", nameof(FilaDiario.Fecha), 90, "dd/MM/yyyy");
        Piezas.Columna(grid, "Origen", nameof(FilaDiario.Origen), 110);
        Piezas.Columna(grid, "Documento", nameof(FilaDiario.Documento), 120);
        Piezas.Columna(grid, "Glosa", nameof(FilaDiario.Glosa));
        Piezas.Columna(grid, "Cuenta", nameof(FilaDiario.Cuenta), 70);
        Piezas.Columna(grid, "Denominación", nameof(FilaDiario.Nombre), 230);
        // Three-section format: positives use the first pattern and zero prints the empty string,
        // so 150.5 shows "150.50" and 0 shows a blank cell.
        Piezas.Columna(grid, "Debe", nameof(FilaDiario.Debe), 95, "#,##0.00;;''", derecha: true);
        Piezas.Columna(grid, "Haber", nameof(FilaDiario.Haber), 95, "#,##0.00;;''", derecha: true);
        grid.ItemsSource = filas;

        // Entries whose debits and credits do not balance are counted. Any count above zero turns
        // the summary line to the danger colour and names the count.
        var descuadrados = asientos.Count(a => !a.Cuadra);
        var totales = new TextBlock
        {
            Text = $"{asientos.Count} asientos · Debe {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Debe))} · Haber {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Haber))}{(descuadrados > 0 ? $" · {descuadrados} asiento(s) no cuadran: revise" : " · todo cuadra")}",
            Foreground = descuadrados > 0 ? Ui.Recurso("Peligro") : Ui.Recurso("ExitoTexto"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(totales, Dock.Top);

        var panel = new DockPanel();
        panel.Children.Add(totales);
        panel.Children.Add(grid);
        Contenido.Content = panel;

        // Export copy of the grid. The column order here must match the argument order passed to
        // Agregar.
        Tabla_ = new("Libro diario", Periodo,
            new[]
            {
                new ColumnaReporte("N.º", TipoDato.Entero), new ColumnaReporte("Fecha", TipoDato.Fecha),
                new ColumnaReporte("Origen"), new ColumnaReporte("Documento"),
                new ColumnaReporte("Glosa", Ancho: 2), new ColumnaReporte("Cuenta"),
                new ColumnaReporte("Denominación", Ancho: 1.6),
                new ColumnaReporte("Debe", TipoDato.Monto), new ColumnaReporte("Haber", TipoDato.Monto),
            });
        // Dates are converted to DateOnly to match the Fecha column type.
        foreach (var f in filas)
            Tabla_.Agregar(f.Numero, DateOnly.FromDateTime(f.Fecha), f.Origen, f.Documento, f.Glosa, f.Cuenta, f.Nombre, f.Debe, f.Haber);
        // One slot per column (nine in all): the label sits under Glosa and the sums under Debe
        // and Haber.
        Tabla_.Totales = [null, null, null, null, "TOTALES", null, null, filas.Sum(f => f.Debe), filas.Sum(f => f.Haber)];
    }

    // ------------------------------------------------------------------
    // Libro mayor
    // ------------------------------------------------------------------

    private async Task MayorAsync()
    {
        Subtitulo.Text = "Libro mayor";
        FiltroExtra.Children.Add(new TextBlock { Text = "Cuenta ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_cuenta);
        FiltroExtra.Children.Add(new Border { Width = 12 });
        FiltroExtra.Children.Add(_notasVenta);
        var asientos = await AsientosAsync();
        // Lista de cuentas presentes en el periodo, para elegir una.
        var codigos = asientos.SelectMany(a => a.Lineas)
            .Select(l => (l.Cuenta, l.Nombre)).Distinct().OrderBy(c => c.Cuenta, StringComparer.Ordinal)
            .Select(c => $"{c.Cuenta} {c.Nombre}").ToList();
        // Keeps the previous choice across renders. When nothing is selected, it falls back to the
        // text typed into the editable box.
        var elegida = (_cuenta.SelectedItem as string) ?? _cuenta.Text;
        // Suppresses the SelectionChanged re-render while the items are swapped.
        _llenando = true;
        _cuenta.ItemsSource = codigos;
        // A choice that is absent from this period falls back to the first account starting with
        // "1011", then to the first account, then to "". For example, with ["4011 …", "7011 …"] it
        // picks "4011 …".
        if (!codigos.Contains(elegida))
            elegida = codigos.FirstOrDefault(u => u.StartsWith("1011"))
                ?? codigos.FirstOrDefault() ?? "";
        _cuenta.SelectedItem = elegida;
        _llenando = false;
        // With an empty choice the code is "", so the ledger is built for no account.
        var codigo = elegida.Split(' ')[0];

        var libro = ServicioContabilidad.Mayor(asientos, codigo);
        var grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(grid, "Fecha", nameof(FilaMayor.Fecha), 95, "dd/MM/yyyy");
        Piezas.Columna(grid, "Asiento", nameof(FilaMayor.Numero), 70, derecha: true);
        Piezas.Columna(grid, "Documento", nameof(FilaMayor.Documento), 130);
        Piezas.Columna(grid, "Glosa", nameof(FilaMayor.Glosa));
        Piezas.Columna(grid, "Debe", nameof(FilaMayor.Debe), 100, "#,##0.00;;''", derecha: true);
        Piezas.Columna(grid, "Haber", nameof(FilaMayor.Haber), 100, "#,##0.00;;''", derecha: true);
        // No zero section here, so a zero balance shows as 0.00 rather than blank.
        Piezas.Columna(grid, "Saldo", nameof(FilaMayor.Saldo), 110, "#,##0.00", derecha: true, negrita: true);
        grid.ItemsSource = libro;
        Contenido.Content = grid;

        Tabla_ = new("Libro mayor " + elegida, Periodo,
            new[]
            {
                new ColumnaReporte("Fecha", TipoDato.Fecha), new ColumnaReporte("Asiento", TipoDato.Entero),
                new ColumnaReporte("Documento"), new ColumnaReporte("Glosa", Ancho: 2),
                new ColumnaReporte("Debe", TipoDato.Monto), new ColumnaReporte("Haber", TipoDato.Monto),
                new ColumnaReporte("Saldo", TipoDato.Monto),
            });
        foreach (var f in libro)
            Tabla_.Agregar(DateOnly.FromDateTime(f.Fecha), f.Numero, f.Documento, f.Glosa, f.Debe, f.Haber, f.Saldo);
        // The Saldo total is the last row's balance, or 0 when the account has no movements.
        Tabla_.Totales = [null, null, null, "TOTALES", libro.Sum(f => f.Debe), libro.Sum(f => f.Haber), libro.LastOrDefault()?.Saldo ?? 0m];
    }

    // ------------------------------------------------------------------
    // Balance de comprobación
    // ------------------------------------------------------------------

    private async Task BalanceAsync()
    {
        Subtitulo.Text = "Balance de comprobación";
        FiltroExtra.Children.Add(_notasVenta);
        var asientos = await AsientosAsync();
        var filas = ServicioContabilidad.Balance(asientos);

        var grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(grid, "Cuenta", nameof(FilaBalance.Cuenta), 80);
        Piezas.Columna(grid, "Denominación", nameof(FilaBalance.Nombre));
        Piezas.Columna(grid, "Debe", nameof(FilaBalance.Debe), 110, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Haber", nameof(FilaBalance.Haber), 110, "#,##0.00", derecha: true);
        // Zero debit or credit balances show blank, so each account shows only its nonzero side.
        Piezas.Columna(grid, "Saldo deudor", nameof(FilaBalance.Deudor), 120, "#,##0.00;;''", derecha: true, negrita: true);
        Piezas.Columna(grid, "Saldo acreedor", nameof(FilaBalance.Acreedor), 120, "#,##0.00;;''", derecha: true, negrita: true);
        grid.ItemsSource = filas;

        // Compares the exact decimal sums. The summary turns green when they match and red
        // otherwise.
        var cuadra = filas.Sum(f => f.Debe) == filas.Sum(f => f.Haber);
        var totales = new TextBlock
        {
            Text = $"Sumas: debe {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Debe))} · haber {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Haber))} · saldos: deudor {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Deudor))} · acreedor {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Acreedor))}",
            Foreground = cuadra ? Ui.Recurso("ExitoTexto") : Ui.Recurso("Peligro"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(totales, Dock.Top);
        var panel = new DockPanel();
        panel.Children.Add(totales);
        panel.Children.Add(grid);
        Contenido.Content = panel;

        Tabla_ = new("Balance de comprobación", Periodo,
            new[]
            {
                new ColumnaReporte("Cuenta"), new ColumnaReporte("Denominación", Ancho: 2),
                new ColumnaReporte("Debe", TipoDato.Monto), new ColumnaReporte("Haber", TipoDato.Monto),
                new ColumnaReporte("Deudor", TipoDato.Monto), new ColumnaReporte("Acreedor", TipoDato.Monto),
            });
        foreach (var f in filas)
            Tabla_.Agregar(f.Cuenta, f.Nombre, f.Debe, f.Haber, f.Deudor, f.Acreedor);
        Tabla_.Totales = [null, "TOTALES", filas.Sum(f => f.Debe), filas.Sum(f => f.Haber),
            filas.Sum(f => f.Deudor), filas.Sum(f => f.Acreedor)];
    }

    // ------------------------------------------------------------------
    // Asientos de ajuste
    // ------------------------------------------------------------------

    private async Task AjustesAsync()
    {
        Subtitulo.Text = "Asientos de ajuste";
        await using var db = Sesion.NuevoContexto();
        // Date bounds are inclusive at both ends. Within one date, higher Ids come first. Lines
        // are included because the rows below join and sum them.
        var ajustes = await db.AsientosManuales.AsNoTracking().Include(a => a.Lineas)
            .Where(a => a.Fecha >= Desde && a.Fecha <= Hasta)
            .OrderByDescending(a => a.Fecha).ThenByDescending(a => a.Id).ToListAsync();
        // Anonymous rows for display only. Importe sums the debit side, and Cuentas lists line
        // account codes separated by commas.
        var filas = ajustes.Select(a => new
        {
            a.Id,
            Fecha = a.Fecha.ToDateTime(TimeOnly.MinValue),
            a.Glosa,
            Cuentas = string.Join(", ", a.Lineas.Select(l => l.CuentaCodigo)),
            Importe = a.Lineas.Sum(l => l.Debe),
            Estado = a.Anulado ? "Anulado" : "Vigente",
        }).ToList();

        var grid = Piezas.Tabla(34, 13.5);
        // Binding paths are the anonymous property names, so they must match the projection above.
        Piezas.Columna(grid, "Fecha", "Fecha", 100, "dd/MM/yyyy");
        Piezas.Columna(grid, "Glosa", "Glosa");
        Piezas.Columna(grid, "Cuentas", "Cuentas", 260);
        Piezas.Columna(grid, "Importe", "Importe", 110, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(grid, "Estado", "Estado", 90);
        grid.ItemsSource = filas;

        // ConPie places the grid above the two action buttons.
        Contenido.Content = ConPie(grid,
            Piezas.Accion("\uE710", "Nuevo asiento", async (_, _) => await NuevoAsientoAsync(), primario: true),
            Piezas.Accion("\uE74D", "Anular", async (_, _) =>
            {
                // With nothing selected the button does nothing.
                if (grid.SelectedItem is null) return;
                // Voiding requires the "config_empresa" permission.
                if (!Sesion.Puede("config_empresa"))
                {
                    MessageBox.Show(Dueño, "Solo un administrador anula asientos.", Titulo);
                    return;
                }
                // Id is read by reflection because the rows are anonymous. The cast assumes a long
                // Id.
                var id = (long)grid.SelectedItem.GetType().GetProperty("Id")!.GetValue(grid.SelectedItem)!;
                if (MessageBox.Show(Dueño, "¿Anular el asiento de ajuste?", Titulo,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // A new context is needed: the handler runs after AjustesAsync has returned and
                // disposed its own.
                await using var db2 = Sesion.NuevoContexto();
                await new ServicioContabilidad(db2, Sesion.Configuracion).AnularAsientoAsync(id);
                await Vista();
            }));
        // This view has no exportable table.
        Tabla_ = null;
    }

    /// <summary>Formulario de asiento de ajuste: fecha, glosa y líneas debe/haber que deben cuadrar.</summary>
    private async Task NuevoAsientoAsync()
    {
        // Same permission rule as voiding.
        if (!Sesion.Puede("config_empresa"))
        {
            MessageBox.Show(Dueño, "Solo un administrador registra asientos.", Titulo);
            return;
        }
        // The block disposes the context before the modal window opens, so no context stays open
        // while the user types.
        await using (var contextoPlan = Sesion.NuevoContexto())
        {
            await new ServicioContabilidad(contextoPlan, Sesion.Configuracion).PlanAsync(); // siembra por defecto
        }

        var v = Piezas.Ventana(Dueño, "Asiento de ajuste", 760, 560);
        var panel = new DockPanel { Margin = new Thickness(18) };
        var arriba = new StackPanel();
        arriba.Children.Add(Ui.Etiqueta("Fecha"));
        // Defaults to the current date in Lima.
        var fecha = new DatePicker { SelectedDate = ConfiguracionRegional.AhoraLima().Date, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        arriba.Children.Add(fecha);
        arriba.Children.Add(Ui.Etiqueta("Glosa *"));
        var glosa = new TextBox { FontSize = 15 };
        arriba.Children.Add(glosa);
        arriba.Children.Add(Ui.Pista("Escriba el código de cuenta del plan (p. ej. 6599) y el importe en el debe o en el haber."));
        DockPanel.SetDock(arriba, Dock.Top);
        panel.Children.Add(arriba);

        // Six blank rows to start, and CanUserAddRows lets the user append more.
        var lineas = new ObservableCollection<LineaEditable>(Enumerable.Range(0, 6).Select(_ => new LineaEditable()));
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, ItemsSource = lineas };
        grid.RowHeight = 30;
        grid.FontSize = 14;
        grid.Margin = new Thickness(0, 10, 0, 0);
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.Columns.Add(new DataGridTextColumn { Header = "Cuenta", Binding = new Binding(nameof(LineaEditable.Cuenta)), Width = 120 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Debe", Binding = new Binding(nameof(LineaEditable.Debe)), Width = 120 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Haber", Binding = new Binding(nameof(LineaEditable.Haber)), Width = 120 });

        var abajo = new StackPanel();
        // The box and its text block are both passed to MostrarError to show messages.
        var error = Ui.CajaMensaje(out var errorTexto);
        abajo.Children.Add(error);
        var guardar = new Button { Content = "Registrar (F12)", Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        abajo.Children.Add(guardar);
        DockPanel.SetDock(abajo, Dock.Bottom);
        panel.Children.Add(abajo);
        // Docked parts are added before the grid, so the grid, as the last child, fills the
        // remaining space.
        panel.Children.Add(grid);
        v.Content = panel;

        async Task Registrar()
        {
            // Commits a cell still in edit mode so its typed value reaches LineaEditable before
            // the rows are read.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            var filas = new List<(string Cuenta, decimal Debe, decimal Haber)>();
            // Rows with a blank account are skipped, even if they hold amounts.
            foreach (var l in lineas.Where(l => !string.IsNullOrWhiteSpace(l.Cuenta)))
            {
                decimal debe = 0, haber = 0;
                // An empty amount counts as zero. Any nonempty text must parse, or the first bad
                // row stops registration with a message.
                if (l.Debe.Length > 0 && !Numeros.TryLeer(l.Debe, out debe) ||
                    l.Haber.Length > 0 && !Numeros.TryLeer(l.Haber, out haber))
                {
                    Ui.MostrarError(error, errorTexto, $"Cuenta {l.Cuenta}: importe no válido.");
                    return;
                }
                // Rounded to two decimals with the default to-even rule: 10.005 becomes 10.00 and
                // 10.015 becomes 10.02.
                filas.Add((l.Cuenta.Trim(), Math.Round(debe, 2), Math.Round(haber, 2)));
            }
            // RegistrarAsientoAsync reports rule failures as InvalidOperationException. These are
            // shown in the window, which stays open. Other exceptions are not caught here.
            try
            {
                await using var db = Sesion.NuevoContexto();
                await new ServicioContabilidad(db, Sesion.Configuracion).RegistrarAsientoAsync(
                    DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today), glosa.Text, filas, Sesion.Usuario.Id);
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                v.DialogResult = true;
            }
            catch (InvalidOperationException ex) { Ui.MostrarError(error, errorTexto, ex.Message); }
        }
        guardar.Click += async (_, _) => await Registrar();
        v.PreviewKeyDown += async (_, e) =>
        {
            // Escape closes the window only when focus is outside the grid, so inside the grid it
            // can cancel a cell edit. F12 registers from anywhere in the window.
            if (e.Key == Key.Escape && !grid.IsKeyboardFocusWithin) { e.Handled = true; v.DialogResult = false; }
            else if (e.Key == Key.F12) { e.Handled = true; await Registrar(); }
        };
        Ui.EnfocarAlCargar(v, glosa);
        // The list is refreshed only after a successful registration.
        if (v.ShowDialog() == true)
            await Vista();
    }

    // ------------------------------------------------------------------
    // Plan de cuentas
    // ------------------------------------------------------------------

    private async Task PlanAsync()
    {
        Subtitulo.Text = "Plan de cuentas";
        await using var db = Sesion.NuevoContexto();
        // PlanAsync also seeds the default plan.
        var plan = await new ServicioContabilidad(db, Sesion.Configuracion).PlanAsync();

        // Maps each configured automatic account to its role. If two settings share a code, the
        // later entry overwrites the earlier: with CtaCompras equal to CtaInventario, the label is
        // "Inventario".
        var usos = new Dictionary<string, string>
        {
            [Sesion.Configuracion.CtaCaja] = "Caja (efectivo)",
            [Sesion.Configuracion.CtaBancos] = "Bancos y otros medios",
            [Sesion.Configuracion.CtaClientes] = "Clientes",
            [Sesion.Configuracion.CtaIgv] = "IGV",
            [Sesion.Configuracion.CtaIcbper] = "ICBPER",
            [Sesion.Configuracion.CtaVentas] = "Ventas",
            [Sesion.Configuracion.CtaProveedores] = "Proveedores",
            [Sesion.Configuracion.CtaCompras] = "Compras",
            [Sesion.Configuracion.CtaInventario] = "Inventario",
            [Sesion.Configuracion.CtaVariacion] = "Variación de existencias",
            [Sesion.Configuracion.CtaCostoVentas] = "Costo de ventas",
            [Sesion.Configuracion.CtaOtrosIngresos] = "Otros ingresos",
            [Sesion.Configuracion.CtaOtrosEgresos] = "Otros gastos",
        };
        // Accounts without an automatic role get an empty label.
        var filas = plan.Select(c => new { c.Codigo, c.Nombre, Uso = usos.GetValueOrDefault(c.Codigo, "") }).ToList();
        var grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(grid, "Código", nameof(CuentaContable.Codigo), 100);
        Piezas.Columna(grid, "Denominación", nameof(CuentaContable.Nombre));
        // The header differs from the bound property "Uso" of the anonymous row.
        Piezas.Columna(grid, "Uso automático", "Uso", 240);
        grid.ItemsSource = filas;

        var aviso = new TextBlock
        {
            Text = "Cuentas del PCGE por defecto. Revíselas con su contador; las cuentas automáticas se cambian en Configuración → Contabilidad.",
            Foreground = Ui.Recurso("TintaSuave"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(aviso, Dock.Top);
        var panel = new DockPanel();
        panel.Children.Add(aviso);
        panel.Children.Add(grid);
        Contenido.Content = ConPie(panel, Piezas.Accion("\uE710", "Agregar / renombrar cuenta", async (_, _) =>
        {
            // Null means the user cancelled, and nothing is saved.
            var codigo = TextoDialog.Pedir(Dueño, "Cuenta contable", "Código (dígitos):");
            if (codigo == null) return;
            // Prefills the current name when the trimmed code already exists, so the same dialog
            // renames accounts.
            var nombre = TextoDialog.Pedir(Dueño, "Cuenta contable", "Denominación:",
                plan.FirstOrDefault(p => p.Codigo == codigo.Trim())?.Nombre ?? "");
            if (nombre == null) return;
            await using var db2 = Sesion.NuevoContexto();
            // Returns a warning text or null. The warning is shown if present, and the view
            // reloads in either case.
            var aviso2 = await new ServicioContabilidad(db2, Sesion.Configuracion).GuardarCuentaAsync(codigo, nombre);
            if (aviso2 != null) MessageBox.Show(Dueño, aviso2, Titulo);
            await Vista();
        }, primario: true));
        // The period label is empty because the chart of accounts does not depend on dates.
        Tabla_ = new("Plan de cuentas", "",
            new[] { new ColumnaReporte("Código"), new ColumnaReporte("Denominación", Ancho: 2), new ColumnaReporte("Uso automático") });
        foreach (var f in filas)
            Tabla_.Agregar(f.Codigo, f.Nombre, f.Uso);
    }

    // ------------------------------------------------------------------
    // Exportación contable
    // ------------------------------------------------------------------

    private async Task ExportarAsync()
    {
        Subtitulo.Text = "Exportar asientos a sistema contable";
        FiltroExtra.Children.Add(_notasVenta);
        var asientos = await AsientosAsync();
        // One table serves the on-screen grid, and it is also assigned to Tabla_ for the Excel
        // export.
        var tabla = ServicioContabilidad.FormatoSistemaContable(asientos, Periodo);
        var grid = Piezas.Tabla(26, 12.5);
        for (var i = 0; i < tabla.Columnas.Count; i++)
        {
            var col = tabla.Columnas[i];
            // Each cell binds by column position. Columns 4 and 20 are wide (220), the rest are
            // 95, and the format and alignment follow the column type.
            Piezas.Columna(grid, col.Titulo, $"[{i}]",
                i is 4 or 20 ? 220 : 95,
                formato: col.Tipo == TipoDato.Monto ? "#,##0.00" : col.Tipo == TipoDato.Fecha ? "dd/MM/yyyy" : null,
                derecha: col.Tipo == TipoDato.Monto);
        }
        grid.ItemsSource = tabla.Filas;

        var aviso = new TextBlock
        {
            Text = $"{asientos.Count} asientos · {tabla.Filas.Count} líneas. Use el botón Excel para descargar la hoja con las columnas del importador de asientos (CONCAR y similares): " +
                   "subdiario 05 ventas, 11 compras, 01 caja y bancos, 35 ajustes; numeración MMNNNN por subdiario. Revise con su contador los subdiarios y cuentas antes de importar.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(aviso, Dock.Top);
        var panel = new DockPanel();
        panel.Children.Add(aviso);
        panel.Children.Add(grid);
        Contenido.Content = panel;
        // Exports exactly what the grid shows.
        Tabla_ = tabla;
    }

    // ------------------------------------------------------------------
    // PLE 14.1 — Registro de Ventas e Ingresos (SUNAT)
    // ------------------------------------------------------------------

    private Task PleAsync()
    {
        Subtitulo.Text = "Registro de Ventas e Ingresos (PLE 14.1)";
        var panel = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock
        {
            Text = "Genera el archivo de texto del Registro de Ventas del mes de la fecha \"hasta\" para cargarlo en el PLE de SUNAT. " +
                   "Incluye boletas, facturas y notas de crédito y débito (las notas de venta no). Los comprobantes dados de baja salen en cero con estado 2.",
            TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 0, 0, 10),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Importante: valide siempre el archivo con el programa PLE antes de presentarlo; el formato se armó según el anexo de SUNAT y aún no se probó con el validador oficial.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Recurso("AtencionTexto"), Margin = new Thickness(0, 0, 0, 14),
        });
        // Only the month of Hasta is used, and Desde plays no part in the file.
        var boton = Piezas.Accion("\uE74E", $"Generar PLE de {Hasta:MM/yyyy}", async (_, _) =>
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioContabilidad(db, Sesion.Configuracion);
            var contenido = await servicio.Ple141Async(Hasta.Year, Hasta.Month);
            var dialogo = new SaveFileDialog
            {
                FileName = servicio.NombrePle141(Hasta.Year, Hasta.Month, contenido.Length > 0),
                Filter = "Texto PLE (*.txt)|*.txt",
            };
            if (dialogo.ShowDialog(Dueño) != true) return;
            // UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(dialogo.FileName, contenido, new UTF8Encoding(false));
            // Counts nonempty CRLF-separated lines: "a\r\nb\r\n" gives 2.
            MessageBox.Show(Dueño, $"Archivo guardado con {contenido.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length} comprobante(s).", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
        }, primario: true);
        boton.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(boton);
        Contenido.Content = panel;
        Tabla_ = null;
        // Builds only static content, so it returns a completed task to fit the Func<Task> handler
        // shape.
        return Task.CompletedTask;
    }
}
