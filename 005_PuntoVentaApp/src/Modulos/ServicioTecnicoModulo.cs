/*
 * Lists technical-service repair orders in a grid and runs each order through its lifecycle:
 * receiving a device, recording diagnosis and parts, changing status, messaging the customer,
 * printing a reception ticket and handing the order to sales for payment. Each action opens its
 * own short-lived database context through Sesion.NuevoContexto and wraps it in a ServicioTecnico
 * data service, then usually calls Vista(), which the search box and checkbox also trigger.
 * OrdenesAsync builds the grid from Fila wrappers and fills the Tabla_ report with the same rows.
 * The grid selection, read through Actual, is the state every per-order action depends on.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

public sealed class ServicioTecnicoModulo : ModuloPeriodo
{
    /// <summary>
    /// Created once and passed to ListarAsync on every listing, so the search text and the
    /// closed-orders flag persist between Vista runs.
    /// </summary>
    private readonly TextBox _buscar = new() { Width = 240, FontSize = 14 };
    private readonly CheckBox _cerradas = new() { Content = "Incluir entregadas y anuladas", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// Null until OrdenesAsync has run; Actual treats a null grid the same as having no selection.
    /// </summary>
    private DataGrid? _grid;
    public override string Titulo => "Servicio técnico";

    public ServicioTecnicoModulo()
    {
        // Registers a single view; dates are hidden because the listing is filtered only by search
        // text and the closed-orders flag, never by period.
        Construir("SERVICIO TÉCNICO", ("\uE713", "Órdenes de servicio", OrdenesAsync));
        OcultarFechas();
        // The IsLoaded guard skips the Vista call for text changes made while the module is not
        // loaded.
        _buscar.TextChanged += async (_, _) => { if (IsLoaded) await Vista(); };
        _cerradas.Click += async (_, _) => await Vista();
    }

    private async Task OrdenesAsync()
    {
        Subtitulo.Text = "Órdenes de servicio";
        FiltroExtra.Children.Add(new TextBlock { Text = "Buscar (cliente, celular, equipo, serie) ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_buscar);
        FiltroExtra.Children.Add(_cerradas);

        await using var db = Sesion.NuevoContexto();
        // IsChecked is a nullable bool, so comparing it with true treats the indeterminate state
        // as unchecked.
        var ordenes = await new Data.Servicios.ServicioTecnico(db).ListarAsync(_buscar.Text, _cerradas.IsChecked == true);
        var filas = ordenes.Select(o => new Fila(o)).ToList();

        _grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(_grid, "Orden", nameof(Fila.Numero), 100);
        Piezas.Columna(_grid, "Recibido", nameof(Fila.Recibido), 100, "dd/MM HH:mm");
        Piezas.Columna(_grid, "Cliente", nameof(Fila.Cliente), 160);
        Piezas.Columna(_grid, "Equipo", nameof(Fila.Equipo), 150);
        Piezas.Columna(_grid, "Falla", nameof(Fila.Falla), 0);
        Piezas.Columna(_grid, "Estado", nameof(Fila.Estado), 125);
        Piezas.Columna(_grid, "Promesa", nameof(Fila.Promesa), 90);
        Piezas.Columna(_grid, "Técnico", nameof(Fila.Tecnico), 100);
        Piezas.Columna(_grid, "Importe", nameof(Fila.Total), 90, "#,##0.00", derecha: true, negrita: true);
        _grid.ItemsSource = filas;
        // Double-clicking a row does the same as the Enter shortcut and opens the diagnosis editor
        // for the selected order.
        _grid.MouseDoubleClick += async (_, _) => await AbrirAsync();

        Contenido.Content = ConPie(_grid,
            Piezas.Accion("\uE710", "Recibir equipo", async (_, _) => await RecibirAsync(), tecla: "INS", primario: true),
            Piezas.Accion("\uE70F", "Diagnóstico y repuestos", async (_, _) => await AbrirAsync(), tecla: "ENTER"),
            Piezas.Accion("\uE8AB", "Cambiar estado", async (_, _) => await EstadoAsync(), tecla: "F9"),
            Piezas.Accion("\uE8BD", "Avisar por WhatsApp", async (_, _) => await AvisarAsync()),
            Piezas.Accion("\uE749", "Ticket de recepción", async (_, _) => await TicketAsync()),
            Piezas.Accion("\uE8C7", "Cobrar y entregar", async (_, _) => await CobrarAsync(), tecla: "F12"));

        // The report copy is titled with the current Lima date and leaves out the Promesa and
        // Técnico columns that the grid shows.
        Tabla_ = new("Órdenes de servicio técnico", ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy"),
            [new ColumnaReporte("Orden"), new ColumnaReporte("Recibido", TipoDato.FechaHora), new ColumnaReporte("Cliente", Ancho: 1.5),
            new ColumnaReporte("Equipo", Ancho: 1.5), new ColumnaReporte("Falla", Ancho: 2), new ColumnaReporte("Estado"),
            new ColumnaReporte("Importe", TipoDato.Moneda)]);
        foreach (var f in filas) Tabla_.Agregar(f.Numero, f.Recibido, f.Cliente, f.Equipo, f.Falla, f.Estado, f.Total);
    }

    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // Shortcuts apply only with no modifier keys and while the search box lacks focus, so
        // typing or pressing Enter in the search field is not taken over; any other key goes to
        // the base handler.
        if (mod == ModifierKeys.None && !_buscar.IsKeyboardFocused)
            switch (tecla)
            {
                case Key.Insert: await RecibirAsync(); return true;
                case Key.Enter: await AbrirAsync(); return true;
                case Key.F9: await EstadoAsync(); return true;
                case Key.F12: await CobrarAsync(); return true;
            }
        return await base.TeclaAsync(tecla, mod);
    }

    /// <summary>
    /// Read-only projection of an order for grid binding; every property is computed from O when it
    /// is read.
    /// </summary>
    private sealed record Fila(OrdenServicio O)
    {
        public string Numero => O.NumeroTexto;
        public DateTime Recibido => O.RecibidoEn;
        public string Cliente => O.ClienteNombre;
        public string? Telefono => O.Telefono;
        /// <summary>
        /// Joins only the non-blank parts, so an equipo of "Laptop" with no brand and a model of
        /// "X1" gives "Laptop X1" without a double space.
        /// </summary>
        public string Equipo => string.Join(" ", new[] { O.Equipo, O.Marca, O.Modelo }.Where(s => !string.IsNullOrWhiteSpace(s)));
        public string Falla => O.FallaReportada;
        public string Estado => EstadoOrdenServicio.Nombre(O.Estado);
        /// <summary>
        /// Adds a warning mark when the promised date is before today's Lima date and the order is
        /// neither delivered nor cancelled; a date promised for yesterday on an order in "listo"
        /// shows as that day plus " ⚠".
        /// </summary>
        public string Promesa => O.FechaPrometida is { } d
            ? d.ToString("dd/MM") + (d < DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima())
                && O.Estado is not ("entregado" or "anulado") ? " ⚠" : "")
            : "";
        public string Tecnico => O.Tecnico?.Nombre ?? "";
        /// <summary>
        /// Shows the estimate until a real total exists: Total 0 with CostoEstimado 80 displays 80.
        /// </summary>
        public decimal Total => O.Total > 0 ? O.Total : O.CostoEstimado;
    }

    /// <summary>
    /// Returns the order object loaded for the grid, which can be stale. TicketAsync, CobrarAsync
    /// and AbrirAsync reload it by Id, while EstadoAsync and AvisarAsync use it as is. Every caller
    /// returns early on null.
    /// </summary>
    private OrdenServicio? Actual()
    {
        if (_grid?.SelectedItem is Fila f) return f.O;
        MessageBox.Show(Dueño, "Elija una orden.", Titulo);
        return null;
    }

    /// <summary>
    /// Runs an action against a fresh context and shows an InvalidOperationException as a warning
    /// instead of letting it escape; other exception types still propagate. Vista runs after
    /// success and after a caught failure alike.
    /// </summary>
    private async Task Intentar(Func<Data.Servicios.ServicioTecnico, Task> accion)
    {
        try
        {
            await using var db = Sesion.NuevoContexto();
            await accion(new Data.Servicios.ServicioTecnico(db));
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await Vista();
    }

    private async Task RecibirAsync()
    {
        // Active technicians are loaded in a context that is disposed before the dialog opens, so
        // no connection stays open while the user types.
        List<Usuario> tecnicos;
        await using (var db = Sesion.NuevoContexto())
            tecnicos = await db.Usuarios.AsNoTracking().Where(u => u.Activo).OrderBy(u => u.Nombre).ToListAsync();

        Ficha f = new(Dueño, "Recibir equipo", 620, "Registrar (F12)");
        var dni = f.Texto("DNI / RUC del cliente (Enter consulta)", null, 220);
        var nombre = f.Texto("Cliente *", null);
        long? clienteId = null;
        // Any edit to the document number clears the linked client, so an order is never saved
        // against a client found for a previous number.
        dni.TextChanged += (_, _) => clienteId = null;
        dni.KeyDown += async (_, e) =>
        {
            // Looks up only on Enter and only for 8 or 11 characters after trimming; marking the
            // key as handled keeps that Enter from going further.
            if (e.Key != Key.Enter || dni.Text.Trim().Length is not (8 or 11)) return;
            e.Handled = true;
            await using var db = Sesion.NuevoContexto();
            // Local clients are checked first, and a match links the order by Id. Otherwise the
            // external document lookup fills only the name, leaving clienteId null.
            var existente = await db.Clientes.AsNoTracking().FirstOrDefaultAsync(c => c.NumDoc == dni.Text.Trim());
            if (existente is not null) { clienteId = existente.Id; nombre.Text = existente.NombreRazonSocial; return; }
            var consulta = await new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion).ConsultarAsync(dni.Text);
            if (consulta.Datos is { } d) nombre.Text = d.Nombre; else f.Error(consulta.Error ?? "");
        };
        var telefono = f.Texto("Celular", null);
        var equipo = f.Lista("Equipo *", ["Celular", "Laptop", "PC de escritorio", "Tablet", "Impresora", "Televisor", "Consola", "Electrodoméstico", "Otro"], "", "Celular");
        var marca = f.Texto("Marca", null);
        var modelo = f.Texto("Modelo", null);
        var serie = f.Texto("Serie / IMEI", null);
        var accesorios = f.Texto("Accesorios que deja (cargador, funda, chip…)", null);
        var falla = f.Texto("Falla que reporta el cliente *", null);
        var estimado = f.Texto("Costo estimado S/", "", 140);
        // The promised delivery date defaults to two days after today's Lima date.
        var promesa = f.Fecha("Fecha prometida de entrega", ConfiguracionRegional.AhoraLima().Date.AddDays(2));
        var tecnico = f.Lista("Técnico asignado", tecnicos, "Nombre", null);
        OrdenServicio? creada = null;

        // Save callback handed to f.Mostrar. A blank cost means 0, while non-blank text that
        // cannot be read aborts the save with an InvalidOperationException.
        async Task<bool> guardarAsync()
        {
            decimal costo = 0;
            if (!string.IsNullOrWhiteSpace(estimado.Text) && !Numeros.TryLeer(estimado.Text, out costo))
                throw new InvalidOperationException("Costo estimado no válido.");
            var doc = dni.Text.Trim();
            await using var db = Sesion.NuevoContexto();
            var servicio = new Data.Servicios.ServicioTecnico(db);
            var datos = new OrdenServicio
            {
                ClienteId = clienteId,
                ClienteTipoDoc = doc.Length == 11 ? "6" : "1",
                ClienteNumDoc = doc,
                ClienteNombre = nombre.Text,
                Telefono = telefono.Text,
                Equipo = equipo.Text,
                Marca = marca.Text,
                Modelo = modelo.Text,
                NumeroSerie = serie.Text,
                Accesorios = accesorios.Text,
                FallaReportada = falla.Text,
                CostoEstimado = Math.Round(costo, 2),
                FechaPrometida = promesa.SelectedDate is { } dp ? DateOnly.FromDateTime(dp) : null,
                TecnicoId = (tecnico.SelectedItem as Usuario)?.Id,
            };
            // creada is set only when RecibirAsync returns, so it stays null if saving threw.
            creada = await servicio.RecibirAsync(datos, Sesion.Usuario!.Id);
            return true;
        }
        // The ticket offer and the refresh happen only when the dialog reports success and an
        // order actually came back.
        if (f.Mostrar(guardarAsync, dni) && creada is not null)
        {
            if (MessageBox.Show(Dueño, $"Orden {creada.NumeroTexto} registrada. ¿Imprimir el ticket de recepción para el cliente?",
                Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Imprimir(creada);
            await Vista();
        }
    }

    private void Imprimir(OrdenServicio o)
    {
        // The ticket is laid out for the configured ticket column width.
        var ticket = Data.Servicios.ServicioTecnico.TicketRecepcion(o, Sesion.Empresa, Sesion.Configuracion.ColumnasTicket);
        // In "vista" mode the ticket text is shown on screen instead of printed; otherwise
        // Comprobantes.Imprimir returns an error message or null.
        if (Sesion.Configuracion.ModoImpresion == "vista")
            MessageBox.Show(Dueño, ticket.TextoCompleto, "Ticket de recepción");
        else if (Comprobantes.Imprimir(ticket, false) is { } error)
            MessageBox.Show(Dueño, error, Titulo);
    }

    private async Task TicketAsync()
    {
        var elegida = Actual();
        if (elegida is null) return;
        await using var db = Sesion.NuevoContexto();
        // Reloads the order by Id so the ticket reflects current data rather than the grid
        // snapshot.
        var o = await new Data.Servicios.ServicioTecnico(db).ObtenerAsync(elegida.Id);
        Imprimir(o);
    }

    private async Task EstadoAsync()
    {
        var o = Actual();
        if (o is null) return;
        // "recibido" is left out because it only comes from receiving a device, and "entregado"
        // because delivery goes through CobrarAsync. Entries become Tuples so the list can display
        // Item2 and the save can cast back to read the code in Item1.
        var estados = EstadoOrdenServicio.Todos.Where(e => e.Item1 is not ("recibido" or "entregado")).Select(e => Tuple.Create(e.Item1, e.Item2)).ToList();
        Ficha f = new(Dueño, "Estado de " + o.NumeroTexto, 460, "Cambiar (F12)");
        f.Panel.Children.Add(new TextBlock { Text = "Actual: " + EstadoOrdenServicio.Nombre(o.Estado), Foreground = Ui.Recurso("TintaSuave") });
        // Preselects "listo" when that state exists; otherwise the list starts with no selection.
        var estado = f.Lista("Nuevo estado", estados, "Item2", estados.FirstOrDefault(e => e.Item1 == "listo"));
        var comentario = f.Texto("Comentario (visible en el historial)", null);
        f.Panel.Children.Add(Ui.Pista("Para entregar use \"Cobrar y entregar\" (F12). Si no hay nada que cobrar, se entrega desde ahí mismo."));
        if (f.Mostrar(async () =>
        {
            await using var db = Sesion.NuevoContexto();
            // Sends the state code from Item1, not the display name, together with the comment and
            // the current user.
            await new Data.Servicios.ServicioTecnico(db).CambiarEstadoAsync(o.Id, ((Tuple<string, string>)estado.SelectedItem).Item1, comentario.Text, Sesion.Usuario!.Id);
            return true;
        }, comentario))
            await Vista();
    }

    private async Task AvisarAsync()
    {
        var o = Actual();
        if (o is null) return;
        // Keeps only ASCII digits and requires at least nine of them.
        var telefono = new string((o.Telefono ?? "").Where(char.IsAsciiDigit).ToArray());
        if (telefono.Length < 9) { MessageBox.Show(Dueño, "La orden no tiene celular.", Titulo); return; }
        // The amount is mentioned only when a real total exists; the estimate is never quoted.
        string cobro = o.Total > 0 ? $" El importe es {ConfiguracionRegional.FormatearMonto(o.Total)}." : "";
        // NombreComercial is used when NullSiVacio returns it, otherwise RazonSocial.
        string mensaje = $"Hola {o.ClienteNombre}, le escribimos de {Sesion.Empresa.NombreComercial.NullSiVacio() ?? Sesion.Empresa.RazonSocial}. " +
                         $"Su {o.Equipo} {o.Marca} (orden {o.NumeroTexto}) está: {EstadoOrdenServicio.Nombre(o.Estado).ToLowerInvariant()}.{cobro}";
        // Uses the last nine digits after the 51 prefix, so a number stored with that prefix,
        // which gives 11 digits, does not end up with it twice. The message is URL-escaped and the
        // shell opens the link with its default handler.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "https://wa.me/51" + telefono[^9..] + "?text=" + Uri.EscapeDataString(mensaje)) { UseShellExecute = true });
        // Nothing else here is awaited; this line only completes the async method.
        await Task.CompletedTask;
    }

    private async Task CobrarAsync()
    {
        var o = Actual();
        if (o is null) return;
        await using var db = Sesion.NuevoContexto();
        var orden = await new Data.Servicios.ServicioTecnico(db).ObtenerAsync(o.Id);
        // An order with no detail lines can be delivered for free through Intentar, which also
        // refreshes the list.
        if (orden.Detalles.Count == 0)
        {
            if (MessageBox.Show(Dueño, "La orden no tiene repuestos ni mano de obra. ¿Entregar el equipo sin cobro?",
                Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await Intentar(s => s.CambiarEstadoAsync(o.Id, "entregado", "Entregado sin cobro", Sesion.Usuario!.Id));
            return;
        }
        // Otherwise billing moves to the main window, which gets the source tag, the order Id and
        // a callback that loads the order's lines into a cart using the context it supplies. If
        // the owner is not a PrincipalWindow, nothing happens and Vista is not called.
        if (Dueño is PrincipalWindow principal)
            await principal.CobrarEnVentasAsync("servicio_tecnico", o.Id,
                (d, carrito) => new Data.Servicios.ServicioTecnico(d).CargarEnCarritoAsync(o.Id, carrito));
    }

    private async Task AbrirAsync()
    {
        var o = Actual();
        if (o is null) return;
        OrdenServicio orden;
        List<Usuario> tecnicos;
        await using (var db = Sesion.NuevoContexto())
        {
            // The order with its details and events and the technician list are read in one
            // context that is closed before the dialog opens.
            orden = await new Data.Servicios.ServicioTecnico(db).ObtenerAsync(o.Id);
            tecnicos = await db.Usuarios.AsNoTracking().Where(u => u.Activo).OrderBy(u => u.Nombre).ToListAsync();
        }
        Ficha f = new(Dueño, orden.NumeroTexto + " · " + orden.ClienteNombre, 820, "Guardar (F12)");

        f.Panel.Children.Add(new TextBlock
        {
            Text = $"{orden.Equipo} {orden.Marca} {orden.Modelo} · Serie {orden.NumeroSerie ?? "—"} · Accesorios: {orden.Accesorios ?? "—"}\n" +
                   $"Falla: {orden.FallaReportada}\nEstado: {EstadoOrdenServicio.Nombre(orden.Estado)}",
            Foreground = Ui.Recurso("TintaSecundaria"), Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap,
        });
        var diagnostico = f.Texto("Diagnóstico", orden.Diagnostico);
        var trabajo = f.Texto("Trabajo realizado", orden.TrabajoRealizado);
        // Only active technicians are listed, so an order assigned to an inactive one opens with
        // no technician selected.
        var tecnico = f.Lista("Técnico", tecnicos, "Nombre", tecnicos.FirstOrDefault(t => t.Id == orden.TecnicoId));
        var promesa = f.Fecha("Fecha prometida", orden.FechaPrometida?.ToDateTime(TimeOnly.MinValue));
        var estimado = f.Texto("Costo estimado S/", Numeros.Monto(orden.CostoEstimado), 140);
        var garantia = f.Texto("Garantía (días)", orden.DiasGarantia.ToString(), 100);

        f.Panel.Children.Add(Ui.Etiqueta("Repuestos y mano de obra"));
        // Detail lines are copied into string-based rows in Id order so the grid can hold unparsed
        // input; parsing happens only at save time.
        var lineas = new ObservableCollection<LineaEditable>(orden.Detalles.OrderBy(d => d.Id)
            .Select(d => new LineaEditable { ProductoId = d.ProductoId, Descripcion = d.Descripcion, Cantidad = Numeros.Cantidad(d.Cantidad), Precio = Numeros.Monto(d.PrecioUnitario) }));
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = lineas, Height = 180, RowHeight = 30, FontSize = 14, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new System.Windows.Data.Binding(nameof(LineaEditable.Tipo)), IsReadOnly = true, Width = 110 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Descripción", Binding = new System.Windows.Data.Binding(nameof(LineaEditable.Descripcion)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Cant.", Binding = new System.Windows.Data.Binding(nameof(LineaEditable.Cantidad)), Width = 70 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Precio S/", Binding = new System.Windows.Data.Binding(nameof(LineaEditable.Precio)), Width = 100 });
        f.Panel.Children.Add(grid);

        var lineasBar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var repuesto = new Button { Content = "+ Repuesto del inventario", Margin = new Thickness(0, 0, 8, 0) };
        var obra = new Button { Content = "+ Mano de obra", Margin = new Thickness(0, 0, 8, 0) };
        var quitar = new Button { Content = "Quitar línea" };
        repuesto.Click += (_, _) =>
        {
            var p = BuscarProductoDialog.Mostrar(f.Ventana, "");
            // A cancelled product search adds nothing. A part line starts at quantity "1" with the
            // product's sale price.
            if (p is not null) lineas.Add(new LineaEditable { ProductoId = p.Id, Descripcion = p.Nombre, Precio = Numeros.Monto(p.PrecioVenta) });
        };
        // Labour lines have no ProductoId, so Tipo shows "Mano de obra", and their price starts
        // empty for the user to fill in.
        obra.Click += (_, _) => lineas.Add(new LineaEditable { Descripcion = "Mano de obra", Precio = "" });
        quitar.Click += (_, _) => { if (grid.SelectedItem is LineaEditable l) lineas.Remove(l); };
        lineasBar.Children.Add(repuesto); lineasBar.Children.Add(obra); lineasBar.Children.Add(quitar);
        f.Panel.Children.Add(lineasBar);

        // History entries are listed oldest first, one per line, with the user's name in
        // parentheses.
        string historial = string.Join("\n", orden.Eventos.OrderBy(e => e.Fecha).Select(e => $"{e.Fecha:dd/MM HH:mm}  {EstadoOrdenServicio.Nombre(e.Estado)}  {e.Comentario}  ({e.Usuario?.Nombre})"));
        f.Panel.Children.Add(Ui.Etiqueta("Historial"));
        f.Panel.Children.Add(new TextBlock { Text = historial, FontFamily = (FontFamily)Application.Current.FindResource("FuenteCodigo"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        if (f.Mostrar(async () =>
        {
            // Commits any cell still in edit mode into its LineaEditable before the lines are
            // read; without this the last typed value could be missed.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // An unreadable estimate or warranty value silently becomes 0, whereas an unreadable
            // line quantity or price aborts the save.
            if (!Numeros.TryLeer(estimado.Text, out var costo)) costo = 0;
            if (!int.TryParse(garantia.Text, out var dias)) dias = 0;
            var nuevas = new List<LineaServicioIngresada>();
            foreach (var l in lineas)
            {
                if (!Numeros.TryLeer(l.Cantidad, out var cant) || !Numeros.TryLeer(l.Precio, out var precio))
                    throw new InvalidOperationException($"\"{l.Descripcion}\": revise cantidad y precio.");
                nuevas.Add(new LineaServicioIngresada(l.ProductoId, l.Descripcion, cant, precio));
            }
            // The save uses its own context, separate from the one that loaded the order, and
            // sends the full edited line list along with the header fields.
            await using var trabajoDb = Sesion.NuevoContexto();
            await new Data.Servicios.ServicioTecnico(trabajoDb).ActualizarAsync(
                orden.Id, diagnostico.Text, trabajo.Text, (tecnico.SelectedItem as Usuario)?.Id, promesa.SelectedDate is { } dv ? DateOnly.FromDateTime(dv) : null,
                costo, dias, nuevas, Sesion.Usuario!.Id);
            return true;
        }, diagnostico))
            await Vista();
    }

    /// <summary>
    /// Editable row for the detail grid. Quantity and price are kept as text until save, and
    /// ProductoId is init-only, so a row's type is fixed when it is created.
    /// </summary>
    private sealed class LineaEditable
    {
        public long? ProductoId { get; init; }
        public string Tipo => ProductoId is null ? "Mano de obra" : "Repuesto";
        public string Descripcion { get; set; } = "";
        public string Cantidad { get; set; } = "1";
        public string Precio { get; set; } = "";
    }
}
