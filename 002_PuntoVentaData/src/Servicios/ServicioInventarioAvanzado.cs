/*
 * Tracks serial numbers of individual units, records returns of goods to suppliers, builds kardex
 * reports valued at each movement's recorded cost, and maintains client types. Serial numbers move
 * between states. They are registered as available, marked sold by AlVenderAsync or returned by
 * DevolverAProveedorAsync, and made available again by RevertirVentaAsync. The two static sale
 * helpers work on the caller's context and never save, so their changes land in the caller's own
 * SaveChanges and transaction. A supplier return saves twice inside one transaction, because the
 * kardex rows and series need the return's generated Id. The valued reports total quantity times
 * unit cost over kardex rows and reuse ServicioInventario.Referencia for the reference text.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Series/IMEI de cada unidad, devoluciones a proveedor, kardex valorizado y tipos de clientes.
/// </summary>
public sealed class ServicioInventarioAvanzado(PuntoVentaDbContext db)
{
    // ═══════ Series / IMEI ═══════

    /// <summary>La serie se guarda y se busca sin espacios alrededor y en mayúsculas.</summary>
    public static string NormalizarSerie(string numero) => numero.Trim().ToUpperInvariant();

    /// <summary>Series cuyo número o producto contiene el texto, en el estado pedido (vacío = todos).</summary>
    public async Task<List<FilaSerie>> SeriesAsync(string? texto, string? estado, CancellationToken ct = default)
    {
        // AsQueryable gives q the plain IQueryable type, so the Where calls below can be assigned
        // back to it after Include.
        var q = db.ProductoSeries.AsNoTracking().Include(s => s.Producto).AsQueryable();
        if (!string.IsNullOrEmpty(estado)) q = q.Where(s => s.Estado == estado);
        // The same text is prepared two ways: trimmed and uppercased to match serial numbers ("
        // ab12 " becomes "AB12"), and normalized to match product names as one whole substring.
        var numero = NormalizarSerie(texto ?? "");
        var nombre = PuntoVenta.Core.Texto.TextoBusqueda.Normalizar(texto);
        // The filter applies only when the trimmed text is not empty, so null or blank text lists
        // every series in the requested state.
        if (numero.Length > 0)
            q = q.Where(s => s.Numero.Contains(numero) || s.Producto!.NombreNormalizado.Contains(nombre));
        var series = await q.OrderByDescending(s => s.FechaIngreso).ThenBy(s => s.Numero).Take(2000).ToListAsync(ct);

        // A sold series shows its sale's document as "Serie-Correlativo". Documents of type "07"
        // and "08" are skipped. If several remain, the first in the grouping is used. A sale with
        // none shows "venta #id".
        var ventaIds = series.Where(s => s.VentaId != null).Select(s => s.VentaId!.Value).Distinct().ToList();
        var comprobantes = (await db.Comprobantes.AsNoTracking()
                .Where(c => ventaIds.Contains(c.VentaId) && c.Tipo != "07" && c.Tipo != "08")
                .Select(c => new { c.VentaId, c.Serie, c.Correlativo }).ToListAsync(ct))
            .GroupBy(c => c.VentaId).ToDictionary(g => g.Key, g => $"{g.First().Serie}-{g.First().Correlativo}");
        return series.Select(s => new FilaSerie(s.Id, s.ProductoId, s.Producto?.Nombre ?? "", s.Numero, s.Estado, s.FechaIngreso,
            s.VentaId is { } v ? comprobantes.GetValueOrDefault(v, $"venta #{v}") : null, s.FechaVenta, s.Nota)).ToList();
    }

    /// <summary>Registra las series de un producto; las vacías y las ya registradas se saltan. Devuelve cuántas se agregaron.</summary>
    public async Task<int> RegistrarSeriesAsync(long productoId, string[] numeros, long? compraId, string? nota, long usuarioId, CancellationToken ct = default)
    {
        // The product is only read for the checks, so it is not tracked.
        var p = await db.Productos.AsNoTracking().FirstOrDefaultAsync(x => x.Id == productoId, ct)
                ?? throw new InvalidOperationException("El producto no existe.");
        if (p.EsVarios || p.EsKit) throw new InvalidOperationException($"\"{p.Nombre}\" no admite series.");
        // Input is normalized, blanks dropped and repeats merged before the lookup, so [" ab1",
        // "AB1 ", ""] becomes ["AB1"].
        var nuevos = numeros.Select(NormalizarSerie).Where(n => n.Length > 0).Distinct().ToList();
        // The duplicate check looks only at this product, so the same number can exist under
        // another product.
        var existentes = await db.ProductoSeries.Where(s => s.ProductoId == productoId && nuevos.Contains(s.Numero))
                                 .Select(s => s.Numero).ToListAsync(ct);
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        var agregar = nuevos.Except(existentes).ToList();
        foreach (var n in agregar)
            db.ProductoSeries.Add(new ProductoSerie
            {
                ProductoId = productoId, Numero = n, FechaIngreso = hoy, CompraId = compraId,
                Nota = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim(), CreadoPor = usuarioId,
            });
        // There is no explicit transaction here, so all new series are written by this single
        // save.
        await db.SaveChangesAsync(ct);
        return agregar.Count;
    }

    /// <summary>Borra una serie registrada por error; solo si sigue disponible.</summary>
    public async Task EliminarSerieAsync(long serieId, CancellationToken ct = default)
    {
        // FirstAsync throws when the id does not exist.
        var s = await db.ProductoSeries.FirstAsync(x => x.Id == serieId, ct);
        // Only available units can be deleted. Sold or returned ones are referenced by a sale or a
        // supplier return.
        if (s.Estado != EstadoSerie.Disponible)
            throw new InvalidOperationException($"La serie {s.Numero} está {EstadoSerie.Nombre(s.Estado).ToLowerInvariant()}: no se puede eliminar.");
        db.ProductoSeries.Remove(s);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>La unidad disponible con ese número (de cualquier producto), con su producto.</summary>
    public async Task<ProductoSerie?> BuscarDisponibleAsync(string numero, CancellationToken ct = default)
    {
        var n = NormalizarSerie(numero);
        // Blank input returns null without querying.
        if (n.Length == 0) return null;
        // The number is matched across all products. If more than one available unit shares it,
        // the one with the lowest Id wins.
        return await db.ProductoSeries.AsNoTracking().Include(s => s.Producto)
                       .Where(s => s.Numero == n && s.Estado == EstadoSerie.Disponible)
                       .OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
    }

    /// <summary>Las unidades disponibles de un producto, para elegir la serie al venderlo.</summary>
    public Task<List<ProductoSerie>> DisponiblesAsync(long productoId, CancellationToken ct = default) =>
        db.ProductoSeries.AsNoTracking()
          .Where(s => s.ProductoId == productoId && s.Estado == EstadoSerie.Disponible)
          .OrderBy(s => s.Numero).ToListAsync(ct);

    /// <summary>
    /// Marca como vendidas las series de las líneas de la venta (índice <c>i</c> = <c>venta.Detalles[i]</c>).
    /// Lo guarda quien llama, dentro de la transacción de la venta.
    /// </summary>
    internal static async Task AlVenderAsync(PuntoVentaDbContext db, Venta venta, List<(long? SerieId, long Id, int i)> lineas, CancellationToken ct)
    {
        // Each tuple pairs a sale line index with its chosen series. venta.Id and
        // venta.Detalles[i].Id are copied into the series, so they must already hold their values
        // here.
        foreach (var (serieId, productoId, i) in lineas)
        {
            // Lines sold without a series are skipped.
            if (serieId is not { } id) continue;
            var s = await db.ProductoSeries.FirstOrDefaultAsync(x => x.Id == id, ct);
            // Fails when the series is missing, belongs to another product, or is no longer
            // available. In the missing case the number in the message is empty.
            if (s is null || s.ProductoId != productoId || s.Estado != EstadoSerie.Disponible)
                throw new InvalidOperationException($"La serie {s?.Numero} ya no está disponible.");
            s.Estado = EstadoSerie.Vendida;
            s.VentaId = venta.Id;
            s.VentaDetalleId = venta.Detalles[i].Id;
            s.FechaVenta = venta.FechaHora;
        }
    }

    /// <summary>Las series de una venta anulada vuelven a estar disponibles. Lo guarda quien llama.</summary>
    internal static async Task RevertirVentaAsync(PuntoVentaDbContext db, long ventaId, CancellationToken ct)
    {
        // Only series still in the sold state are reverted. A series already returned to a
        // supplier keeps its state.
        foreach (var s in await db.ProductoSeries.Where(x => x.VentaId == ventaId && x.Estado == EstadoSerie.Vendida).ToListAsync(ct))
        {
            s.Estado = EstadoSerie.Disponible;
            s.VentaId = null;
            s.VentaDetalleId = null;
            s.FechaVenta = null;
        }
    }

    // ═══════ Devoluciones a proveedor ═══════

    public Task<List<DevolucionProveedor>> DevolucionesAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        // The inclusive day range becomes [desde 00:00, hasta+1 00:00). With desde = hasta, the
        // whole of that day is covered.
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return db.DevolucionesProveedor.AsNoTracking()
                 .Include(x => x.Proveedor).Include(x => x.Compra).Include(x => x.Detalles).ThenInclude(x => x.Lote)
                 .Where(x => x.Fecha >= d && x.Fecha < h)
                 .OrderByDescending(x => x.Numero).ToListAsync(ct);
    }

    /// <summary>Lotes del producto que todavía tienen saldo, el que vence primero arriba.</summary>
    public Task<List<Lote>> LotesConStockAsync(long productoId, CancellationToken ct = default) =>
        db.Lotes.AsNoTracking().Where(l => l.ProductoId == productoId && l.Cantidad > 0)
          .OrderBy(l => l.Vencimiento).ThenBy(l => l.Id).ToListAsync(ct);

    /// <summary>
    /// Saca la mercadería del inventario (kardex "devolucion_proveedor"), valorizada al costo indicado o al promedio,
    /// y marca como devueltas las series que salen con ella.
    /// </summary>
    public async Task<DevolucionProveedor> DevolverAProveedorAsync(long proveedorId, long? compraId, string motivo,
        List<LineaDevolucionProveedor> lineas, List<long> serieIds, long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo de la devolución.");
        if (lineas.Count == 0) throw new InvalidOperationException("Agregue los productos que devuelve.");
        // Quantities must be positive and have at most three decimals, so 1.2345 is rejected.
        if (lineas.Any(l => l.Cantidad <= 0 || decimal.Round(l.Cantidad, 3) != l.Cantidad))
            throw new InvalidOperationException("Las cantidades deben ser mayores a cero (hasta 3 decimales).");

        // One transaction covers both saves below. A throw before the commit leaves it
        // uncommitted, and disposing it rolls back the first save too.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // FirstAsync throws when the supplier does not exist.
        var proveedor = await db.Proveedores.FirstAsync(p => p.Id == proveedorId, ct);
        if (compraId is { } cid && !await db.Compras.AnyAsync(c => c.Id == cid && c.ProveedorId == proveedorId, ct))
            throw new InvalidOperationException("La compra no es de ese proveedor.");
        var ids = lineas.Select(l => l.ProductoId).Distinct().ToList();
        // The products are tracked, because their stock is lowered after the first save.
        var productos = await db.Productos.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var ahora = ConfiguracionRegional.AhoraLima();

        // The next number is the current maximum plus one, starting at 1 when there are no
        // returns.
        var dev = new DevolucionProveedor
        {
            Numero = (await db.DevolucionesProveedor.MaxAsync(x => (long?)x.Numero, ct) ?? 0) + 1,
            ProveedorId = proveedorId, CompraId = compraId, Fecha = ahora, Motivo = motivo.Trim(),
            UsuarioId = usuarioId, CreadoPor = usuarioId,
        };
        foreach (var l in lineas)
        {
            // A product id that was not found raises a KeyNotFoundException from the dictionary.
            var p = productos[l.ProductoId];
            if (!p.ControlaStock || p.EsKit || p.EsVarios) throw new InvalidOperationException($"\"{p.Nombre}\" no lleva inventario.");
            if (!p.EsPesable && l.Cantidad != decimal.Truncate(l.Cantidad))
                throw new InvalidOperationException($"\"{p.Nombre}\" se maneja por unidades enteras.");
            // Lo pendiente de esta misma devolución también cuenta.
            var yaDevuelto = dev.Detalles.Where(d => d.ProductoId == p.Id).Sum(d => d.Cantidad);
            // Earlier lines for the same product count against stock. With stock 5 and two lines
            // of 3, the second line fails because 3 + 3 > 5.
            if (p.Stock < yaDevuelto + l.Cantidad) throw new InvalidOperationException($"\"{p.Nombre}\": hay {p.Stock:0.###} en inventario.");
            Lote? lote = null;
            if (l.LoteId is { } loteId)
            {
                // A repeated lot comes back as the already tracked instance with its reduced
                // quantity, so the lot check also counts earlier lines.
                lote = await db.Lotes.FirstOrDefaultAsync(x => x.Id == loteId && x.ProductoId == p.Id, ct)
                       ?? throw new InvalidOperationException($"\"{p.Nombre}\": el lote no es de este producto.");
                if (lote.Cantidad < l.Cantidad) throw new InvalidOperationException($"\"{p.Nombre}\": el lote {lote.Numero} tiene {lote.Cantidad:0.###}.");
                lote.Cantidad -= l.Cantidad;
            }
            // Without a given cost, the line uses the current average cost. The unit cost keeps 6
            // decimals and the line amount 2.
            var costo = Math.Round(l.CostoUnitario ?? p.CostoPromedio, 6);
            dev.Detalles.Add(new DevolucionProveedorDetalle
            {
                ProductoId = p.Id, Cantidad = l.Cantidad, CostoUnitario = costo, Importe = Math.Round(l.Cantidad * costo, 2),
                LoteId = lote?.Id, Descripcion = p.Nombre, CreadoPor = usuarioId,
            });
        }
        // The total is the sum of the already rounded line amounts.
        dev.Total = dev.Detalles.Sum(d => d.Importe);
        db.DevolucionesProveedor.Add(dev);
        // The return needs its Id before the kardex and the series refer to it.
        await db.SaveChangesAsync(ct);

        // Stock is lowered only now, after the return has its Id. The average cost is left as it
        // is, so the kardex balance is valued at that average.
        foreach (var d in dev.Detalles)
        {
            var p = productos[d.ProductoId];
            p.Stock -= d.Cantidad;
            db.Kardex.Add(new Kardex
            {
                ProductoId = p.Id, Fecha = ahora, Tipo = TipoKardex.DevolucionProveedor, Cantidad = -d.Cantidad, CostoUnitario = d.CostoUnitario,
                SaldoCantidad = p.Stock, SaldoCosto = Math.Round(p.CostoPromedio * p.Stock, 6),
                ReferenciaTipo = $"devolución {dev.NumeroTexto} {proveedor.RazonSocial}", ReferenciaId = dev.Id, CreadoPor = usuarioId,
            });
        }
        // Series are checked after the first save. If one is unavailable or belongs to an
        // unreturned product, the throw prevents the commit. The number of series is not compared
        // with the quantities.
        foreach (var serieId in serieIds.Distinct())
        {
            var s = await db.ProductoSeries.FirstAsync(x => x.Id == serieId, ct);
            if (s.Estado != EstadoSerie.Disponible) throw new InvalidOperationException($"La serie {s.Numero} no está disponible.");
            if (!productos.ContainsKey(s.ProductoId)) throw new InvalidOperationException($"La serie {s.Numero} no es de los productos devueltos.");
            s.Estado = EstadoSerie.Devuelta;
            s.DevolucionProveedorId = dev.Id;
        }
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "devolucion_proveedor", Tabla = "devolucion_proveedor", RegistroId = dev.Id,
            ValorNuevo = $"{dev.NumeroTexto} {proveedor.RazonSocial} {dev.Total:0.00}", Fecha = ahora,
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return dev;
    }

    /// <summary>Anota la nota de crédito que el proveedor emitió por la devolución.</summary>
    public async Task RegistrarNotaCreditoProveedorAsync(long devolucionId, string numero, CancellationToken ct = default)
    {
        // The credit note number is stored trimmed and uppercased, and it replaces any earlier
        // one.
        var n = numero.Trim().ToUpperInvariant();
        if (n.Length == 0) throw new InvalidOperationException("Escriba la serie y número de la nota de crédito.");
        var d = await db.DevolucionesProveedor.FirstAsync(x => x.Id == devolucionId, ct);
        d.NotaCreditoProveedor = n;
        await db.SaveChangesAsync(ct);
    }

    // ═══════ Kardex valorizado ═══════

    /// <summary>
    /// Resumen por producto: saldo al inicio, entradas, salidas y saldo al final del periodo, cada movimiento
    /// valorizado al costo con que quedó en el kardex.
    /// </summary>
    public async Task<List<FilaKardexValorizado>> ResumenValorizadoAsync(DateOnly desde, DateOnly hasta, string? texto, CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Only products that keep stock and are neither kits nor "varios" appear. Each search word
        // must be in the name or equal one of the codes.
        var q = db.Productos.AsNoTracking().Where(p => p.ControlaStock && !p.EsVarios && !p.EsKit);
        foreach (var palabra in PuntoVenta.Core.Texto.TextoBusqueda.Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            q = q.Where(p => p.NombreNormalizado.Contains(palabra) || p.CodigoBarras == palabra || p.CodigoInterno == palabra);
        var productos = await q.OrderBy(p => p.Nombre).ToListAsync(ct);
        var ids = productos.Select(p => p.Id).ToList();
        // Every movement before the end is loaded, including those before the period, because they
        // make up the opening balance.
        var movimientos = (await db.Kardex.AsNoTracking().Where(k => ids.Contains(k.ProductoId) && k.Fecha < h)
                .Select(k => new { k.ProductoId, k.Fecha, k.Id, k.Cantidad, k.CostoUnitario }).ToListAsync(ct))
            .GroupBy(k => k.ProductoId).ToDictionary(g => g.Key, g => g.OrderBy(k => k.Fecha).ThenBy(k => k.Id).ToList());

        var filas = new List<FilaKardexValorizado>();
        foreach (var p in productos)
        {
            // A product with no movement before the end gets no row.
            if (!movimientos.TryGetValue(p.Id, out var lista)) continue;
            decimal iniCant = 0, iniVal = 0, entCant = 0, entVal = 0, salCant = 0, salVal = 0;
            foreach (var k in lista)
            {
                // Movements before the period feed the opening balance. Later ones count as
                // entries when positive and as exits otherwise, stored positive. Example: +10 at 2
                // before the period, then +5 at 3 and −4 at 2.5 inside it, give opening 10/20,
                // entries 5/15, exits 4/10 and closing 11/25.
                var valor = k.Cantidad * k.CostoUnitario;
                if (k.Fecha < d) { iniCant += k.Cantidad; iniVal += valor; }
                else if (k.Cantidad > 0) { entCant += k.Cantidad; entVal += valor; }
                else { salCant -= k.Cantidad; salVal -= valor; }
            }
            // Amounts are rounded only here, from unrounded sums, so the closing value is not the
            // sum of the rounded columns.
            filas.Add(new FilaKardexValorizado(p.Id, p.CodigoBarras ?? p.CodigoInterno ?? "", p.Nombre, p.UnidadMedida,
                iniCant, Math.Round(iniVal, 2), entCant, Math.Round(entVal, 2), salCant, Math.Round(salVal, 2),
                iniCant + entCant - salCant, Math.Round(iniVal + entVal - salVal, 2)));
        }
        return filas;
    }

    /// <summary>Movimientos del producto en el periodo con su saldo valorizado; la primera fila es el saldo inicial.</summary>
    public async Task<List<MovimientoKardexValorizado>> DetalleValorizadoAsync(long productoId, DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var lista = await db.Kardex.AsNoTracking().Where(k => k.ProductoId == productoId && k.Fecha < h)
                            .OrderBy(k => k.Fecha).ThenBy(k => k.Id).ToListAsync(ct);
        decimal cant = 0, valor = 0;
        // The opening balance adds up every movement before the period start.
        foreach (var k in lista.Where(k => k.Fecha < d)) { cant += k.Cantidad; valor += k.Cantidad * k.CostoUnitario; }
        // The average unit cost is 0 when the quantity is 0 rather than dividing by zero, and it
        // is rounded to 4 decimals.
        static decimal Unitario(decimal v, decimal c) => c == 0 ? 0 : Math.Round(v / c, 4);
        var filas = new List<MovimientoKardexValorizado>
        {
            new(d, "Saldo inicial", "", 0, 0, 0, 0, 0, 0, cant, Unitario(valor, cant), Math.Round(valor, 2)),
        };
        foreach (var k in lista.Where(k => k.Fecha >= d))
        {
            // Each row shows its amount rounded, while the running value stays unrounded.
            var importe = Math.Round(k.Cantidad * k.CostoUnitario, 2);
            cant += k.Cantidad;
            valor += k.Cantidad * k.CostoUnitario;
            var entrada = k.Cantidad > 0;
            // Exits are shown as positive quantity and amount in the exit columns. Zero quantities
            // fall in that branch.
            filas.Add(new MovimientoKardexValorizado(k.Fecha, k.Tipo, ServicioInventario.Referencia(k) ?? "",
                entrada ? k.Cantidad : 0, entrada ? k.CostoUnitario : 0, entrada ? importe : 0,
                entrada ? 0 : -k.Cantidad, entrada ? 0 : k.CostoUnitario, entrada ? 0 : -importe,
                cant, Unitario(valor, cant), Math.Round(valor, 2)));
        }
        return filas;
    }

    // ═══════ Tipos de clientes ═══════

    public async Task<List<(TipoCliente, int)>> TiposConConteoAsync(CancellationToken ct = default)
    {
        var tipos = await db.TiposCliente.AsNoTracking().OrderBy(t => t.Nombre).ToListAsync(ct);
        // Clients are counted in memory by type id. Types with no clients get 0 from
        // GetValueOrDefault.
        var conteo = (await db.Clientes.AsNoTracking().Where(c => c.TipoClienteId != null)
                .Select(c => c.TipoClienteId!.Value).ToListAsync(ct))
            .GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        return tipos.Select(t => (t, conteo.GetValueOrDefault(t.Id))).ToList();
    }

    /// <summary>Crea o modifica un tipo de cliente. Devuelve el problema, o null si se guardó.</summary>
    public async Task<string?> GuardarTipoClienteAsync(TipoCliente tipo, CancellationToken ct = default)
    {
        var nombre = tipo.Nombre.Trim();
        if (nombre.Length == 0) return "Escriba el nombre del tipo de cliente.";
        // The name check ignores case, runs in memory and leaves out the type itself, so renaming
        // it to its own name is allowed.
        var otros = await db.TiposCliente.AsNoTracking().Where(t => t.Id != tipo.Id).Select(t => t.Nombre).ToListAsync(ct);
        if (otros.Any(n => n.Equals(nombre, StringComparison.OrdinalIgnoreCase))) return "Ya existe un tipo de cliente con ese nombre.";
        // The row is loaded and copied into, so the creation stamp of an existing type is kept.
        var fila = tipo.Id == 0 ? new TipoCliente { CreadoPor = tipo.CreadoPor } : await db.TiposCliente.FirstAsync(t => t.Id == tipo.Id, ct);
        fila.Nombre = nombre;
        fila.Descripcion = string.IsNullOrWhiteSpace(tipo.Descripcion) ? null : tipo.Descripcion.Trim();
        fila.Activo = tipo.Activo;
        // Only a new row is added. An existing row is tracked, so its copied fields are updated on
        // save.
        if (fila.Id == 0) db.TiposCliente.Add(fila);
        await db.SaveChangesAsync(ct);
        // The generated or existing Id is written back into the caller's object.
        tipo.Id = fila.Id;
        return null;
    }
}
