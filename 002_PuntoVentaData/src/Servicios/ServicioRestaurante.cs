/*
 * Runs a restaurant floor on top of the EF Core context: tables, orders (comandas) and their dish
 * lines, each line moving from pending to kitchen, ready or served, or to voided. An order counts
 * as active while its state is "abierta" or "precuenta". Most methods that change an order load it
 * tracked through ComandaEditableAsync, which rejects other states; they then edit entities, call
 * Recalcular to rebuild the total and save. Display reads use AsNoTracking. The usual path is
 * AbrirAsync, AgregarAsync, EnviarCocinaAsync, MarcarAsync from the kitchen screen, PrecuentaAsync
 * and then CargarEnCarritoAsync into a sale cart, while AnularAsync and UnirAsync close an order
 * without a sale.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>Salón: mesas, mozos y comandas de restaurante.</summary>
public sealed class ServicioRestaurante
{
    /// <summary>
    /// Every method goes through this one context. Entities loaded with tracking by one call stay
    /// in its change tracker for later calls until UnirAsync clears it.
    /// </summary>
    private PuntoVentaDbContext _db;

    public ServicioRestaurante(PuntoVentaDbContext db)
    {
        _db = db;
    }

    // ---------------- Mesas ----------------
    public Task<List<MesaRestaurante>> MesasAsync(bool incluirInactivas = false, CancellationToken ct = default) =>
        _db.MesasRestaurante.AsNoTracking()
            .Where(m => incluirInactivas || m.Activa)
            .OrderBy(m => m.Area)
            .ThenBy(m => m.Orden)
            .ThenBy(m => m.Nombre)
            .ToListAsync(ct);

    /// <summary>
    /// Returns a user-facing error message, or null once saved. Id 0 means a new table. Trimming
    /// runs before the checks, so a name of only spaces becomes empty and is rejected.
    /// </summary>
    public async Task<string?> GuardarMesaAsync(MesaRestaurante mesa, CancellationToken ct = default)
    {
        mesa.Nombre = mesa.Nombre.Trim();
        // A blank area falls back to "Salón", the same default CrearMesasAsync uses.
        mesa.Area = string.IsNullOrWhiteSpace(mesa.Area) ? "Salón" : mesa.Area.Trim();
        if (mesa.Nombre.Length == 0)
            return "Escriba el nombre de la mesa.";
        if (mesa.Capacidad < 1 || mesa.Capacidad > 50)
            return "La capacidad va de 1 a 50 personas.";
        // The table itself is excluded, so saving it with its own name passes. The comparison uses
        // the trimmed name.
        if (await _db.MesasRestaurante.AnyAsync(m => m.Id != mesa.Id && m.Nombre == mesa.Nombre, ct))
            return "Ya existe una mesa con ese nombre.";
        // Only an existing table can hold orders, so the occupancy check runs only when
        // deactivating one with Id other than 0.
        if (!mesa.Activa && mesa.Id != 0)
            if (await _db.Comandas.AnyAsync(c => c.MesaId == mesa.Id && Activas.Contains(c.Estado), ct))
                return "La mesa tiene una comanda abierta.";

        if (mesa.Id == 0)
            _db.MesasRestaurante.Add(mesa);
        else
            _db.MesasRestaurante.Update(mesa);
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Crea varias mesas de una: nombre correlativo, misma área y capacidad.</summary>
    public async Task<int> CrearMesasAsync(string area, int cantidad, int capacidad, CancellationToken ct = default)
    {
        // Unlike GuardarMesaAsync, a bad count throws instead of returning a message.
        if (cantidad < 1 || cantidad > 100)
            throw new InvalidOperationException("Entre 1 y 100 mesas.");
        // Names of every table, active or not, so no new table reuses one.
        var existentes = await _db.MesasRestaurante.Select(m => m.Nombre).ToListAsync(ct);
        int creadas = 0;
        // Numbers fill gaps. With "Mesa 1" and "Mesa 3" taken and cantidad 2, n=2 and n=4 are
        // created, with Orden 2 and 4. The n<1000 bound can stop the loop early, so the return
        // value is the real count, which may be below cantidad.
        for (int n = 1; creadas < cantidad && n < 1000; n++)
        {
            var nombre = $"Mesa {n}";
            if (existentes.Contains(nombre)) continue;
            _db.MesasRestaurante.Add(new MesaRestaurante
                { Nombre = nombre, Area = string.IsNullOrWhiteSpace(area) ? "Salón" : area.Trim(), Capacidad = capacidad, Orden = n });
            creadas++;
        }
        // One save for the whole batch.
        await _db.SaveChangesAsync(ct);
        return creadas;
    }

    /// <summary>Estado de cada mesa: libre, o la comanda que la ocupa.</summary>
    public async Task<List<EstadoMesa>> PlanoAsync(CancellationToken ct = default)
    {
        // Only active tables appear on the plan.
        var mesas = await MesasAsync(ct: ct);
        var abiertas = await ComandasActivasAsync(ct);
        // Each table is paired with the first active order on its Id, or null when it is free.
        return mesas.Select(m => new EstadoMesa(m, abiertas.FirstOrDefault(c => c.MesaId == m.Id))).ToList();
    }

    /// <summary>Comandas que todavía no se cobran (mesa, para llevar y delivery).</summary>
    public Task<List<Comanda>> ComandasActivasAsync(CancellationToken ct = default) =>
        _db.Comandas.AsNoTracking()
            .Include(c => c.Detalles)
            .Include(c => c.Mesa)
            .Include(c => c.Mozo)
            .Where(c => Activas.Contains(c.Estado))
            .OrderBy(c => c.AbiertaEn)
            .ToListAsync(ct);

    /// <summary>
    /// FirstAsync throws when the id does not exist. The result is a detached copy with its lines,
    /// table and waiter.
    /// </summary>
    public Task<Comanda> ObtenerAsync(long id, CancellationToken ct = default) =>
        _db.Comandas.AsNoTracking()
            .Include(c => c.Detalles)
            .Include(c => c.Mesa)
            .Include(c => c.Mozo)
            .FirstAsync(c => c.Id == id, ct);

    /// <summary>Abre la mesa con su comanda. Sin mesa = para llevar o delivery.</summary>
    public async Task<Comanda> AbrirAsync(long? mesaId, string tipoServicio, int personas,
        string? clienteNombre, string? telefono, string? direccion, long mozoId, CancellationToken ct = default)
    {
        // The service type must be one of these exact lowercase strings.
        if (tipoServicio is not ("mesa" or "llevar" or "delivery"))
            throw new InvalidOperationException("Tipo de servicio no válido.");
        if (tipoServicio == "mesa" && mesaId is null)
            throw new InvalidOperationException("Elija la mesa.");
        // Takeaway and delivery ignore any table passed in.
        if (tipoServicio != "mesa")
            mesaId = null;
        if (tipoServicio == "delivery" && string.IsNullOrWhiteSpace(direccion))
            throw new InvalidOperationException("El delivery necesita la dirección.");
        // The guest count is checked for every service type, takeaway included.
        if (personas is < 1 or > 99)
            throw new InvalidOperationException("Personas entre 1 y 99.");

        // The occupancy check and the number assignment share one transaction. Leaving by an
        // exception disposes it without commit.
        await using var transaccion = await _db.Database.BeginTransactionAsync(ct);
        if (mesaId is not null)
        {
            var mesa = await _db.MesasRestaurante.AsNoTracking().FirstAsync(m => m.Id == mesaId, ct);
            if (!mesa.Activa)
                throw new InvalidOperationException($"{mesa.Nombre} está desactivada.");
            // A table holds at most one order in "abierta" or "precuenta".
            if (await _db.Comandas.AnyAsync(c => c.MesaId == mesaId && Activas.Contains(c.Estado), ct))
                throw new InvalidOperationException($"{mesa.Nombre} ya está ocupada.");
        }

        // The maximum covers all orders, voided ones included. With no orders it is 0, so the
        // first Numero is 1. After 41 comes 42.
        var ultimo = await _db.Comandas.MaxAsync(c => (long?)c.Numero, ct) ?? 0;
        var comanda = new Comanda
        {
            Numero = ultimo + 1,
            MesaId = mesaId,
            TipoServicio = tipoServicio,
            AbiertaEn = ConfiguracionRegional.AhoraLima(),
            MozoId = mozoId,
            Personas = personas,
            ClienteNombre = Limpio(clienteNombre),
            Telefono = Limpio(telefono),
            Direccion = Limpio(direccion),
            CreadoPor = mozoId
        };
        _db.Comandas.Add(comanda);
        // Saving assigns the Id of the returned order before the commit.
        await _db.SaveChangesAsync(ct);
        await transaccion.CommitAsync(ct);
        return comanda;
    }

    // ---------------- Platos ----------------
    public async Task AgregarAsync(long comandaId, long productoId, decimal cantidad, string? nota,
        long usuarioId, CancellationToken ct = default)
    {
        if (cantidad <= 0)
            throw new InvalidOperationException("La cantidad debe ser mayor a cero.");
        // Loads the order tracked with its lines and rejects orders that are no longer active.
        var comanda = await ComandaEditableAsync(comandaId, ct);
        var producto = await _db.Productos.AsNoTracking().FirstAsync(x => x.Id == productoId, ct);
        if (!producto.Activo)
            throw new InvalidOperationException($"{producto.Nombre} está desactivado.");
        // Products flagged EsVarios or EsBolsaIcbper are refused on an order.
        if (producto.EsVarios || producto.EsBolsaIcbper)
            throw new InvalidOperationException("Ese artículo se agrega al cobrar, no en la comanda.");
        // For non-weighed products, 2.0 passes and 1.5 is rejected.
        if (!producto.EsPesable && cantidad != decimal.Truncate(cantidad))
            throw new InvalidOperationException("Este producto va por unidades enteras.");

        // The note is normalized first, so a blank note and a null note match when merging.
        nota = Limpio(nota);
        // Only a pending line with the same product and note is merged. A line already sent is
        // never increased, so a later round gets its own line.
        var plato = comanda.Detalles.FirstOrDefault(d => d.ProductoId == productoId
            && d.Estado == "pendiente" && d.Nota == nota);
        if (plato is not null)
        {
            // Dos veces el mismo plato sin enviar: se suman.
            plato.Cantidad += cantidad;
            // The merged line keeps its stored price, not the current catalog price. For example,
            // 2 at 12.50 plus 1 gives 3 × 12.50 = 37.50.
            plato.Importe = Math.Round(plato.Cantidad * plato.PrecioUnitario, 2);
        }
        else
        {
            comanda.Detalles.Add(new ComandaDetalle
            {
                ProductoId = productoId,
                Descripcion = producto.Nombre,
                Cantidad = cantidad,
                PrecioUnitario = producto.PrecioVenta,
                Importe = Math.Round(cantidad * producto.PrecioVenta, 2),
                Nota = nota,
                CreadoPor = usuarioId
            });
        }
        // Adding a dish reopens an order that was in "precuenta".
        comanda.Estado = "abierta";
        Recalcular(comanda);
        await _db.SaveChangesAsync(ct);
    }

    public async Task CambiarCantidadAsync(long detalleId, decimal cantidad, CancellationToken ct = default)
    {
        // The order's other lines are loaded too, so Recalcular sums all of them.
        var detalle = await _db.ComandaDetalles
            .Include(x => x.Comanda).ThenInclude(c => c.Detalles)
            .FirstAsync(x => x.Id == detalleId, ct);
        if (!Activas.Contains(detalle.Comanda.Estado))
            throw new InvalidOperationException("La comanda ya no está abierta.");
        if (detalle.Estado != "pendiente")
            throw new InvalidOperationException("El plato ya se envió a cocina: anúlelo y agregue uno nuevo.");

        // Zero or a negative quantity deletes the line instead of rejecting the input.
        if (cantidad <= 0)
        {
            _db.ComandaDetalles.Remove(detalle);
            // The line also leaves the in-memory collection, so Recalcular drops it before the
            // save.
            detalle.Comanda.Detalles.Remove(detalle);
        }
        else
        {
            detalle.Cantidad = cantidad;
            detalle.Importe = Math.Round(cantidad * detalle.PrecioUnitario, 2);
        }
        Recalcular(detalle.Comanda);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Quita un plato. El que ya está en cocina no se borra: se anula por escrito y se devuelve.</summary>
    public async Task<ComandaDetalle?> AnularPlatoAsync(long detalleId, string? motivo,
        long usuarioId, CancellationToken ct = default)
    {
        var detalle = await _db.ComandaDetalles
            .Include(x => x.Comanda).ThenInclude(c => c.Detalles)
            .FirstAsync(x => x.Id == detalleId, ct);
        var comanda = detalle.Comanda;
        if (!Activas.Contains(comanda.Estado))
            throw new InvalidOperationException("La comanda ya no está abierta.");
        if (detalle.Estado == "anulado")
            throw new InvalidOperationException("El plato ya está anulado.");

        ComandaDetalle? anulado = null;
        // A line that was never sent is deleted outright, and the method returns null.
        if (detalle.Estado == "pendiente")
        {
            _db.ComandaDetalles.Remove(detalle);
            comanda.Detalles.Remove(detalle);
        }
        else
        {
            // A sent line needs a reason. It stays as "anulado" with an audit entry and is
            // returned to the caller.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("El plato ya se envió a cocina: escriba el motivo de la anulación.");
            detalle.Estado = "anulado";
            detalle.MotivoAnulacion = motivo.Trim();
            anulado = detalle;
            // The audit text is built after the state change, so EstadoPlato.Nombre receives
            // "anulado".
            _db.Auditorias.Add(new Auditoria
            {
                UsuarioId = usuarioId,
                Accion = "plato_anulado",
                Tabla = "comanda_detalle",
                RegistroId = detalle.Id,
                Fecha = ConfiguracionRegional.AhoraLima(),
                ValorNuevo = $"{comanda.NumeroTexto} {detalle.Cantidad:0.###} {detalle.Descripcion} " +
                    $"({EstadoPlato.Nombre(detalle.Estado)}): {motivo.Trim()}"
            });
        }
        Recalcular(comanda);
        await _db.SaveChangesAsync(ct);
        return anulado;
    }

    /// <summary>Manda a cocina lo pendiente. Devuelve la ronda y los platos enviados.</summary>
    public async Task<(int Ronda, List<ComandaDetalle> Platos)> EnviarCocinaAsync(long comandaId,
        CancellationToken ct = default)
    {
        var comanda = await ComandaEditableAsync(comandaId, ct);
        // Pending lines go out in the order they were created.
        var pendientes = comanda.Detalles.Where(d => d.Estado == "pendiente").OrderBy(d => d.Id).ToList();
        // With nothing pending, round 0 and an empty list come back and nothing is saved.
        if (pendientes.Count == 0)
            return (0, []);

        // The round is one above the highest on any line of the order, voided or not. With rounds
        // 0, 1 and 2 present, the new round is 3.
        int ronda = comanda.Detalles.Max(d => d.Ronda) + 1;
        // All lines of a round share one send time.
        var ahora = ConfiguracionRegional.AhoraLima();
        foreach (var plato in pendientes)
        {
            plato.Estado = "en_cocina";
            plato.Ronda = ronda;
            plato.EnviadoEn = ahora;
        }
        await _db.SaveChangesAsync(ct);
        return (ronda, pendientes);
    }

    /// <summary>Platos en cocina para la pantalla de cocina: más viejos primero.</summary>
    public async Task<List<PlatoCocina>> CocinaAsync(bool incluirListos = true, CancellationToken ct = default)
    {
        // With incluirListos false, lines that are already ready drop off the screen.
        var estados = incluirListos ? new[] { "en_cocina", "listo" } : new[] { "en_cocina" };
        var platos = await _db.ComandaDetalles
            .AsNoTracking()
            .Include(d => d.Comanda)
            .ThenInclude(c => c.Mesa)
            .Where(d => estados.Contains(d.Estado) && Activas.Contains(d.Comanda.Estado))
            .OrderBy(d => d.EnviadoEn).ThenBy(d => d.Id)
            .ToListAsync(ct);
        // A line without EnviadoEn shows its CreadoEn time instead.
        return platos.Select(d => new PlatoCocina(d.Id, d.ComandaId, d.Comanda.Lugar, d.Comanda.NumeroTexto,
            d.Cantidad, d.Descripcion, d.Nota, d.Estado, d.EnviadoEn ?? d.CreadoEn, d.Ronda)).ToList();
    }

    public async Task MarcarAsync(long detalleId, string estado, CancellationToken ct = default)
    {
        // Any move among these three states is accepted, backwards included.
        if (estado is not ("en_cocina" or "listo" or "servido"))
            throw new InvalidOperationException("Estado no válido.");
        var detalle = await _db.ComandaDetalles.FirstAsync(x => x.Id == detalleId, ct);
        if (detalle.Estado is "pendiente" or "anulado")
            throw new InvalidOperationException("El plato no está en cocina.");
        detalle.Estado = estado;
        // ListoEn is set only when moving to "listo". Other moves keep its earlier value.
        if (estado == "listo")
            detalle.ListoEn = ConfiguracionRegional.AhoraLima();
        await _db.SaveChangesAsync(ct);
    }

    // ---------------- Mesas de la comanda ----------------
    /// <summary>Mueve la comanda a otra mesa libre.</summary>
    public async Task MoverAsync(long comandaId, long mesaDestinoId, CancellationToken ct = default)
    {
        var comanda = await ComandaEditableAsync(comandaId, ct);
        // Moving to the same table does nothing.
        if (comanda.MesaId == mesaDestinoId)
            return;
        var destino = await _db.MesasRestaurante.AsNoTracking().FirstAsync(m => m.Id == mesaDestinoId, ct);
        // The destination must not hold another active order.
        if (await _db.Comandas.AnyAsync(x => x.MesaId == mesaDestinoId && Activas.Contains(x.Estado), ct))
            throw new InvalidOperationException($"{destino.Nombre} está ocupada.");
        comanda.MesaId = mesaDestinoId;
        // A takeaway or delivery order moved onto a table becomes a table order.
        comanda.TipoServicio = "mesa";
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Pasa los platos de una comanda a otra y anula la de origen.</summary>
    public async Task UnirAsync(long origenId, long destinoId, long usuarioId, CancellationToken ct = default)
    {
        if (origenId == destinoId)
            throw new InvalidOperationException("Elija otra comanda.");
        var origen = await ComandaEditableAsync(origenId, ct);
        var destino = await ComandaEditableAsync(destinoId, ct);
        // Every line moves, voided ones included. The copy made by ToList allows reassigning while
        // iterating.
        foreach (var plato in origen.Detalles.ToList())
            plato.ComandaId = destino.Id;
        // Guest counts add up. Orders of 2 and 3 people give 5.
        destino.Personas += origen.Personas;
        origen.Estado = "anulada";
        origen.MotivoAnulacion = $"Unida a {destino.NumeroTexto}";
        origen.CerradaEn = ConfiguracionRegional.AhoraLima();
        // The origin total is zeroed, unlike AnularAsync, which keeps the total.
        origen.Total = 0;
        await _db.SaveChangesAsync(ct);
        // Clearing drops every tracked entity in the shared context. The destination is then
        // reloaded with its lines from the database, so Recalcular sums the moved lines too.
        _db.ChangeTracker.Clear();
        Recalcular(await _db.Comandas.Include(x => x.Detalles).FirstAsync(x => x.Id == destinoId, ct));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Pone la comanda en precuenta.</summary>
    public async Task<Comanda> PrecuentaAsync(long comandaId, CancellationToken ct = default)
    {
        var comanda = await ComandaEditableAsync(comandaId, ct);
        // All is true on an empty list, so an order with no lines at all is also rejected.
        if (comanda.Detalles.All(d => d.Estado == "anulado"))
            throw new InvalidOperationException("La comanda no tiene platos.");
        comanda.Estado = "precuenta";
        await _db.SaveChangesAsync(ct);
        // Returns a fresh untracked copy with table and waiter loaded.
        return await ObtenerAsync(comandaId, ct);
    }

    public async Task AnularAsync(long comandaId, string? motivo, long usuarioId, CancellationToken ct = default)
    {
        var comanda = await ComandaEditableAsync(comandaId, ct);
        // A reason is required once any line is in "en_cocina", "listo" or "servido".
        var conCocina = comanda.Detalles.Any(d => d.Estado is not ("pendiente" or "anulado"));
        if (conCocina && string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("La comanda tiene platos enviados a cocina: escriba el motivo.");
        comanda.Estado = "anulada";
        // A blank reason is stored as null, while the audit text below uses the raw value.
        comanda.MotivoAnulacion = Limpio(motivo);
        comanda.CerradaEn = ConfiguracionRegional.AhoraLima();
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId,
            Accion = "comanda_anulada",
            Tabla = "comanda",
            RegistroId = comanda.Id,
            Fecha = comanda.CerradaEn!.Value,
            ValorNuevo = $"{comanda.NumeroTexto} {comanda.Total:0.00}: {motivo}"
        });
        await _db.SaveChangesAsync(ct);
    }

    // ---------------- Hacia la venta ----------------
    /// <summary>Pasa la comanda al carrito. Devuelve avisos (platos sin enviar, etc.).</summary>
    public async Task<List<string>> CargarEnCarritoAsync(long comandaId, CarritoVenta carrito,
        CancellationToken ct = default)
    {
        // An untracked read, so nothing on the order changes here. Its state stays as it was.
        var comanda = await ObtenerAsync(comandaId, ct);
        if (!Activas.Contains(comanda.Estado))
            throw new InvalidOperationException($"La comanda {comanda.NumeroTexto} está {EstadoComanda.Nombre(comanda.Estado).ToLowerInvariant()}.");
        // Voided lines are skipped and the rest keep their creation order.
        var platos = comanda.Detalles.Where(d => d.Estado != "anulado").OrderBy(d => d.Id).ToList();
        if (platos.Count == 0)
            throw new InvalidOperationException("La comanda no tiene platos.");

        var avisos = new List<string>();
        // Unsent dishes do not block loading. They only add a warning.
        if (platos.Any(d => d.Estado == "pendiente"))
            avisos.Add("Hay platos que no se enviaron a cocina.");

        // Los precios son los de la comanda: el catálogo puede haber cambiado.
        var ids = platos.Select(d => d.ProductoId).Distinct().ToList();
        // The indexer below throws if a line's product row is gone.
        var productos = await _db.Productos.AsNoTracking()
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        foreach (var plato in platos)
        {
            // The cart gets the price stored on the order line, with PrecioMayoreo and
            // CantidadMayoreo cleared.
            var venta = ServicioProductos.AVenta(productos[plato.ProductoId]) with
            {
                PrecioVenta = plato.PrecioUnitario,
                PrecioMayoreo = null,
                CantidadMayoreo = null
            };
            carrito.Agregar(venta, plato.Cantidad);
        }
        carrito.ComandaId = comanda.Id;
        // An order on a table is referenced by its Lugar, and any other order by its number.
        carrito.Referencia = comanda.MesaId is null ? comanda.NumeroTexto : comanda.Lugar;
        return avisos;
    }

    // ---------------- Auxiliares ----------------
    private async Task<Comanda> ComandaEditableAsync(long comandaId, CancellationToken ct)
    {
        // A tracked load with lines, for callers that edit and then save. A missing id throws from
        // FirstAsync.
        var comanda = await _db.Comandas.Include(x => x.Detalles).FirstAsync(x => x.Id == comandaId, ct);
        if (!Activas.Contains(comanda.Estado))
            throw new InvalidOperationException($"La comanda {comanda.NumeroTexto} está {EstadoComanda.Nombre(comanda.Estado).ToLowerInvariant()}.");
        return comanda;
    }

    private static void Recalcular(Comanda c)
    {
        // Voided lines do not count. A line of 2 × 12.50 = 25.00 plus a voided line of 8.00 gives
        // 25.00.
        c.Total = c.Detalles.Where(d => d.Estado != "anulado").Sum(d => d.Importe);
    }

    /// <summary>
    /// The states in which an order can still be edited or charged.
    /// </summary>
    private static readonly string[] Activas = ["abierta", "precuenta"];

    /// <summary>
    /// Turns null, empty or whitespace into null, and trims anything else.
    /// </summary>
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
