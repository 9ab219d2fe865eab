/*
 * Keeps per-warehouse stock rows alongside each product's total stock, where the main warehouse
 * has no row and its quantity is worked out as the product total minus the sum of that product's
 * warehouse rows. Movements change one warehouse row, if there is one, together with the product
 * total. Each movement also records a numbered movement and a kardex adjustment inside one
 * transaction. Transfers shift quantities between rows without touching the product total, so the
 * main warehouse's share moves only through that subtraction. The remaining methods read
 * warehouses, movements and transfers by date range, and list each product's stock split by
 * warehouse.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Almacenes y su stock. El stock total del producto es quien manda: lo que no está repartido en almacenes queda en el principal.
/// </summary>
public sealed class ServicioAlmacenes(PuntoVentaDbContext db)
{
    /// <summary>El almacén principal es la tienda misma: no necesita existir como fila.</summary>
    public const string NombrePrincipal = "Principal (tienda)";

    /// <summary>
    /// Inactive warehouses are left out unless incluirInactivos is true, and the returned entities
    /// are not tracked by the context.
    /// </summary>
    public Task<List<Almacen>> AlmacenesAsync(bool incluirInactivos = false, CancellationToken ct = default) =>
        db.Almacenes.AsNoTracking()
                    .Where(a => incluirInactivos || a.Activo)
                    .OrderBy(a => a.Nombre)
                    .ToListAsync(ct);

    /// <summary>
    /// Returns a message for the user when validation fails, or null after saving. The checks run
    /// in order: empty name, reserved main-warehouse name, name already used, and deactivating a
    /// warehouse that still holds stock.
    /// </summary>
    public async Task<string?> GuardarAsync(Almacen a, CancellationToken ct = default)
    {
        a.Nombre = a.Nombre.Trim();
        if (a.Nombre.Length == 0) return "Escriba el nombre del almacén.";
        // The reserved name is compared ignoring case, so "principal (TIENDA)" is also refused.
        if (a.Nombre.Equals(NombrePrincipal, StringComparison.OrdinalIgnoreCase))
            return "Ese nombre está reservado para el almacén principal.";
        // The record's own Id is excluded, so saving an existing warehouse under its unchanged
        // name passes.
        if (await db.Almacenes.AnyAsync(x => x.Id != a.Id && x.Nombre == a.Nombre, ct))
            return "Ya existe un almacén con ese nombre.";
        // Quitarle la casilla a un almacén con mercadería lo dejaría ahí, sumando al total sin que nadie pueda sacarlo por él: quedaría como fantasma, existente y a la vez invisible.
        if (!a.Activo && a.Id != 0 && await db.StocksAlmacen.AnyAsync(s => s.AlmacenId == a.Id && s.Cantidad != 0, ct))
            return "El almacén todavía tiene mercadería: trasládela antes de desactivarlo.";

        // Si el tipo que llega no está en la lista, se guarda como depósito.
        if (PuntoVenta.Core.Entidades.TipoAlmacen.Todos.All(t => t.Item1 != a.Tipo))
            a.Tipo = "deposito";
        // Blank optional fields are stored as null instead of empty or whitespace text.
        a.Direccion = string.IsNullOrWhiteSpace(a.Direccion) ? null : a.Direccion.Trim();
        a.Responsable = string.IsNullOrWhiteSpace(a.Responsable) ? null : a.Responsable.Trim();
        a.Telefono = string.IsNullOrWhiteSpace(a.Telefono) ? null : a.Telefono.Trim();

        // Id 0 means a new warehouse; any other Id is attached with Update, which marks every
        // property as modified.
        if (a.Id == 0) db.Almacenes.Add(a); else db.Almacenes.Update(a);
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Cuánto hay donde se pregunta. <c>null</c> es el principal: el stock del propio producto, no suma de filas.</summary>
    public async Task<decimal> DisponibleAsync(long? almacenId, long productoId, CancellationToken ct = default)
    {
        // For a named warehouse, a missing row returns the decimal default of 0.
        if (almacenId is { } id)
            return await db.StocksAlmacen.Where(s => s.AlmacenId == id && s.ProductoId == productoId)
                                         .Select(s => s.Cantidad).FirstOrDefaultAsync(ct);

        // For the main warehouse, FirstAsync throws if the product does not exist.
        var total = await db.Productos.Where(p => p.Id == productoId).Select(p => p.Stock).FirstAsync(ct);
        var porAlmacenes = (await db.StocksAlmacen.Where(s => s.ProductoId == productoId)
                                                  .Select(s => s.Cantidad).ToListAsync(ct)).Sum();

        // Example: product stock 50 with rows of 20 and 5 gives 25 in the main warehouse.
        return total - porAlmacenes;
    }

    /// <summary>Ingreso o salida de un almacén: el mismo asiento que un ajuste, con el almacén colgado.</summary>
    public async Task<MovimientoAlmacen> RegistrarMovimientoAsync(long? almacenId, long productoId, string tipo,
                                                                  decimal cantidad, decimal? costoUnitario,
                                                                  string motivo, long usuarioId, CancellationToken ct = default)
    {
        if (tipo is not (Kardex.Ingreso or Kardex.Salida)) throw new InvalidOperationException("Indique si es ingreso o salida.");
        // 2.5 passes, but 2.5001 fails because rounding to three decimals changes it.
        if (cantidad <= 0 || decimal.Round(cantidad, 3) != cantidad) throw new InvalidOperationException("La cantidad debe ser mayor a cero (hasta 3 decimales).");
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo (recepción, merma, consumo interno, conteo físico…).");
        // A null almacenId means the main warehouse, which has no row to check.
        if (almacenId is { } aid && !await db.Almacenes.AnyAsync(a => a.Id == aid && a.Activo, ct))
            throw new InvalidOperationException("Almacén no válido o desactivado.");

        // Without CommitAsync, disposing the transaction rolls back the stock changes, the
        // movement and the kardex entry together.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The product is tracked, so the Stock change below is saved with the movement.
        var p = await db.Productos.FirstAsync(x => x.Id == productoId, ct);
        if (!p.ControlaStock || p.EsKit || p.EsVarios) throw new InvalidOperationException($"\"{p.Nombre}\" no lleva inventario.");
        // Products that are not weighable need whole units: 3.0 passes and 2.5 is refused.
        if (!p.EsPesable && cantidad != decimal.Truncate(cantidad)) throw new InvalidOperationException($"\"{p.Nombre}\" se maneja por unidades enteras.");

        var signo = tipo == Kardex.Ingreso ? 1 : -1;
        var ahora = PuntoVenta.Core.Peru.ConfiguracionRegional.AhoraLima();

        // En salidas se revisa contra lo que hay ahora en ese almacén.
        if (signo < 0)
        {
            // The stock check runs only for outgoing movements, against the chosen warehouse or
            // the main warehouse's derived remainder.
            var disponible = await DisponibleAsync(almacenId, productoId, ct);
            // The warehouse was confirmed to exist and be active earlier, so the lookup is assumed
            // to succeed.
            var donde = almacenId is null ? NombrePrincipal : (await db.Almacenes.FindAsync([almacenId], ct))!.Nombre;
            if (disponible < cantidad) throw new InvalidOperationException($"\"{p.Nombre}\": en {donde} hay {disponible:0.###}.");
        }
        if (almacenId is { } almacen)
        {
            var s = await db.StocksAlmacen.FirstOrDefaultAsync(x => x.AlmacenId == almacen && x.ProductoId == productoId, ct);
            // A new row starts at 0 and is added to the context, so an incoming movement creates
            // it.
            if (s is null) { s = new StockAlmacen { AlmacenId = almacen, ProductoId = productoId }; db.StocksAlmacen.Add(s); }
            s.Cantidad += signo * cantidad;
        }
        // The product total always changes. Example: receiving 10 into warehouse A adds 10 to both
        // A's row and the total, so the main warehouse's remainder stays the same.
        p.Stock += signo * cantidad;

        // A positive unit cost is used as given; otherwise the current average cost is used. The
        // average itself is not recalculated here.
        var costo = costoUnitario is > 0 ? costoUnitario.Value : p.CostoPromedio;
        var m = new MovimientoAlmacen
        {
            Numero      = (await db.MovimientosAlmacen.MaxAsync(x => (long?)x.Numero, ct) ?? 0) + 1,
            Fecha       = ahora,
            AlmacenId   = almacenId,
            ProductoId  = productoId,
            Descripcion = p.Nombre,
            Tipo        = tipo,
            Cantidad    = cantidad,
            CostoUnitario = costo,
            Motivo      = motivo.Trim(),
            UsuarioId   = usuarioId,
            CreadoPor   = usuarioId,
        };
        // The number is the highest existing number plus one, starting at 1 when none exist.
        db.MovimientosAlmacen.Add(m);
        await db.SaveChangesAsync(ct);  // el Id del movimiento, que el kardex cuelga como referencia

        // The kardex entry is an adjustment with a signed quantity. The balance is the new product
        // total, and the balance cost is average times stock rounded to 6 decimals: average 2.5
        // with stock 12 gives 30.
        db.Kardex.Add(new Kardex
        {
            ProductoId   = productoId,
            Fecha        = ahora,
            Tipo         = Kardex.Ajuste,
            Cantidad     = signo * cantidad,
            CostoUnitario = costo,
            SaldoCantidad = p.Stock,
            SaldoCosto   = Math.Round(p.CostoPromedio * p.Stock, 6),
            ReferenciaTipo = "movimiento_almacen",
            ReferenciaId = m.Id,
            CreadoPor    = usuarioId,
        });
        await db.SaveChangesAsync(ct);
        // Both saves become permanent only at this commit.
        await tx.CommitAsync(ct);
        return m;
    }

    public Task<List<MovimientoAlmacen>> MovimientosAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        // The end date is inclusive: the upper bound is midnight at the start of the following
        // day, so entries made at any time on hasta are included.
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return db.MovimientosAlmacen.AsNoTracking().Include(m => m.Almacen)
                 .Where(m => m.Fecha >= d && m.Fecha < h)
                 .OrderByDescending(m => m.Numero).ToListAsync(ct);
    }

    /// <summary>El inventario repartido por almacén y lo que queda en el principal.</summary>
    public async Task<List<FilaStockAlmacen>> StockAsync(string? texto, CancellationToken ct = default)
    {
        // Only active products with inventory control, excluding kits and products flagged
        // EsVarios, are listed.
        var q = db.Productos.AsNoTracking().Where(p => p.Activo && p.ControlaStock && !p.EsVarios && !p.EsKit);
        // Each word from the normalized text adds its own condition, so every word must match. A
        // word matches as a substring of the normalized name or as an exact barcode or internal
        // code.
        foreach (var palabra in PuntoVenta.Core.Texto.TextoBusqueda.Normalizar(texto)
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            q = q.Where(p => p.NombreNormalizado.Contains(palabra)
                          || p.CodigoBarras == palabra || p.CodigoInterno == palabra);

        // At most 1000 products are returned, ordered by normalized name.
        var productos = await q.OrderBy(p => p.NombreNormalizado).Take(1000).ToListAsync(ct);
        var ids = productos.Select(p => p.Id).ToList();

        // Zero rows are skipped, and the rest become a map from product to a map of warehouse to
        // quantity.
        var stocks = (await db.StocksAlmacen.AsNoTracking()
            .Where(s => ids.Contains(s.ProductoId) && s.Cantidad != 0)
            .ToListAsync(ct))
            .GroupBy(s => s.ProductoId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(s => s.AlmacenId, s => s.Cantidad));

        return productos.Select(p =>
        {
            // A product with no rows gets an empty map, so its whole stock shows in the main
            // warehouse.
            var en = stocks.GetValueOrDefault(p.Id) ?? new Dictionary<long, decimal>();
            // The code falls back from barcode to internal code to empty text.
            return new FilaStockAlmacen(p.Id, p.CodigoBarras ?? p.CodigoInterno ?? "", p.Nombre,
                                        p.Stock, p.Stock - en.Values.Sum(), en);
        }).ToList();
    }

    /// <summary>
    /// Mueve mercadería de un almacén a otro.
    /// <para>Es suma cero sobre el total del producto: lo que sale de un lado entra en el otro, así que no toca el stock y no cambia el costo — es mover mercadería, no comprarla.</para>
    /// </summary>
    public async Task<Traslado> TrasladarAsync(long? origenId, long? destinoId, IReadOnlyCollection<LineaTraslado> lineas,
                                               string? nota, long usuarioId, CancellationToken ct = default)
    {
        // Null stands for the main warehouse, so main-to-main is refused as well.
        if (origenId == destinoId) throw new InvalidOperationException("El origen y el destino deben ser distintos.");
        if (lineas.Count == 0) throw new InvalidOperationException("Agregue productos al traslado.");
        if (lineas.Any(l => l.Cantidad <= 0 || decimal.Round(l.Cantidad, 3) != l.Cantidad))
            throw new InvalidOperationException("Las cantidades deben ser mayores a cero.");
        // Each product may appear only once per transfer.
        if (lineas.GroupBy(l => l.ProductoId).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Hay productos repetidos.");
        // Only named warehouses are checked; a null side is the main warehouse.
        foreach (var id in new[] { origenId, destinoId }.Where(i => i is not null))
            if (!await db.Almacenes.AnyAsync(a => a.Id == id && a.Activo, ct))
                throw new InvalidOperationException("Almacén no válido o desactivado.");

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var ids = lineas.Select(l => l.ProductoId).ToList();
        // Products are read without tracking because their total stock is not modified. An unknown
        // product id throws at the dictionary lookup further down.
        var productos = await db.Productos.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // Stock rows are tracked, so the quantity changes made in memory are written by the single
        // save.
        var stocks = await db.StocksAlmacen.Where(s => ids.Contains(s.ProductoId)).ToListAsync(ct);

        // La fila de stock del almacén; si no existía, nace en cero.
        StockAlmacen stock(long almacenId, long productoId)
        {
            // The in-memory list is searched first, so a row created earlier in this call is
            // reused instead of added twice.
            var s = stocks.FirstOrDefault(x => x.AlmacenId == almacenId && x.ProductoId == productoId);
            if (s is not null) return s;
            s = new StockAlmacen { AlmacenId = almacenId, ProductoId = productoId };
            db.StocksAlmacen.Add(s); stocks.Add(s); return s;
        }

        foreach (var l in lineas)
        {
            var p = productos[l.ProductoId];
            if (!p.ControlaStock || p.EsKit) throw new InvalidOperationException($"\"{p.Nombre}\" no lleva inventario.");
            if (!p.EsPesable && l.Cantidad != decimal.Truncate(l.Cantidad))
                throw new InvalidOperationException($"\"{p.Nombre}\" se traslada por unidades enteras.");

            // Example: total 40 with rows A=10 and B=5 leaves 25 in the main warehouse; moving 30
            // from there fails.
            var reparto    = stocks.Where(s => s.ProductoId == p.Id).Sum(s => s.Cantidad);
            var enOrigen   = origenId is { } o
                ? stocks.FirstOrDefault(s => s.AlmacenId == o && s.ProductoId == p.Id)?.Cantidad ?? 0
                : p.Stock - reparto;
            if (enOrigen < l.Cantidad) throw new InvalidOperationException($"\"{p.Nombre}\": en el origen hay {enOrigen:0.###}.");

            // The main warehouse has no row. Moving from it to A only raises A, which lowers the
            // derived remainder by the same amount because the total does not change.
            if (origenId is { } oid) stock(oid, p.Id).Cantidad -= l.Cantidad;
            if (destinoId is { } did) stock(did, p.Id).Cantidad += l.Cantidad;
        }

        // The number follows the same max-plus-one rule as movements. Each line keeps the product
        // name as it reads at this moment.
        var traslado = new Traslado
        {
            Numero    = (await db.Traslados.MaxAsync(x => (long?)x.Numero, ct) ?? 0) + 1,
            OrigenId  = origenId,
            DestinoId = destinoId,
            Fecha     = PuntoVenta.Core.Peru.ConfiguracionRegional.AhoraLima(),
            Nota      = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim(),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
            Detalles  = lineas.Select(l => new TrasladoDetalle
            {
                ProductoId = l.ProductoId, Descripcion = productos[l.ProductoId].Nombre, Cantidad = l.Cantidad,
                CreadoPor = usuarioId,
            }).ToList(),
        };

        db.Traslados.Add(traslado);
        // One save writes the row changes and the transfer with its lines, and the commit then
        // makes them permanent together.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return traslado;
    }

    /// <summary>
    /// Uses the same inclusive date range as the movement list, and loads origin, destination and
    /// lines with each transfer.
    /// </summary>
    public Task<List<Traslado>> TrasladosAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return db.Traslados.AsNoTracking().Include(t => t.Origen).Include(t => t.Destino).Include(t => t.Detalles)
                 .Where(t => t.Fecha >= d && t.Fecha < h)
                 .OrderByDescending(t => t.Numero).ToListAsync(ct);
    }
}
