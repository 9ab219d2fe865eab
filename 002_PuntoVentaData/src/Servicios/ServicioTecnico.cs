using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Texto;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Servicio técnico / reparaciones: recibir un equipo, anotar la falla, cobrar los
/// repuestos y la mano de obra y entregarlo. El cobro reutiliza el checkout de ventas —la orden
/// se abre en el carrito como venta vinculada y se cierra al cobrar—.
/// </summary>
public sealed class ServicioTecnico
{
    /// <summary>Vínculo del carrito de ventas hacia la orden.</summary>
    public const string Vinculo = "servicio_tecnico";

    /// <summary>
    /// These states are terminal; listing, editing and loading into the cart all check against this
    /// set.
    /// </summary>
    private static readonly string[] Cerrados = ["entregado", "anulado"];

    private PuntoVentaDbContext _db;

    public ServicioTecnico(PuntoVentaDbContext db)
    {
        _db = db;
    }

    /// <summary>Registra el ingreso de un equipo. Los detalles nacen desde el diagnóstico en adelante.</summary>
    public async Task<OrdenServicio> RecibirAsync(OrdenServicio datos, long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(datos.ClienteNombre))
            throw new InvalidOperationException("Escriba el nombre del cliente.");
        if (string.IsNullOrWhiteSpace(datos.Equipo))
            throw new InvalidOperationException("Indique el equipo (celular, laptop, impresora…).");
        if (string.IsNullOrWhiteSpace(datos.FallaReportada))
            throw new InvalidOperationException("Describa la falla que reporta el cliente.");
        if (datos.CostoEstimado < 0)
            throw new InvalidOperationException("El costo estimado no puede ser negativo.");

        var ahora = ConfiguracionRegional.AhoraLima();

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        var o = new OrdenServicio
        {
            Numero = await _db.OrdenesServicio.MaxAsync(x => (long?)x.Numero, ct) + 1 ?? 1,
            ClienteId = datos.ClienteId,
            ClienteTipoDoc = datos.ClienteTipoDoc,
            ClienteNumDoc = Limpio(datos.ClienteNumDoc),
            ClienteNombre = datos.ClienteNombre.Trim().ToUpperInvariant(),
            Telefono = Limpio(datos.Telefono),
            Equipo = datos.Equipo.Trim(),
            Marca = Limpio(datos.Marca),
            Modelo = Limpio(datos.Modelo),
            NumeroSerie = Limpio(datos.NumeroSerie),
            Accesorios = Limpio(datos.Accesorios),
            FallaReportada = datos.FallaReportada.Trim(),
            RecibidoEn = ahora,
            FechaPrometida = datos.FechaPrometida,
            TecnicoId = datos.TecnicoId,
            CostoEstimado = datos.CostoEstimado,
            DiasGarantia = Math.Max(0, datos.DiasGarantia),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        };
        // Every order starts with a "recibido" log entry at the same instant as RecibidoEn.
        o.Eventos.Add(new OrdenServicioEvento
        {
            Fecha = ahora,
            Estado = "recibido",
            Comentario = "Equipo recibido",
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        });
        _db.OrdenesServicio.Add(o);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return o;
    }

    /// <summary>Orden con el detalle de repuestos/mano de obra, el técnico y la bitácora.</summary>
    public Task<OrdenServicio> ObtenerAsync(long id, CancellationToken ct = default)
        => _db.OrdenesServicio.AsNoTracking()
            .Include(o => o.Detalles)
            .Include(o => o.Tecnico)
            .Include(o => o.Eventos).ThenInclude(e => e.Usuario)
            .FirstAsync(o => o.Id == id, ct);

    /// <summary>
    /// Órdenes para el monitor: las no cerradas por defecto (las que están en el taller);
    /// el buscador filtra por número, cliente, celular, modelo o serie.
    /// </summary>
    public async Task<List<OrdenServicio>> ListarAsync(string? texto, bool incluirCerradas,
        CancellationToken ct = default)
    {
        var q = _db.OrdenesServicio.AsNoTracking().Include(o => o.Tecnico).AsQueryable();
        if (!incluirCerradas)
            q = q.Where(o => !Cerrados.Contains(o.Estado));

        // The newest 1000 orders by number are loaded first and the words are filtered in memory,
        // so a match older than those 1000 is not found.
        var lista = await q.OrderByDescending(o => o.Numero).Take(1000).ToListAsync(ct);
        if (string.IsNullOrWhiteSpace(texto)) return lista;

        var palabras = TextoBusqueda.Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return lista.Where(o =>
        {
            var donde = TextoBusqueda.Normalizar(
                $"{o.NumeroTexto} {o.ClienteNombre} {o.ClienteNumDoc} {o.Telefono} {o.Equipo} {o.Marca} {o.Modelo} {o.NumeroSerie}");
            // Every word must appear somewhere in the joined fields, in any order; "samsung 987"
            // matches an order whose brand holds the first word and phone the second.
            return palabras.All(donde.Contains);
        }).ToList();
    }

    /// <summary>
    /// Guarda diagnóstico, trabajo, técnico, fecha prometida, costo, garantía y las
    /// <paramref name="lineas"/> (repuestos y mano de obra con su precio) de una orden no cerrada.
    /// </summary>
    public async Task ActualizarAsync(long id, string? diagnostico, string? trabajo, long? tecnicoId,
        DateOnly? fechaPrometida, decimal costoEstimado, int diasGarantia,
        IReadOnlyCollection<LineaServicioIngresada> lineas, long usuarioId,
        CancellationToken ct = default)
    {
        var o = await EditableAsync(id, ct);
        // Every line is checked before any field changes, so a bad line leaves the order
        // untouched.
        if (lineas.Any(l => l.Cantidad <= 0 || l.PrecioUnitario < 0 || string.IsNullOrWhiteSpace(l.Descripcion)))
            throw new InvalidOperationException("Cada línea necesita descripción, cantidad y precio.");

        o.Diagnostico = Limpio(diagnostico);
        o.TrabajoRealizado = Limpio(trabajo);
        o.TecnicoId = tecnicoId;
        o.FechaPrometida = fechaPrometida;
        o.CostoEstimado = Math.Max(0, costoEstimado);
        o.DiasGarantia = Math.Max(0, diasGarantia);

        // Lines are replaced, never merged: all old rows are deleted and rebuilt from the lines
        // given, so leaving a line out removes it.
        _db.OrdenServicioDetalles.RemoveRange(o.Detalles);
        o.Detalles.Clear();
        foreach (var l in lineas)
        {
            o.Detalles.Add(new OrdenServicioDetalle
            {
                ProductoId = l.ProductoId,
                Descripcion = l.Descripcion.Trim(),
                Cantidad = l.Cantidad,
                PrecioUnitario = Math.Round(l.PrecioUnitario, 2),
                Importe = Math.Round(l.Cantidad * l.PrecioUnitario, 2),
                CreadoPor = usuarioId,
            });
        }
        // Total is always the sum of the rounded line amounts; CostoEstimado is a separate figure
        // and is not used here.
        o.Total = o.Detalles.Sum(d => d.Importe);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Cambia el estado de la orden dejando constancia en la bitácora. La orden con importe
    /// se entrega desde su cobro (<see cref="AlCobrarAsync"/>); escribir "entregado" a mano
    /// queda bloqueado mientras tenga importe y no esté cobrada.
    /// </summary>
    public async Task CambiarEstadoAsync(long id, string estado, string? comentario, long usuarioId,
        CancellationToken ct = default)
    {
        // "recibido" is rejected because only RecibirAsync may write it, as the first log entry.
        if (EstadoOrdenServicio.Todos.All(e => e.Item1 != estado) || estado == "recibido")
            throw new InvalidOperationException("Estado no válido.");

        var o = await EditableAsync(id, ct);
        if (estado == "anulado" && string.IsNullOrWhiteSpace(comentario))
            throw new InvalidOperationException("Indique el motivo de la anulación.");
        // An order with a total can only become "entregado" here once a sale is linked. An order
        // with total 0 may be delivered by hand.
        if (estado == "entregado" && o.Total > 0 && o.VentaId is null)
            throw new InvalidOperationException("La orden tiene importe: cóbrela en Ventas para entregarla.");

        o.Estado = estado;
        if (estado == "entregado")
            o.EntregadoEn = ConfiguracionRegional.AhoraLima();
        o.Eventos.Add(new OrdenServicioEvento
        {
            Fecha = ConfiguracionRegional.AhoraLima(),
            Estado = estado,
            Comentario = Limpio(comentario),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        });
        await _db.SaveChangesAsync(ct);
    }

    private async Task<OrdenServicio> EditableAsync(long id, CancellationToken ct)
    {
        var o = await _db.OrdenesServicio
            .Include(x => x.Detalles).Include(x => x.Eventos)
            .FirstAsync(x => x.Id == id, ct);
        // Delivered and cancelled orders are read-only; every edit and status change loads through
        // here.
        if (Cerrados.Contains(o.Estado))
            throw new InvalidOperationException(
                $"La orden {o.NumeroTexto} está {EstadoOrdenServicio.Nombre(o.Estado).ToLowerInvariant()}.");
        return o;
    }

    /// <summary>
    /// Abre la orden en el carrito de ventas: repuestos del inventario, mano de obra como
    /// varios y el cliente resuelto. Falla si la orden ya está cerrada o no tiene líneas.
    /// </summary>
    public async Task CargarEnCarritoAsync(long id, CarritoVenta carrito, CancellationToken ct = default)
    {
        var o = await ObtenerAsync(id, ct);
        if (Cerrados.Contains(o.Estado))
            throw new InvalidOperationException(
                $"La orden {o.NumeroTexto} está {EstadoOrdenServicio.Nombre(o.Estado).ToLowerInvariant()}.");
        if (o.Detalles.Count == 0)
            throw new InvalidOperationException("Agregue repuestos o mano de obra a la orden antes de cobrar.");

        // Los repuestos con producto vuelven del inventario con el precio de la orden; el
        // resto entra como varios con la descripción y el precio de la orden.
        var ids = o.Detalles.Where(d => d.ProductoId.HasValue).Select(d => d.ProductoId!.Value).Distinct().ToList();
        var productos = await _db.Productos.AsNoTracking()
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var varios = await new ServicioProductos(_db).VariosAsync(ct)
            ?? throw new InvalidOperationException("Falta el producto de sistema \"Varios\".");

        // Ordered by Id so the cart lists lines in the order they were entered.
        foreach (var d in o.Detalles.OrderBy(x => x.Id))
        {
            // A part whose product was deleted or never linked falls back to the "Varios" path,
            // keeping the order's description and price.
            if (d.ProductoId is { } pid && productos.TryGetValue(pid, out var p))
                carrito.Agregar(ServicioProductos.AVenta(p) with
                {
                    PrecioVenta = d.PrecioUnitario, PrecioMayoreo = null, CantidadMayoreo = null,
                }, d.Cantidad);
            else
                carrito.AgregarVarios(varios, $"{d.Descripcion} ({o.NumeroTexto})",
                    d.PrecioUnitario, d.Cantidad);
        }

        // A customer whose record was deleted falls back to the document stored on the order. With
        // no document, the cart's customer is left as it was.
        if (o.ClienteId is { } cid &&
            await _db.Clientes.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cid, ct) is { } cliente)
            carrito.Cliente = ServicioClientes.AVenta(cliente);
        else if (!string.IsNullOrWhiteSpace(o.ClienteNumDoc))
            carrito.Cliente = new ClienteVenta(0, o.ClienteTipoDoc, o.ClienteNumDoc, o.ClienteNombre, null)
            {
                Telefono = o.Telefono,
            };

        // These link fields let the sale, when saved, find this order and call AlCobrarAsync with
        // its Id.
        carrito.VinculoTipo = Vinculo;
        carrito.VinculoId = o.Id;
        carrito.Referencia = o.NumeroTexto;
    }

    /// <summary>
    /// Al guardar el cobro del carrito: enlaza la venta a la orden y la da por entregada
    /// (el cliente se lleva el equipo al pagar).
    /// </summary>
    internal static async Task AlCobrarAsync(PuntoVentaDbContext db, long id, Venta venta,
        CancellationToken ct)
    {
        var o = await db.OrdenesServicio.Include(x => x.Eventos)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // Returns without error when the order is missing or already delivered or cancelled, so a
        // sale still saves. There is no SaveChanges here: the changes are written by whoever saves
        // the sale, in that same save.
        if (o is null || Cerrados.Contains(o.Estado)) return;

        o.VentaId = venta.Id;
        o.Estado = "entregado";
        // Delivery time and the log entry take the sale's own timestamp and user, not the current
        // clock, so the order and the receipt agree.
        o.EntregadoEn = venta.FechaHora;
        o.Eventos.Add(new OrdenServicioEvento
        {
            Fecha = venta.FechaHora,
            Estado = "entregado",
            Comentario = $"Cobrado (venta #{venta.Id}) y entregado",
            UsuarioId = venta.UsuarioId,
            CreadoPor = venta.UsuarioId,
        });
    }

    /// <summary>Partes del ticket de ingreso: el cuerpo de la orden y el pie con las condiciones.</summary>
    public static TicketPartes TicketRecepcion(OrdenServicio o, DatosEmpresa empresa, int columnas)
    {
        var sb = new System.Text.StringBuilder();
        void Linea(string? s = null) => sb.AppendLine(s);
        void Centro(string s)
        {
            foreach (var l in GeneradorTicket.Partir(s, columnas))
                Linea(l.PadLeft((columnas + l.Length) / 2).PadRight(columnas));
        }

        void Texto(string s)
        {
            foreach (var l in GeneradorTicket.Partir(s, columnas)) Linea(l);
        }

        void Separador() => Linea(new string('-', columnas));

        var cu = ConfiguracionRegional.Cultura;
        if (!string.IsNullOrWhiteSpace(empresa.NombreComercial)) Centro(empresa.NombreComercial.ToUpperInvariant());
        Centro(empresa.RazonSocial.ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(empresa.Telefono)) Centro("Telf. " + empresa.Telefono);
        Separador();
        Centro("ORDEN DE SERVICIO TÉCNICO");
        Centro(o.NumeroTexto);
        Separador();
        Texto("Recibido: " + o.RecibidoEn.ToString("dd/MM/yyyy HH:mm", cu));
        if (o.FechaPrometida is { } pr) Texto("Entrega estimada: " + pr.ToString("dd/MM/yyyy", cu));
        Texto("Cliente: " + o.ClienteNombre);
        if (o.ClienteNumDoc is not null) Texto("Doc.: " + o.ClienteNumDoc);
        if (o.Telefono is not null) Texto("Celular: " + o.Telefono);
        Separador();
        Texto("Equipo: " + string.Join(" ", new[] { o.Equipo, o.Marca, o.Modelo }.Where(s => !string.IsNullOrWhiteSpace(s))));
        if (o.NumeroSerie is not null) Texto("Serie/IMEI: " + o.NumeroSerie);
        if (o.Accesorios is not null) Texto("Accesorios: " + o.Accesorios);
        Texto("Falla reportada: " + o.FallaReportada);
        // The estimate is printed only when positive; 0 means no estimate was given.
        if (o.CostoEstimado > 0) Texto("Costo estimado: S/ " + o.CostoEstimado.ToString("#,##0.00", cu));
        Separador();
        // The body is captured before clearing the builder so the same local helpers can write the
        // footer into a separate part.
        var original = sb.ToString();
        sb.Clear();
        Centro("Presente este ticket para retirar su equipo.");
        Centro("Equipos no recogidos en 90 días podrán");
        Centro("ser dispuestos según ley.");
        return new TicketPartes(original, null, sb.ToString());
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, so the ticket's "is not null" checks and the
    /// search treat an empty field the same as an absent one.
    /// </summary>
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
