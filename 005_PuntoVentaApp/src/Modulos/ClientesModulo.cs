/*
 * Shows a searchable grid of credit customers with their credit limit, debt and remaining credit,
 * and sends toolbar buttons and keyboard shortcuts to dialogs for editing, deleting, reviewing an
 * account statement and printing a debt report. Each action opens its own short-lived database
 * context from Sesion. After a change, the grid is rebuilt through CargarAsync, usually
 * reselecting the affected customer. Typing in the search box restarts a 200 ms timer, so the list
 * is queried only after the user pauses. Rows that owe money are coloured by a trigger driven by a
 * converter.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Crédito a clientes: lista, ficha, estado de cuenta y abonos.</summary>
public sealed class ClientesModulo : UserControl, IModulo
{
    /// <summary>
    /// Colour handed to Piezas.Banda for this module's header band.
    /// </summary>
    private const string ColorModulo = "#155C7A";
    private readonly TextBox _busqueda;
    private readonly DataGrid _grid;
    private readonly TextBlock _resumen;

    public string Titulo => "Clientes";
    private Window Dueño => Window.GetWindow(this);

    public ClientesModulo()
    {
        _busqueda = new TextBox { FontSize = 17, Width = 380 };
        _grid = Piezas.Tabla(32, 15);
        _resumen = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };

        Piezas.Columna(_grid, "Documento", nameof(Fila.Documento), 170);
        Piezas.Columna(_grid, "Nombre o razón social", nameof(Fila.Nombre));
        Piezas.Columna(_grid, "Celular", nameof(Fila.Telefono), 130);
        Piezas.Columna(_grid, "Límite de crédito", nameof(Fila.Limite), 140, "#,##0.00", derecha: true);
        Piezas.Columna(_grid, "Debe", nameof(Fila.Saldo), 120, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Disponible", nameof(Fila.Disponible), 120, "#,##0.00", derecha: true);
        // The new row style is based on the application's default DataGridRow style, so adding the
        // trigger below keeps the themed look instead of replacing it.
        _grid.RowStyle = new Style(typeof(DataGridRow), (Style)Application.Current.FindResource(typeof(DataGridRow)));
        // DeudaConvertidor turns Saldo into true only for a positive decimal. A row owing 12.50
        // takes the "Alerta" foreground, while one at 0.00 keeps the normal colour.
        _grid.RowStyle.Triggers.Add(new DataTrigger
        {
            Binding = new Binding("Saldo")
                { Converter = new DeudaConvertidor() },
            Value = true,
            Setters = { new Setter(ForegroundProperty, Ui.Recurso("Alerta")) }
        });

        var raiz = new DockPanel();
        var banda = Piezas.Banda("CRÉDITO A CLIENTES", ColorModulo, out var estadoBanda);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        // The shortcut captions shown here are the same keys that TeclaAsync handles, so both
        // routes run the same methods.
        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE8A5", "Estado de cuenta / abonar", async (_, _) => await EstadoCuentaAsync(), "ENTER", true),
            Piezas.Accion("\uE710", "Nuevo cliente", async (_, _) => await EditarAsync(true), "INS"),
            Piezas.Accion("\uE70F", "Modificar cliente", async (_, _) => await EditarAsync(false), "CTRL+M"),
            Piezas.Accion("\uE74D", "Eliminar cliente", async (_, _) => await EliminarAsync(), "DEL"),
            Piezas.Accion("\uE9D9", "Reporte de saldos", async (_, _) => await ReporteSaldosAsync(), "CTRL+S"));
        DockPanel.SetDock(acciones, Dock.Top);
        raiz.Children.Add(acciones);

        var busqueda = new WrapPanel { Margin = new Thickness(10, 0, 10, 8) };
        busqueda.Children.Add(new TextBlock { Text = "Teclee el número o nombre del cliente: ", VerticalAlignment = VerticalAlignment.Center });
        busqueda.Children.Add(_busqueda);
        busqueda.Children.Add(_resumen);
        DockPanel.SetDock(busqueda, Dock.Top);
        raiz.Children.Add(busqueda);

        _grid.Margin = new Thickness(10, 0, 10, 10);
        raiz.Children.Add(_grid);
        Content = raiz;

        // Debounce: each keystroke stops and restarts the timer, and Tick stops it before loading.
        // Typing "ana" quickly therefore runs a single query about 200 ms after the last letter.
        var temporizador = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        temporizador.Tick += async (_, _) => { temporizador.Stop(); await CargarAsync(); };
        _busqueda.TextChanged += (_, _) => { temporizador.Stop(); temporizador.Start(); };
        _grid.MouseDoubleClick += async (_, _) => await EstadoCuentaAsync();
    }

    public async Task AlMostrarAsync()
    {
        await CargarAsync();
        _busqueda.Focus();
    }

    /// <summary>
    /// Returns false for keys it leaves alone. Delete removes a customer only when the search box
    /// is empty, and otherwise falls through so the key can edit text. Escape first clears a
    /// non-empty search and returns false once the box is empty.
    /// </summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        switch (tecla)
        {
            case Key.Enter: await EstadoCuentaAsync(); return true;
            case Key.Insert: await EditarAsync(true); return true;
            case Key.M when mod.HasFlag(ModifierKeys.Control): await EditarAsync(false); return true;
            case Key.Delete: if (_busqueda.Text.Length == 0) { await EliminarAsync(); return true; } break;
            case Key.S when mod.HasFlag(ModifierKeys.Control): await ReporteSaldosAsync(); return true;
            case Key.Down: Piezas.Mover(_grid, 1); return true;
            case Key.Up: Piezas.Mover(_grid, -1); return true;
            case Key.Escape: if (_busqueda.Text.Length > 0) { _busqueda.Clear(); return true; } break;
        }
        return false;
    }

    /// <summary>
    /// seleccionar is the id of the customer to highlight after reloading. FindIndex gives -1 when
    /// that id is no longer listed, and Math.Max turns that into the first row.
    /// </summary>
    private async Task CargarAsync(long? seleccionar = null)
    {
        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        var clientes = await new ServicioClientes(db).ListarAsync(_busqueda.Text);
        // Disponible is floored at zero. A limit of 500 with a debt of 650 shows 0, not -150.
        var filas = clientes.Select(c => new Fila(c, ValidadorDocumento.NombreTipo(c.TipoDoc) + " " + c.NumDoc,
            c.NombreRazonSocial, c.Telefono ?? "", c.LimiteCredito, c.SaldoActual,
            System.Math.Max(0m, c.LimiteCredito - c.SaldoActual))).ToList();
        _grid.ItemsSource = filas;
        _resumen.Text = $"{filas.Count} cliente(s) · deuda total {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Saldo))}";
        // Selection is set only when the filtered list has rows, since SelectedIndex 0 is
        // meaningless on an empty grid.
        if (filas.Count > 0)
            _grid.SelectedIndex = System.Math.Max(0, seleccionar is null ? 0 : filas.FindIndex(f => f.Cliente.Id == seleccionar));
    }

    /// <summary>
    /// Null when no row is selected, which makes every action below return without doing anything.
    /// </summary>
    private Cliente? Actual => (_grid.SelectedItem as Fila)?.Cliente;

    private async Task EditarAsync(bool nuevo)
    {
        if (!Sesion.Puede("clientes_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede modificar clientes.", Titulo);
            return;
        }
        // A new customer starts with TipoDoc "1". The dialog returns the saved customer, or null
        // if nothing was saved, in which case no reload happens.
        var cliente = nuevo ? new Cliente { TipoDoc = "1" } : Actual;
        if (cliente is null) return;
        var guardado = ClienteFichaDialog.Mostrar(Dueño, cliente);
        if (guardado is not null) await CargarAsync(guardado.Id);
    }

    /// <summary>
    /// Order of guards: a selected customer, then the clientes_editar permission, then a Yes/No
    /// confirmation whose default button is No.
    /// </summary>
    private async Task EliminarAsync()
    {
        var cliente = Actual;
        if (cliente is null) return;
        if (!Sesion.Puede("clientes_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede eliminar clientes.", Titulo);
            return;
        }
        if (MessageBox.Show(Dueño, $"¿Eliminar a {cliente.NombreRazonSocial}?", Titulo, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        // DesactivarAsync returns a reason text when it refuses. The grid is reloaded either way,
        // without reselecting anyone.
        var motivo = await new ServicioClientes(db).DesactivarAsync(cliente.Id, Sesion.Usuario!.Id);
        if (motivo is not null) MessageBox.Show(Dueño, motivo, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        await CargarAsync();
    }

    /// <summary>
    /// Reloads after the statement dialog closes so that payments made there show in Saldo, keeping
    /// the same customer selected.
    /// </summary>
    private async Task EstadoCuentaAsync()
    {
        var cliente = Actual;
        if (cliente is null) return;
        await EstadoCuentaDialog.MostrarAsync(Dueño, cliente.Id);
        await CargarAsync(cliente.Id);
    }

    /// <summary>
    /// Builds a modal report of customers returned by ConSaldoAsync. Its grid binds straight to
    /// Cliente properties rather than to Fila rows.
    /// </summary>
    private async Task ReporteSaldosAsync()
    {
        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        var deudores = await new ServicioClientes(db).ConSaldoAsync();
        var ventana = Piezas.Ventana(Dueño, "Reporte de saldos", 820, 620);
        var g = Piezas.Tabla(34, 13.5);
        Piezas.Columna(g, "Documento", nameof(Cliente.NumDoc), 140);
        Piezas.Columna(g, "Cliente", nameof(Cliente.NombreRazonSocial));
        Piezas.Columna(g, "Celular", nameof(Cliente.Telefono), 120);
        Piezas.Columna(g, "Límite", nameof(Cliente.LimiteCredito), 110, "#,##0.00", derecha: true);
        Piezas.Columna(g, "Debe", nameof(Cliente.SaldoActual), 110, "#,##0.00", derecha: true, negrita: true);
        g.ItemsSource = deudores;

        var panel = new DockPanel { Margin = new Thickness(14) };
        var titulo = new TextBlock
        {
            Text = $"{deudores.Count} cliente(s) con deuda · Total por cobrar: {ConfiguracionRegional.FormatearMonto(deudores.Sum(d => d.SaldoActual))}",
            FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(titulo, Dock.Top);
        panel.Children.Add(titulo);
        var imprimir = Piezas.Accion("\uE749", "Imprimir", (_, _) =>
        {
            // Ticket lines are 32 characters wide. The name is padded or cut to 22 characters and
            // the amount is right-aligned in 10, and the total line uses "TOTAL" (5) plus 27. The
            // timestamp comes from AhoraLima.
            var texto = "REPORTE DE SALDOS\n" + ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy HH:mm") + "\n" + new string('-', 32) + "\n" +
                        string.Join("\n", deudores.Select(d => $"{Recortar(d.NombreRazonSocial, 22),-22}{d.SaldoActual,10:0.00}")) + "\n" + new string('-', 32) +
                        $"\nTOTAL{deudores.Sum(d => d.SaldoActual),27:0.00}\n";
            var mensaje = Comprobantes.ImprimirTexto(texto);
            // ImprimirTexto returns a message to show, or null, and null falls back to the generic
            // sent-to-printer text.
            MessageBox.Show(ventana, mensaje ?? "Enviado a la impresora (o sin impresora configurada).", "Imprimir");
        });
        DockPanel.SetDock(imprimir, Dock.Bottom);
        imprimir.HorizontalAlignment = HorizontalAlignment.Left;
        imprimir.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(imprimir);
        panel.Children.Add(g);
        ventana.Content = panel;
        ventana.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) ventana.Close(); };
        ventana.ShowDialog();
    }

    /// <summary>
    /// Cuts a string to at most n characters. With n = 22, a 30-character name keeps its first 22
    /// characters, and shorter names are returned unchanged.
    /// </summary>
    private static string Recortar(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>
    /// Display row for the main grid. It carries the whole Cliente so Actual can recover the entity
    /// from the selected row.
    /// </summary>
    private sealed record Fila(Cliente Cliente, string Documento, string Nombre, string Telefono, decimal Limite,
        decimal Saldo, decimal Disponible);
    private sealed class DeudaConvertidor : IValueConverter
    {
        /// <summary>
        /// Anything that is not a decimal, or a decimal at or below zero, yields false, so the
        /// alert trigger does not fire.
        /// </summary>
        public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) => value is decimal d && d > 0;
        /// <summary>
        /// The trigger binding only reads Saldo, so converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
    }
}
