/*
 * Implements the loyalty and bonus screen of the point of sale, with six menu views: customer
 * points and wallet balances, automatic discount promotions, gift cards, salesperson points, bonus
 * rules and bonus payouts. Each view loads rows through a ServicioFidelizacion built on a fresh
 * database context, fills a grid, puts the action buttons in a footer with ConPie, and most views
 * also fill Tabla_ with the same rows for a report. Every change runs in its own context, inside
 * Intentar or a Ficha dialog, and then awaits Vista. The views share the _grid field and the
 * search box, so the action handlers check the type of the selected row before using it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Core.Reportes;

namespace PuntoVenta.App.Modulos;

/// <summary>Puntos, tarjetas de regalo, promociones y bonos de vendedores (Alt+5).</summary>
public sealed class FidelizacionModulo : ModuloPeriodo
{
    /// <summary>
    /// Each view except ReglasAsync and LiquidacionesAsync replaces this grid. ClienteElegido,
    /// AjustarAsync, HistorialAsync and LiquidarAsync read its SelectedItem and pattern-match the
    /// row type, so a grid left over from another view just fails the match.
    /// </summary>
    private DataGrid? _grid;
    /// <summary>
    /// The search box is created once in the constructor, so its text and its TextChanged handler
    /// stay in place when the user leaves the clients view and comes back.
    /// </summary>
    private readonly TextBox _buscarCliente;

    public override string Titulo => "Fidelización y bonos";

    public FidelizacionModulo()
    {
        _buscarCliente = new TextBox { Width = 240, FontSize = 14 };
        // Each tuple holds an icon glyph, a menu label and the async loader for that view. The
        // cast on the first delegate gives the array a Func<Task> element type, so the later
        // method groups convert to it.
        Construir("FIDELIZACIÓN Y BONOS", new[]
        {
            ("\uE734", "Clientes: puntos y monedero", (Func<Task>)ClientesAsync),
            ("\uE8EC", "Promociones y descuentos", PromocionesAsync),
            ("\uE8C7", "Tarjetas de regalo", TarjetasAsync),
            ("\uE77B", "Puntos de vendedores", BonosAsync),
            ("\uE8FD", "Reglas de bonificación", ReglasAsync),
            ("\uE8A5", "Liquidaciones de bonos", LiquidacionesAsync),
        });
    }

    /// <summary>
    /// Builds a new service for the given context, using the configuration the session holds at
    /// that moment.
    /// </summary>
    private ServicioFidelizacion Servicio(PuntoVentaDbContext db) => new(db, Sesion.Configuracion);

    /// <summary>
    /// Only InvalidOperationException is caught, and its message is shown as a warning. The service
    /// methods and the lambdas in this class use that exception to report rule failures. Any other
    /// exception propagates and skips the Vista call.
    /// </summary>
    private async Task Intentar(Func<Task> accion)
    {
        try { await accion(); }
        catch (InvalidOperationException ex)
        { MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning); }
        // Vista is awaited both after success and after a caught failure.
        await Vista();
    }

    private async Task ClientesAsync()
    {
        Subtitulo.Text = "Clientes con puntos o monedero";
        // The label and the search box are added to FiltroExtra on every visit to this view.
        FiltroExtra.Children.Add(new TextBlock { Text = "Buscar cliente ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_buscarCliente);
        // Tag serves as an "already wired" flag. Without it, each visit would attach another
        // TextChanged handler, and one keystroke would reload the list once per visit.
        if (_buscarCliente.Tag is null)
        {
            _buscarCliente.Tag = true;
            // EsVista guards the handler, so text changes while another view is on screen do not
            // rebuild the clients grid.
            _buscarCliente.TextChanged += async (_, _) =>
            { if (EsVista(ClientesAsync)) await CargarClientesAsync(); };
        }
        await CargarClientesAsync();
    }

    private async Task CargarClientesAsync()
    {
        await using var db = Sesion.NuevoContexto();
        // The search text is passed as typed on every keystroke, and the service does the
        // filtering.
        var clientes = (await Servicio(db).ClientesConSaldoAsync(_buscarCliente.Text))
            .Select(c => new FilaCliente(c)).ToList();
        var cfg = Sesion.Configuracion;
        _grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(_grid, "Documento", nameof(FilaCliente.Documento), 120);
        Piezas.Columna(_grid, "Cliente", nameof(FilaCliente.Nombre));
        Piezas.Columna(_grid, "Puntos", nameof(FilaCliente.Puntos), 90, "#,##0", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Valen (S/)", nameof(FilaCliente.ValorPuntos), 100, "#,##0.00", derecha: true);
        Piezas.Columna(_grid, "Monedero (S/)", nameof(FilaCliente.Monedero), 120, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Teléfono", nameof(FilaCliente.Telefono), 120);
        _grid.ItemsSource = clientes;
        // The legend reads the live configuration. With SolesPorPunto 10, ValorPuntoCanje 0.05 and
        // a minimum of 100, it reads "1 punto por cada S/ 10 pagados · 1 punto = S/ 0.05 … mínimo
        // 100 puntos". It turns to the warning colour when the points programme is off.
        var leyenda = new TextBlock
        {
            Text = cfg.PuntosActivo
                ? $"Programa activo: 1 punto por cada S/ {cfg.SolesPorPunto:0.##} pagados · 1 punto = S/ {cfg.ValorPuntoCanje:0.00} al canjear · mínimo {cfg.PuntosMinimoCanje} puntos. El monedero se usa al cobrar con Ctrl+M."
                : "El programa de puntos está desactivado (Configuración → Comprobantes → Fidelización). El monedero y las tarjetas de regalo funcionan igual.",
            Foreground = cfg.PuntosActivo ? Ui.Recurso("TintaSuave") : Ui.Recurso("AtencionTexto"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        var contenido = new DockPanel();
        DockPanel.SetDock(leyenda, Dock.Top);
        contenido.Children.Add(leyenda);
        contenido.Children.Add(_grid);
        // These four footer actions act on the grid row selected at click time, not when the grid
        // was built.
        Contenido.Content = ConPie(contenido,
            Piezas.Accion("\uE734", "Canjear puntos al monedero", async (_, _) => await CanjearPuntosAsync(), primario: true),
            Piezas.Accion("\uE8C7", "Canjear tarjeta de regalo", async (_, _) => await CanjearTarjetaAsync()),
            Piezas.Accion("\uE70F", "Ajustar puntos", async (_, _) => await AjustarAsync()),
            Piezas.Accion("\uE8FD", "Historial", async (_, _) => await HistorialAsync()));
        // The report is stamped with the current date in Lima time. It carries document, name,
        // points and wallet, but not the points value or the phone shown in the grid.
        Tabla_ = new TablaReporte("Puntos y monedero de clientes", ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy"),
            new[] { new ColumnaReporte("Documento"), new ColumnaReporte("Cliente", Ancho: 2), new ColumnaReporte("Puntos", TipoDato.Cantidad),
                new ColumnaReporte("Monedero", TipoDato.Moneda) });
        foreach (var c in clientes)
            Tabla_.Agregar(c.Documento, c.Nombre, c.Puntos, c.Monedero);
    }

    /// Cliente de la fila elegida o, en su defecto, uno del directorio.
    private long? ClienteElegido()
    {
        // A selected clients row wins. Otherwise the customer directory dialog opens. A cancelled
        // dialog, or a customer whose Id is not above zero, gives null, and callers then stop
        // without a message.
        if (_grid?.SelectedItem is FilaCliente fila) return fila.C.Id;
        var cliente = ClienteDialog.Mostrar(Dueño);
        return cliente?.Cliente is { Id: > 0 } c ? c.Id : null;
    }

    private async Task CanjearPuntosAsync()
    {
        if (ClienteElegido() is not { } id) return;
        await using var db = Sesion.NuevoContexto();
        // The customer is read again from the database, so the prompt shows current points rather
        // than the grid copy. FirstAsync throws when no row matches, and this happens outside
        // Intentar.
        var cliente = await db.Clientes.AsNoTracking().FirstAsync(x => x.Id == id);
        // Shows what all the points are worth. For example, 250 points × 0.05 = S/ 12.50.
        var valor = (decimal)cliente.Puntos * Sesion.Configuracion.ValorPuntoCanje;
        // The suggested answer is the full balance. Input that is not a whole number cancels
        // without any message.
        var cuantos = TextoDialog.Pedir(Dueño, "Canjear puntos",
            $"{cliente.NombreRazonSocial} tiene {cliente.Puntos} puntos (S/ {valor:0.00}).\n¿Cuántos puntos pasa a su monedero?", cliente.Puntos.ToString());
        if (cuantos is null || !int.TryParse(cuantos, out var puntos)) return;
        await Intentar(async () =>
        {
            await using var d = Sesion.NuevoContexto();
            // Checks on the amount, such as the minimum or exceeding the balance, are left to the
            // service. The service returns the soles credited, which the message then shows.
            var cargado = await Servicio(d).CanjearPuntosAsync(id, puntos, Sesion.Usuario.Id);
            MessageBox.Show(Dueño, $"Se cargaron {ConfiguracionRegional.FormatearMonto(cargado)} al monedero de {cliente.NombreRazonSocial}.",
                Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async Task CanjearTarjetaAsync()
    {
        if (ClienteElegido() is not { } id) return;
        // An empty code is not rejected here. Only Cancel (null) stops the operation, and any
        // other text goes to the service, whose errors Intentar shows.
        var codigo = TextoDialog.Pedir(Dueño, "Canjear tarjeta de regalo", "Código de la tarjeta (escanee o escriba):", "");
        if (codigo is null) return;
        await Intentar(async () =>
        {
            await using var d = Sesion.NuevoContexto();
            var monto = await Servicio(d).CanjearTarjetaAsync(codigo, id, Sesion.Usuario.Id);
            MessageBox.Show(Dueño, $"Tarjeta canjeada: {ConfiguracionRegional.FormatearMonto(monto)} al monedero.",
                Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async Task AjustarAsync()
    {
        // Unlike the redeem actions, an adjustment needs a row selected in the grid and has no
        // directory fallback.
        if (_grid?.SelectedItem is not FilaCliente fila)
        { MessageBox.Show(Dueño, "Elija un cliente.", Titulo); return; }
        // Permission is checked only after a row is confirmed, so a user without rights still sees
        // the missing-selection message first.
        if (!Sesion.Puede("config_empresa")) { MessageBox.Show(Dueño, "Solo un administrador ajusta puntos.", Titulo); return; }
        var punto = TextoDialog.Pedir(Dueño, "Ajustar puntos", $"{fila.Nombre} tiene {fila.Puntos} puntos.\nPuntos a sumar (negativo para restar):", "");
        // The parsed value may be negative. For example, "-20" takes 20 points away. A non-integer
        // value ends the operation quietly.
        if (punto is null || !int.TryParse(punto, out var puntos)) return;
        var motivo = TextoDialog.Pedir(Dueño, "Ajustar puntos", "Motivo:", "");
        // An empty reason is accepted. Only Cancel stops the adjustment.
        if (motivo is null) return;
        await Intentar(async () =>
        {
            await using var d = Sesion.NuevoContexto();
            await Servicio(d).AjustarPuntosAsync(fila.C.Id, puntos, motivo, Sesion.Usuario.Id);
        });
    }

    private async Task HistorialAsync()
    {
        // With no row selected, nothing happens and no message is shown.
        if (_grid?.SelectedItem is not FilaCliente fila) return;
        await using var db = Sesion.NuevoContexto();
        var movimientos = await Servicio(db).HistorialAsync(fila.C.Id);
        // The header repeats the points and wallet from the grid row as it was loaded, not a fresh
        // read.
        var tabla = new TablaReporte("Historial de " + fila.Nombre, $"Puntos {fila.Puntos} · Monedero S/ {fila.Monedero:0.00}",
            new[] { new ColumnaReporte("Fecha", TipoDato.FechaHora), new ColumnaReporte("Movimiento"), new ColumnaReporte("Detalle", Ancho: 2),
                new ColumnaReporte("Puntos", TipoDato.Cantidad), new ColumnaReporte("Monedero", TipoDato.Moneda) });
        // The tuple items map to the five columns in order: date, movement, detail, points and
        // wallet.
        foreach (var m in movimientos) tabla.Agregar(m.Item1, m.Item2, m.Item3, m.Item4, m.Item5);
        ReporteTablaWindow.Mostrar(Dueño, tabla);
    }

    private async Task PromocionesAsync()
    {
        Subtitulo.Text = "Promociones y descuentos automáticos";
        await using var db = Sesion.NuevoContexto();
        var filas = (await Servicio(db).PromocionesAsync()).Select(p => new FilaPromo(p)).ToList();
        _grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(_grid, "Promoción", nameof(FilaPromo.Nombre), 220);
        Piezas.Columna(_grid, "Aplica a", nameof(FilaPromo.Aplica));
        Piezas.Columna(_grid, "Descuento %", nameof(FilaPromo.Porcentaje), 110, "0.##", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Vigencia", nameof(FilaPromo.Vigencia), 190);
        Piezas.Columna(_grid, "Para", nameof(FilaPromo.Clientes), 110);
        Piezas.Columna(_grid, "Estado", nameof(FilaPromo.Estado), 100);
        _grid.ItemsSource = filas;
        // The legend describes the priority among promotions. The choice itself is made in the
        // sales screen, not here.
        var leyenda = new TextBlock
        {
            Text = "El descuento se aplica solo al agregar el producto en Ventas (la más específica gana: producto, luego departamento, luego toda la tienda).",
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var contenido = new DockPanel();
        DockPanel.SetDock(leyenda, Dock.Top);
        contenido.Children.Add(leyenda);
        contenido.Children.Add(_grid);
        Contenido.Content = ConPie(contenido,
            Piezas.Accion("\uE710", "Nueva promoción", async (_, _) => await EditarPromoAsync(null), primario: true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (_grid.SelectedItem is FilaPromo f) await EditarPromoAsync(f.P); }),
            Piezas.Accion("\uE8AB", "Activar / desactivar", async (_, _) =>
            {
                if (_grid.SelectedItem is not FilaPromo f) return;
                // The flag is flipped on the row's own object before the save. A save error comes
                // back as a string and is rethrown as InvalidOperationException, so Intentar shows
                // it.
                f.P.Activa = !f.P.Activa;
                await Intentar(async () =>
                {
                    await using var d = Sesion.NuevoContexto();
                    var error = await Servicio(d).GuardarPromocionAsync(f.P);
                    if (error is not null) throw new InvalidOperationException(error);
                });
            }));
        // Setting Tabla_ to null leaves this view without a report table.
        Tabla_ = null;
    }

    /// <summary>
    /// Loads the departments and products that can be chosen as targets for a promotion or a rule.
    /// Products flagged EsVarios or EsBolsaIcbper are filtered out, so they never appear as
    /// options.
    /// </summary>
    private async Task<(List<Categoria> Categorias, List<Producto> Productos)> CatalogoAsync()
    {
        await using var db = Sesion.NuevoContexto();
        var productos = new ServicioProductos(db);
        var categorias = await productos.CategoriasAsync();
        var lista = await productos.ListarAsync(null, false, 3000);
        return (categorias, lista.Where(p => !p.EsVarios && !p.EsBolsaIcbper).ToList());
    }

    /// <summary>
    /// Each option is a (key, label) pair. The key "" means the whole store, "c"+id a department
    /// and "p"+id a product.
    /// </summary>
    private static ComboBox Aplicacion(Ficha f, List<Categoria> categorias, List<Producto> productos,
        long? productoId, long? categoriaId, bool incluirTodo)
    {
        var opciones = new List<Tuple<string, string>>();
        if (incluirTodo) opciones.Add(Tuple.Create("", "Toda la tienda"));
        opciones.AddRange(categorias.Select(c => Tuple.Create("c" + c.Id, "Departamento: " + c.Nombre)));
        opciones.AddRange(productos.Select(p => Tuple.Create("p" + p.Id, "Producto: " + p.Nombre)));
        // A product id takes precedence over a department id. For example, productoId 42 gives
        // "p42". With neither id, the key is "" when the whole store is allowed, otherwise the
        // first option, so a new rule starts on the first department.
        var clave = productoId is { } pid ? "p" + pid
            : categoriaId is { } cid ? "c" + cid
            : incluirTodo ? "" : opciones.FirstOrDefault()?.Item1;
        // The "" option (incluirTodo) is read by LeerAplicacion as neither product nor department.
        return f.Lista("Aplica a", opciones, "Item2", opciones.FirstOrDefault(o => o.Item1 == clave));
    }

    /// <summary>
    /// Reverses the keys built in Aplicacion. "p42" gives (42, null), "c7" gives (null, 7), and ""
    /// or no selection gives (null, null). The suffix is always digits, because only Aplicacion
    /// creates these keys.
    /// </summary>
    private static (long? ProductoId, long? CategoriaId) LeerAplicacion(ComboBox combo)
    {
        var tag = (combo.SelectedItem as Tuple<string, string>)?.Item1 ?? "";
        return (tag.StartsWith('p') ? long.Parse(tag[1..]) : null, tag.StartsWith('c') ? long.Parse(tag[1..]) : null);
    }

    private async Task EditarPromoAsync(PromocionDescuento? existente)
    {
        if (!Sesion.Puede("config_empresa"))
        { MessageBox.Show(Dueño, "Solo un administrador crea promociones.", Titulo); return; }
        var (categorias, productos) = await CatalogoAsync();
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        // A new promotion starts today in Lima time and runs for seven days. An existing one is
        // edited in place, so the grid's object changes even before the save.
        var p = existente ?? new PromocionDescuento { Desde = DateOnly.FromDateTime(hoy), Hasta = DateOnly.FromDateTime(hoy.AddDays(7)) };
        var f = new Ficha(Dueño, existente is null ? "Nueva promoción" : "Editar promoción", 560, "Guardar (F12)");
        var nombre = f.Texto("Nombre *", p.Nombre);
        var aplica = Aplicacion(f, categorias, productos, p.ProductoId, p.CategoriaId, incluirTodo: true);
        // A zero percentage shows as an empty box, so the user must type a value before the save
        // passes TryLeer.
        var porcentaje = f.Texto("Descuento %", p.Porcentaje == 0 ? "" : p.Porcentaje.ToString("0.##"), 120);
        var desde = f.Fecha("Desde", p.Desde.ToDateTime(TimeOnly.MinValue));
        var hasta = f.Fecha("Hasta", p.Hasta.ToDateTime(TimeOnly.MinValue));
        var soloClientes = new CheckBox { Content = "Solo para clientes registrados (asignados con F4)", IsChecked = p.SoloClientes, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(soloClientes);
        // The callback runs when the user confirms. An InvalidOperationException from it reports
        // the problem, and true closes the dialog. Vista is awaited only when Mostrar returns
        // true.
        if (f.Mostrar(async () =>
        {
            if (!Numeros.TryLeer(porcentaje.Text, out var pct)) throw new InvalidOperationException("Descuento no válido.");
            (p.ProductoId, p.CategoriaId) = LeerAplicacion(aplica);
            p.Nombre = nombre.Text;
            // Math.Round on decimal rounds halves to even. So 12.345 becomes 12.34 and 12.355
            // becomes 12.36.
            p.Porcentaje = Math.Round(pct, 2);
            p.SoloClientes = soloClientes.IsChecked == true;
            // CreadoPor is set to the current user on every save, including edits.
            p.CreadoPor = Sesion.Usuario.Id;
            // A cleared date picker falls back to today.
            p.Desde = DateOnly.FromDateTime(desde.SelectedDate ?? hoy);
            p.Hasta = DateOnly.FromDateTime(hasta.SelectedDate ?? hoy);
            await using var db = Sesion.NuevoContexto();
            var error = await Servicio(db).GuardarPromocionAsync(p);
            if (error is not null) throw new InvalidOperationException(error);
            return true;
        }, foco: nombre))
            await Vista();
    }

    private async Task TarjetasAsync()
    {
        Subtitulo.Text = "Tarjetas de regalo";
        await using var db = Sesion.NuevoContexto();
        var tarjetas = await Servicio(db).TarjetasAsync();
        // Names are fetched in one query, only for customers who redeemed a listed card. Cards
        // never redeemed add null to the id list and match nobody.
        var clientes = await db.Clientes.AsNoTracking()
            .Where(c => tarjetas.Select(t => t.CanjeadaPorClienteId).Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.NombreRazonSocial);
        var filas = tarjetas.Select(t => new
        {
            t.Codigo,
            EmitidaEn = t.EmitidaEn,
            t.Monto,
            Vence = t.Vence?.ToString("dd/MM/yyyy") ?? "",
            Estado = t.Anulada ? "Anulada" : t.CanjeadaEn is not null ? "Canjeada"
                : t.Vence is { } v && v < DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()) ? "Vencida" : "Disponible",
            Cliente = t.CanjeadaPorClienteId is { } cid ? clientes.GetValueOrDefault(cid, "") : "",
            Medio = GeneradorTicket.NombreMedio(t.MedioPago),
        }).ToList();
        _grid = Piezas.Tabla(34, 13.5);
        // The anonymous type's properties are bound by name strings, so renaming a property in the
        // projection breaks the column silently.
        Piezas.Columna(_grid, "Código", "Codigo", 140);
        Piezas.Columna(_grid, "Emitida", "EmitidaEn", 130, "dd/MM/yyyy HH:mm");
        Piezas.Columna(_grid, "Monto", "Monto", 100, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Vence", "Vence", 100);
        Piezas.Columna(_grid, "Pagada con", "Medio", 120);
        Piezas.Columna(_grid, "Estado", "Estado", 110);
        Piezas.Columna(_grid, "Canjeada por", "Cliente");
        _grid.ItemsSource = filas;
        Contenido.Content = ConPie(_grid,
            Piezas.Accion("\uE710", "Vender tarjeta de regalo", async (_, _) => await EmitirTarjetaAsync(), primario: true));
        // The report leaves out the payment method column that the grid shows.
        Tabla_ = new TablaReporte("Tarjetas de regalo", "", new[] { new ColumnaReporte("Código"), new ColumnaReporte("Emitida", TipoDato.FechaHora), new ColumnaReporte("Monto", TipoDato.Moneda), new ColumnaReporte("Vence"), new ColumnaReporte("Estado"), new ColumnaReporte("Cliente", Ancho: 2) });
        foreach (var t in filas) Tabla_.Agregar(t.Codigo, t.EmitidaEn, t.Monto, t.Vence, t.Estado, t.Cliente);
    }

    private async Task EmitirTarjetaAsync()
    {
        var f = new Ficha(Dueño, "Vender tarjeta de regalo", 460, "Emitir (F12)");
        var monto = f.Texto("Monto S/ *", "50.00", 140);
        // The default expiry is six months ahead. Clearing the date issues a card with no expiry
        // (null).
        var vence = f.Fecha("Vence (opcional)", ConfiguracionRegional.AhoraLima().Date.AddMonths(6));
        // The first item of each pair is the method key sent to the service. The second is the
        // display name used for the combo label.
        var medios = new[] { "efectivo", "yape", "plin", "tarjeta", "transferencia" }
            .Select(m => Tuple.Create(m, GeneradorTicket.NombreMedio(m))).ToList();
        var medio = f.Lista("Pagada con", medios, "Item2", medios[0]);
        f.Panel.Children.Add(Ui.Pista("Si se paga en efectivo, entra a la caja del turno. El código se imprime para entregarlo al cliente."));
        // The card is captured from inside the dialog callback, so printing happens only after the
        // dialog closes with success and the service has returned a card.
        TarjetaRegalo? emitida = null;
        if (f.Mostrar(async () =>
        {
            if (!Numeros.TryLeer(monto.Text, out var m)) throw new InvalidOperationException("Monto no válido.");
            await using var db = Sesion.NuevoContexto();
            // The amount is rounded to cents. The cash session id goes with the sale, which ties
            // the payment to the current shift.
            var tarjeta = await Servicio(db).EmitirTarjetaAsync(Math.Round(m, 2), vence.SelectedDate is { } v ? DateOnly.FromDateTime(v) : null,
                ((Tuple<string, string>)medio.SelectedItem).Item1, Sesion.CajaSesionId, Sesion.Usuario.Id);
            emitida = tarjeta;
            return true;
        }, foco: monto) && emitida is not null)
        {
            var empresa = Sesion.Empresa;
            var texto = $"{empresa.RazonSocial}\nTARJETA DE REGALO\n\nCÓDIGO: {emitida.Codigo}\nVALOR: S/ {emitida.Monto:0.00}\n" +
                (emitida.Vence is { } hasta ? $"Válida hasta: {hasta:dd/MM/yyyy}\n" : "") +
                "\nCanjéela en caja: se carga a su monedero.\n";
            // The cash drawer opens only for cash payments. A non-null aviso from the printer is
            // shown before the confirmation message.
            var aviso = Comprobantes.Imprimir(new TicketPartes(texto, null, ""), abrirCajon: emitida.MedioPago == "efectivo");
            if (aviso is not null) MessageBox.Show(Dueño, aviso, Titulo);
            MessageBox.Show(Dueño, $"Tarjeta {emitida.Codigo} por {ConfiguracionRegional.FormatearMonto(emitida.Monto)} emitida.",
                Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            await Vista();
        }
    }

    private async Task BonosAsync()
    {
        Subtitulo.Text = $"Puntos de vendedores (1 punto = S/ {Sesion.Configuracion.ValorPuntoVendedor:0.00})";
        await using var db = Sesion.NuevoContexto();
        // Desde and Hasta are the period chosen in the base module. Each row carries units,
        // points, the bonus amount, what was already paid and what is still owed.
        var filas = await Servicio(db).BonosAsync(Desde, Hasta);
        _grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(_grid, "Vendedor", nameof(FilaBonoVendedor.Vendedor));
        Piezas.Columna(_grid, "Unidades", nameof(FilaBonoVendedor.Unidades), 110, "#,##0.###", derecha: true);
        Piezas.Columna(_grid, "Puntos", nameof(FilaBonoVendedor.Puntos), 110, "#,##0.##", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Bono S/", nameof(FilaBonoVendedor.Monto), 110, "#,##0.00", derecha: true, negrita: true);
        Piezas.Columna(_grid, "Liquidado", nameof(FilaBonoVendedor.Liquidado), 110, "#,##0.00", derecha: true);
        Piezas.Columna(_grid, "Por pagar", nameof(FilaBonoVendedor.PorPagar), 110, "#,##0.00", derecha: true, negrita: true);
        _grid.ItemsSource = filas;
        // With no rows, a message replaces the grid, but the Liquidar button stays. _grid then has
        // no selection, so pressing it only shows "Elija un vendedor.".
        Contenido.Content = ConPie(filas.Count == 0
                ? new TextBlock { Text = "Sin puntos en el periodo. Configure las reglas de bonificación (Alt+5).", FontSize = 16, Margin = new Thickness(10) }
                : _grid,
            Piezas.Accion("\uE8C7", "Liquidar (pagar bono)", async (_, _) => await LiquidarAsync(), primario: true));
        Tabla_ = new TablaReporte("Puntos de vendedores", Periodo,
            new[] { new ColumnaReporte("Vendedor", Ancho: 1.5), new ColumnaReporte("Unidades", TipoDato.Decimal2),
                new ColumnaReporte("Puntos", TipoDato.Decimal2), new ColumnaReporte("Bono", TipoDato.Moneda),
                new ColumnaReporte("Liquidado", TipoDato.Moneda), new ColumnaReporte("Por pagar", TipoDato.Moneda) });
        foreach (var f in filas)
            Tabla_.Agregar(f.Vendedor, f.Unidades, f.Puntos, f.Monto, f.Liquidado, f.PorPagar);
    }

    private async Task LiquidarAsync()
    {
        if (_grid?.SelectedItem is not FilaBonoVendedor fila)
        { MessageBox.Show(Dueño, "Elija un vendedor.", Titulo); return; }
        if (!Sesion.Puede("config_empresa"))
        { MessageBox.Show(Dueño, "Solo un administrador liquida bonos.", Titulo); return; }
        List<CuentaFinanciera> cuentas;
        await using (var db = Sesion.NuevoContexto())
            cuentas = await new ServicioFinanzas(db).CuentasAsync(false);
        // The placeholder account has Id 0 and stands for "pay without recording money leaving an
        // account". It is sent to the service as null.
        var opciones = new List<CuentaFinanciera> { new() { Nombre = "(no registrar salida de dinero)" } };
        opciones.AddRange(cuentas);
        var f = new Ficha(Dueño, $"Bono de {fila.Vendedor}", 460, "Liquidar (F12)");
        f.Panel.Children.Add(new TextBlock { Text = $"{Periodo}\n{fila.Puntos:0.##} puntos = {ConfiguracionRegional.FormatearMonto(fila.Monto)}", FontSize = 15 });
        // The first real account is preselected when there is one, otherwise the placeholder.
        var cuenta = f.Lista("Pagar desde la cuenta (Finanzas)", opciones, "Nombre", opciones.Count > 1 ? opciones[1] : opciones[0], false);
        if (f.Mostrar(async () =>
        {
            var elegida = (CuentaFinanciera)cuenta.SelectedItem;
            await using var d = Sesion.NuevoContexto();
            // The payout covers the whole current period for that salesperson, not only the amount
            // shown on the row.
            await Servicio(d).LiquidarBonoAsync(fila.UsuarioId, Desde, Hasta, elegida.Id == 0 ? null : elegida.Id, Sesion.Usuario.Id);
            return true;
        }, foco: null)) await Vista();
    }

    /// Reglas de bonificación a vendedores.
    private async Task ReglasAsync()
    {
        Subtitulo.Text = "Reglas de bonificación a vendedores";
        await using var db = Sesion.NuevoContexto();
        var reglas = (await Servicio(db).ReglasBonoAsync()).Select(r => new FilaReglaBono(r)).ToList();
        // A local grid is used here, so _grid keeps pointing at the previous view's grid.
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Aplica a", nameof(FilaReglaBono.Aplica));
        Piezas.Columna(grid, "Puntos por unidad vendida", nameof(FilaReglaBono.Puntos), 200, "0.##", derecha: true, negrita: true);
        Piezas.Columna(grid, "Estado", nameof(FilaReglaBono.Estado), 100);
        grid.ItemsSource = reglas;
        Contenido.Content = ConPie(grid,
            Piezas.Accion("\uE710", "Nueva regla", async (_, _) => await EditarReglaAsync(null), primario: true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (grid.SelectedItem is FilaReglaBono f) await EditarReglaAsync(f.R); }),
            Piezas.Accion("\uE8AB", "Activar / desactivar", async (_, _) =>
            {
                if (grid.SelectedItem is not FilaReglaBono f) return;
                // As with promotions, the flag is flipped in memory, and a save error string is
                // rethrown for Intentar to show.
                f.R.Activa = !f.R.Activa;
                await Intentar(async () =>
                {
                    await using var d = Sesion.NuevoContexto();
                    var error = await Servicio(d).GuardarReglaBonoAsync(f.R);
                    if (error is not null) throw new InvalidOperationException(error);
                });
            }));
        Tabla_ = null;
    }

    private async Task EditarReglaAsync(ReglaBono? existente)
    {
        if (!Sesion.Puede("config_empresa")) { MessageBox.Show(Dueño, "Solo un administrador edita reglas.", Titulo); return; }
        var (categorias, productos) = await CatalogoAsync();
        // A new rule starts with zero points, which the form shows as "1".
        var r = existente ?? new ReglaBono();
        var f = new Ficha(Dueño, "Regla de bonificación", 540, "Guardar (F12)");
        // The whole store is not offered, so every rule targets either a department or a product.
        var aplica = Aplicacion(f, categorias, productos, r.ProductoId, r.CategoriaId, incluirTodo: false);
        var puntos = f.Texto("Puntos por unidad vendida", r.PuntosPorUnidad == 0 ? "1" : r.PuntosPorUnidad.ToString("0.##"), 120);
        f.Panel.Children.Add(Ui.Pista("Ej.: 5 puntos por cada caja de un producto que conviene impulsar. Las unidades se cuentan en unidad base (una caja x100 = 100)."));
        if (f.Mostrar(async () =>
        {
            if (!Numeros.TryLeer(puntos.Text, out var pts)) throw new InvalidOperationException("Puntos no válidos.");
            (r.ProductoId, r.CategoriaId) = LeerAplicacion(aplica);
            // The value is rounded to two decimals, half to even. For example, 2.505 becomes 2.5.
            r.PuntosPorUnidad = Math.Round(pts, 2);
            r.CreadoPor = Sesion.Usuario.Id;
            await using var db = Sesion.NuevoContexto();
            var error = await Servicio(db).GuardarReglaBonoAsync(r);
            if (error is not null) throw new InvalidOperationException(error);
            return true;
        }, foco: puntos))
            await Vista();
    }

    /// Historial de bonos pagados.
    private async Task LiquidacionesAsync()
    {
        Subtitulo.Text = "Liquidaciones de bonos";
        await using var db = Sesion.NuevoContexto();
        // Salespeople with no loaded Usuario show a blank name, and the period is formatted as one
        // text column.
        var filas = (await Servicio(db).LiquidacionesBonoAsync())
            .Select(l => new { l.PagadaEn, Vendedor = l.Usuario?.Nombre ?? "", Periodo = $"{l.Desde:dd/MM/yyyy} – {l.Hasta:dd/MM/yyyy}",
                l.Puntos, l.Monto })
            .ToList();
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Pagada", "PagadaEn", 130, "dd/MM/yyyy HH:mm");
        Piezas.Columna(grid, "Vendedor", "Vendedor");
        Piezas.Columna(grid, "Periodo", "Periodo", 200);
        Piezas.Columna(grid, "Puntos", "Puntos", 100, "#,##0.##", derecha: true);
        Piezas.Columna(grid, "Monto", "Monto", 110, "#,##0.00", derecha: true, negrita: true);
        grid.ItemsSource = filas;
        // This view is read-only, so the grid goes into Contenido with no footer actions.
        Contenido.Content = grid;
        Tabla_ = new TablaReporte("Liquidaciones de bonos", "Últimas 300",
            new[] { new ColumnaReporte("Pagada", TipoDato.FechaHora), new ColumnaReporte("Vendedor", Ancho: 1.5),
                new ColumnaReporte("Periodo"), new ColumnaReporte("Puntos", TipoDato.Decimal2), new ColumnaReporte("Monto", TipoDato.Moneda) });
        foreach (var f in filas) Tabla_.Agregar(f.PagadaEn, f.Vendedor, f.Periodo, f.Puntos, f.Monto);
    }

    /// <summary>Fila de la tabla: un cliente con sus puntos y su monedero.</summary>
    private sealed record FilaCliente(Cliente C)
    {
        public string Documento => C.NumDoc;
        public string Nombre => C.NombreRazonSocial;
        public int Puntos => C.Puntos;
        /// <summary>
        /// Recomputed on every read from the current configuration. For example, 137 points × 0.10
        /// gives S/ 13.70.
        /// </summary>
        public decimal ValorPuntos => Math.Round(C.Puntos * Sesion.Configuracion.ValorPuntoCanje, 2);
        public decimal Monedero => C.SaldoMonedero;
        public string Telefono => C.Telefono;
    }

    private sealed record FilaPromo(PromocionDescuento P)
    {
        public string Nombre => P.Nombre;
        /// <summary>
        /// A product name takes precedence over a department name. With neither, the row reads
        /// "Toda la tienda".
        /// </summary>
        public string Aplica => P.Producto?.Nombre is { } n ? "Producto: " + n
            : P.Categoria?.Nombre is { } c ? "Departamento: " + c : "Toda la tienda";
        public decimal Porcentaje => P.Porcentaje;
        public string Vigencia => $"{P.Desde:dd/MM/yyyy} – {P.Hasta:dd/MM/yyyy}";
        public string Clientes => P.SoloClientes ? "Solo clientes" : "Todos";
        /// <summary>
        /// Checked in order: Inactiva, then Vencida when Hasta is before today in Lima, then
        /// Programada when Desde is after today, otherwise Vigente. The last day of the range still
        /// counts as Vigente.
        /// </summary>
        public string Estado => !P.Activa ? "Inactiva" : P.Hasta < DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()) ? "Vencida"
            : P.Desde > DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()) ? "Programada" : "Vigente";
    }

    private sealed record FilaReglaBono(ReglaBono R)
    {
        /// <summary>
        /// There is no whole-store label here. A rule without a product always shows "Departamento:
        /// " followed by the department name, or nothing if none is loaded.
        /// </summary>
        public string Aplica => R.Producto?.Nombre is { } n ? "Producto: " + n : "Departamento: " + R.Categoria?.Nombre;
        public decimal Puntos => R.PuntosPorUnidad;
        public string Estado => R.Activa ? "Activa" : "Inactiva";
    }
}
