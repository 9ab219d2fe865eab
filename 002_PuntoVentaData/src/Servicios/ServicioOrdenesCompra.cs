/*
 * Manages purchase orders through an EF Core context: it validates and saves an order with its
 * lines, lists, loads and cancels orders, suggests restock quantities, marks an order as received
 * and builds a printable report table. An order starts as "pendiente", and each change to an
 * existing order first checks that it is still pending. RecibirAsync does not save, so its change
 * is persisted by the caller's SaveChanges on the same context. Tabla relies on the order having
 * its Proveedor, Detalles and detail Producto loaded, as ObtenerAsync returns it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Reportes;

namespace PuntoVenta.Data.Servicios;

public sealed class ServicioOrdenesCompra
{
    private PuntoVentaDbContext _db;
    public ServicioOrdenesCompra(PuntoVentaDbContext db) { _db = db; }

    public async Task<OrdenCompra> GuardarAsync(long? ordenId, long proveedorId, DateOnly fecha,
        DateOnly? entrega, string? condicionPago, string? nota,
        IReadOnlyCollection<LineaOrdenIngresada> lineas, long usuarioId, CancellationToken ct = default)
    {
        if (lineas.Count == 0) throw new InvalidOperationException("Agregue productos a la orden.");
        if (lineas.Any(l => l.Cantidad <= 0 || l.CostoUnitarioConIgv < 0))
            throw new InvalidOperationException("Cantidades mayores a cero y costos no negativos.");
        if (entrega is { } ent && ent < fecha) throw new InvalidOperationException("La fecha de entrega es anterior a la orden.");

        // FirstAsync throws when the supplier id does not exist, so an unknown supplier aborts the
        // save before any write.
        await _db.Proveedores.AsNoTracking().FirstAsync(p => p.Id == proveedorId, ct);
        // Distinct only shortens the query; repeated products still become separate detail lines.
        var ids = lineas.Select(l => l.ProductoId).Distinct().ToList();
        var productos = await _db.Productos.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        // The transaction covers the number allocation, the removal of old lines and the insert,
        // which all commit or fail together.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        OrdenCompra o;
        if (ordenId is { } id)
        {
            o = await _db.OrdenesCompra.Include(x => x.Detalles).FirstAsync(x => x.Id == id, ct);
            if (o.Estado != "pendiente")
                throw new InvalidOperationException($"La orden {o.NumeroTexto} ya está {EstadoOrdenCompra.Nombre(o.Estado).ToLowerInvariant()}.");
            // For an existing order, the old lines are deleted and the in-memory collection
            // emptied, so the incoming lines fully replace them.
            _db.OrdenCompraDetalles.RemoveRange(o.Detalles);
            o.Detalles.Clear();
        }
        else
        {
            // The next number is the current maximum plus one, or 1 when there are no orders yet.
            o = new OrdenCompra { Numero = (await _db.OrdenesCompra.MaxAsync(x => (long?)x.Numero, ct) ?? 0) + 1,
                UsuarioId = usuarioId, CreadoPor = usuarioId };
            _db.OrdenesCompra.Add(o);
        }
        o.ProveedorId = proveedorId; o.Fecha = fecha; o.FechaEntrega = entrega;
        o.CondicionPago = string.IsNullOrWhiteSpace(condicionPago) ? null : condicionPago.Trim();
        o.Nota = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim();
        // A product missing from the dictionary makes the indexer throw. The unit cost is kept to
        // 6 decimals, while the amount is computed from the unrounded cost, e.g. 3 × 1.234567 =
        // 3.703701 becomes 3.70.
        foreach (var l in lineas)
            o.Detalles.Add(new OrdenCompraDetalle
            {
                ProductoId = l.ProductoId, Descripcion = productos[l.ProductoId].Nombre,
                Cantidad = l.Cantidad, CostoUnitario = Math.Round(l.CostoUnitarioConIgv, 6),
                Importe = Math.Round(l.Cantidad * l.CostoUnitarioConIgv, 2),
                CreadoPor = usuarioId
            });
        // The total is the sum of the already rounded line amounts.
        o.Total = o.Detalles.Sum(d => d.Importe);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return o;
    }

    /// <summary>
    /// Pending orders are returned whatever their date; others only when the date falls inside the
    /// inclusive range.
    /// </summary>
    public Task<List<OrdenCompra>> ListarAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default) =>
        _db.OrdenesCompra.AsNoTracking().Include(o => o.Proveedor).Include(o => o.Detalles)
           .Where(o => (o.Fecha >= desde && o.Fecha <= hasta) || o.Estado == "pendiente")
           .OrderByDescending(o => o.Numero).ToListAsync(ct);

    public Task<OrdenCompra> ObtenerAsync(long id, CancellationToken ct = default) =>
        _db.OrdenesCompra.AsNoTracking().Include(o => o.Proveedor).Include(o => o.Detalles).ThenInclude(d => d.Producto)
           .FirstAsync(o => o.Id == id, ct);

    public async Task AnularAsync(long id, CancellationToken ct = default)
    {
        var o = await _db.OrdenesCompra.FirstAsync(x => x.Id == id, ct);
        if (o.Estado != "pendiente") throw new InvalidOperationException("Solo se anulan órdenes pendientes.");
        o.Estado = "anulada";
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Productos activos con control de stock y stock en/bajo mínimo, ordenados por nombre.</summary>
    public async Task<List<SugerenciaReposicion>> SugerirAsync(CancellationToken ct = default)
    {
        var productos = await _db.Productos.AsNoTracking()
            .Where(p => p.Activo && p.ControlaStock && !p.EsVarios && !p.EsBolsaIcbper
                        && p.StockMinimo > 0 && p.Stock <= p.StockMinimo)
            .OrderBy(p => p.Nombre).ToListAsync(ct);
        return productos.Select(p =>
        {
            // Suggests enough to reach twice the minimum, treating negative stock as zero and
            // never below 1: minimum 10 with stock 3 gives 17, and with stock -2 gives 20.
            var sugerido = Math.Max(1m, p.StockMinimo * 2 - Math.Max(0, p.Stock));
            // Non-weighed products are rounded up to whole units, so minimum 2.5 with stock 2.5
            // gives 2.5, then 3.
            if (!p.EsPesable) sugerido = Math.Ceiling(sugerido);
            return new SugerenciaReposicion(p.Id, p.Nombre, p.Stock, p.StockMinimo, sugerido,
                Math.Round(p.CostoPromedio, 2));
        }).ToList();
    }

    /// <summary>Marca la orden como recibida dentro de la transacción de la compra (Comprar desde orden).</summary>
    internal static async Task RecibirAsync(PuntoVentaDbContext db, long ordenId, long compraId, CancellationToken ct)
    {
        var o = await db.OrdenesCompra.FirstAsync(x => x.Id == ordenId, ct);
        if (o.Estado != "pendiente")
            throw new InvalidOperationException($"La orden {o.NumeroTexto} ya está {EstadoOrdenCompra.Nombre(o.Estado).ToLowerInvariant()}.");
        // Only the tracked entity changes here; the caller's transaction decides whether this is
        // saved.
        o.Estado = "recibida";
        o.CompraId = compraId;
    }

    public static TablaReporte Tabla(OrdenCompra o, string empresa)
    {
        // Delivery date, payment terms and note are each left out of the subtitle when null.
        var t = new TablaReporte("Orden de compra " + o.NumeroTexto,
            $"Proveedor: {o.Proveedor?.RazonSocial} (RUC {o.Proveedor?.Ruc}) · Fecha {o.Fecha:dd/MM/yyyy}" +
            $"{(o.FechaEntrega is { } e ? $" · Entrega {e:dd/MM/yyyy}" : "")}" +
            $"{(o.CondicionPago == null ? "" : " · Pago: " + o.CondicionPago)}" +
            $"{(o.Nota == null ? "" : " · " + o.Nota)} · Emitida por {empresa}",
            new[]
            {
                new ColumnaReporte("Código", TipoDato.Texto), new ColumnaReporte("Producto", TipoDato.Texto, 3),
                new ColumnaReporte("Cantidad", TipoDato.Cantidad),
                new ColumnaReporte("Costo unit.", TipoDato.Moneda), new ColumnaReporte("Importe", TipoDato.Moneda)
            });
        foreach (var d in o.Detalles.OrderBy(x => x.Id))
            t.Agregar(d.Producto?.CodigoBarras ?? d.Producto?.CodigoInterno ?? "", d.Descripcion,
                d.Cantidad, d.CostoUnitario, d.Importe);
        // The totals row lines up with the five columns: the quantity sum goes under Cantidad and
        // the order total under Importe.
        t.Totales = new object?[] { null, "TOTAL", o.Detalles.Sum(d => d.Cantidad), null, o.Total };
        return t;
    }
}
