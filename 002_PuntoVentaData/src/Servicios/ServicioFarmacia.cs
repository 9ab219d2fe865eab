using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Texto;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Control de lotes y vencimientos.
///
/// Principio: UN lote = UNA caja con un número y una fecha de vencimiento salvo error de impresión.
/// Por eso el ingreso de mercadería siempre lleva lote.
///
/// El kardex no cambia: el stock de la tabla producto sigue siendo el total y es lo que el sistema
/// utiliza para controlar, pero el lote es la unidad observable.
/// </summary>
public sealed class ServicioFarmacia
{
    private readonly PuntoVentaDbContext _db;

    public ServicioFarmacia(PuntoVentaDbContext db) => _db = db;

    /// <summary>
    /// "Today" is the Lima calendar date, not the server's, so all expiry comparisons follow local
    /// time.
    /// </summary>
    private static DateOnly Hoy => DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());

    /// <summary>
    /// Lotes por vencer: los lotes con existencia de productos activos que vencen dentro de los
    /// próximos días indicados; a pedido también los que ya vencieron.
    ///
    /// Los lotes con cero unidades no aparecen: ya se consumieron y no hay nada que controlar. Eso evita
    /// alertar por mercadería que se vendió a tiempo.
    /// </summary>
    public async Task<List<FilaLote>> PorVencerAsync(int dias, bool incluirVencidos, CancellationToken ct = default)
    {
        var hoy = Hoy;
        var limite = hoy.AddDays(dias);

        // Lots with zero or negative quantity and lots of inactive products never appear.
        var q = _db.Lotes.AsNoTracking()
            .Where(l => l.Cantidad > 0 && l.Vencimiento <= limite && l.Producto.Activo);

        // Without expired lots the range is from today to the limit, both inclusive. A lot that
        // expires today counts as about to expire, not expired.
        if (!incluirVencidos) q = q.Where(l => l.Vencimiento >= hoy);

        return await Proyectar(q.OrderBy(l => l.Vencimiento)).ToListAsync(ct);
    }

    /// <summary>Lotes con vencimiento pasado y stock todavía dentro del sistema.</summary>
    public async Task<List<FilaLote>> VencidosAsync(CancellationToken ct = default)
    {
        var hoy = Hoy;
        return await Proyectar(
            _db.Lotes.AsNoTracking()
                .Where(l => l.Cantidad > 0 && l.Vencimiento < hoy)
                .OrderBy(l => l.Vencimiento)).ToListAsync(ct);
    }

    /// <summary>Cantidad de lotes por vencer y vencidos.</summary>
    public async Task<(int PorVencer, int Vencidos)> ContarAlertasAsync(int dias, CancellationToken ct = default)
    {
        var hoy = Hoy;
        var limite = hoy.AddDays(dias);
        // These counts use the same date limits as the lists but do not filter by active product.
        var porVencer = await _db.Lotes.CountAsync(
            l => l.Cantidad > 0 && l.Vencimiento >= hoy && l.Vencimiento <= limite, ct);
        var vencidos = await _db.Lotes.CountAsync(
            l => l.Cantidad > 0 && l.Vencimiento < hoy, ct);
        return (porVencer, vencidos);
    }

    public async Task<ResumenLotesProducto> LotesDeAsync(long productoId, bool incluirAgotados, CancellationToken ct = default)
    {
        // FirstAsync throws when the product does not exist.
        var producto = await _db.Productos.AsNoTracking().FirstAsync(p => p.Id == productoId, ct);

        var q = _db.Lotes.AsNoTracking().Where(l => l.ProductoId == productoId);
        // Depleted lots (quantity 0 or less) show only when asked for. They are ordered by expiry
        // date.
        if (!incluirAgotados) q = q.Where(l => l.Cantidad > 0);

        return new ResumenLotesProducto(producto, await q.OrderBy(l => l.Vencimiento).ToListAsync(ct));
    }

    /// <summary>
    /// Ingresa mercadería A UN LOTE. Es el flujo normal: cada caja con su número y su vencimiento.
    /// </summary>
    public async Task<Lote> IngresarLoteAsync(long productoId, string numero, DateOnly vencimiento,
                                              decimal cantidad, decimal? costoUnitario, string? nota, long usuarioId,
                                              CancellationToken ct = default)
    {
        // Rejects zero, negatives and more than three decimals (for example 1.2345). The same
        // message covers both cases.
        if (cantidad <= 0 || decimal.Round(cantidad, 3) != cantidad) throw new InvalidOperationException("La cantidad debe ser mayor a cero.");
        if (vencimiento < Hoy) throw new InvalidOperationException("El lote ya está vencido: no se puede ingresar a la venta.");

        using var tx = await _db.Database.BeginTransactionAsync(ct);

        var p = await _db.Productos.FirstAsync(x => x.Id == productoId, ct);
        if (!p.ControlaStock) throw new InvalidOperationException($"\"{p.Nombre}\" no utiliza inventario.");
        // Products that are not weighed only take whole units. Weighed ones can use up to the
        // three decimals allowed above.
        if (!p.EsPesable && cantidad != decimal.Truncate(cantidad))
            throw new InvalidOperationException("Este producto se maneja por unidades enteras.");

        // The first lot entered switches the product to lot control. From then on the sale warning
        // looks at its lots.
        if (!p.UsaLote) p.UsaLote = true;

        // With no cost given, the entry is valued at the current average, so the average stays the
        // same and the kardex line uses it as the unit cost.
        var costo = costoUnitario ?? p.CostoPromedio;

        // Promedio ponderado entre el stock que ya había y lo que entra.
        // El Math.Max es defensivo: un stock negativo no entra en el promedio.
        var anterior = Math.Max(0m, p.Stock);
        // The average changes only when a cost is supplied. Example: 10 units at 2.00 plus 5 at
        // 3.50 gives (20 + 17.5) / 15 = 2.50. A negative stock counts as 0, so -3 units at 2.00
        // plus 5 at 3.50 gives 3.50.
        if (costoUnitario.HasValue && anterior + cantidad > 0)
            p.CostoPromedio = Math.Round(((anterior * p.CostoPromedio) + (cantidad * costo)) / (anterior + cantidad), 6);

        // Stock is raised before the kardex line is built, so SaldoCantidad and SaldoCosto show
        // the balance after the entry.
        p.Stock += cantidad;

        var lote = await Lotes.IngresarAsync(_db, p.Id, numero, vencimiento, cantidad, usuarioId, ct);

        _db.Kardex.Add(new Kardex
        {
            ProductoId = p.Id,
            Fecha = ConfiguracionRegional.AhoraLima(),
            Tipo = "compra",
            Cantidad = cantidad,
            CostoUnitario = Math.Round(costo, 6),
            SaldoCantidad = p.Stock,
            SaldoCosto = Math.Round(p.CostoPromedio * p.Stock, 6),   // valor total del saldo
            ReferenciaTipo = "entrada lote " + lote.Numero + (string.IsNullOrWhiteSpace(nota) ? "" : ": " + nota.Trim()),
            CreadoPor = usuarioId
        });

        // Saving and then committing keeps the product, lot and kardex changes together. If the
        // save fails, the transaction is never committed.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return lote;
    }

    /// <summary>
    /// Asigna a un lote las unidades de stock que no lo tienen. Conserva el stock y el kardex: solo
    /// crea el registro de lote. Así los productos anteriores a este control dejan de mostrar "sin
    /// control" sin que el inventario se mueva.
    /// </summary>
    public async Task<Lote> AsignarStockSinLoteAsync(long productoId, string numero, DateOnly vencimiento,
                                                     decimal cantidad, long usuarioId, CancellationToken ct = default)
    {
        if (cantidad <= 0) throw new InvalidOperationException("La cantidad debe ser mayor a cero.");

        using var tx = await _db.Database.BeginTransactionAsync(ct);

        var p = await _db.Productos.FirstAsync(x => x.Id == productoId, ct);

        var conLote = await _db.Lotes.Where(l => l.ProductoId == productoId).Select(l => l.Cantidad).ToListAsync(ct);
        // Units without a lot are total stock minus all lot quantities, including lots at 0. If
        // this is zero or negative, every positive quantity is rejected. Example: stock 20 with
        // lots of 12 and 5 leaves 3.
        var sinControl = p.Stock - conLote.Sum();

        // Lote sin control = existencia total MENOS las unidades que ya están asignadas a lotes.
        // Si no queda nada, el producto ya tiene todo su stock asignado y no hay nada que corregir.
        if (cantidad > sinControl)
            throw new InvalidOperationException(
                $"Solo hay {sinControl:0.###} unidades sin lote. Para mercadería nueva use \"Ingresar lote\".");

        // Only the lot record and the audit entry are added. Stock, average cost and kardex stay
        // as they were.
        if (!p.UsaLote) p.UsaLote = true;

        var lote = await Lotes.IngresarAsync(_db, productoId, numero, vencimiento, cantidad, usuarioId, ct);

        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "lote_asignado", Tabla = "producto", RegistroId = productoId,
            ValorNuevo = $"{lote.Numero} {vencimiento:dd/MM/yyyy} x{cantidad:0.###}",
            Fecha = ConfiguracionRegional.AhoraLima()
        });

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return lote;
    }

    /// <summary>
    /// Da de baja un lote como merma en el kardex. Retira esas unidades del stock. Deja la fila del
    /// lote con cantidad 0 y el motivo queda en el kardex y en la bitácora.
    /// </summary>
    public async Task DarDeBajaAsync(long loteId, string motivo, long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo de la baja.");

        using var tx = await _db.Database.BeginTransactionAsync(ct);

        var lote = await _db.Lotes.Include(l => l.Producto).FirstAsync(l => l.Id == loteId, ct);
        if (lote.Cantidad <= 0) throw new InvalidOperationException("El lote no tiene unidades.");

        var p = lote.Producto;
        // The quantity is kept before the lot is set to 0, because the kardex and the audit both
        // need it.
        var cantidad = lote.Cantidad;

        p.Stock -= cantidad;
        lote.Cantidad = 0;

        var ahora = ConfiguracionRegional.AhoraLima();

        // The write-off is valued at the current average cost and shown as a negative quantity.
        _db.Kardex.Add(new Kardex
        {
            ProductoId = p.Id, Fecha = ahora, Tipo = "merma",
            Cantidad = -cantidad, CostoUnitario = p.CostoPromedio,
            SaldoCantidad = p.Stock, SaldoCosto = Math.Round(p.CostoPromedio * p.Stock, 6),
            ReferenciaTipo = $"baja lote {lote.Numero} (vence {lote.Vencimiento:dd/MM/yyyy}): {motivo.Trim()}",
            ReferenciaId = lote.Id,
            CreadoPor = usuarioId
        });

        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "baja_lote", Tabla = "lote", RegistroId = lote.Id,
            ValorAnterior = cantidad.ToString("0.###"), ValorNuevo = motivo.Trim(), Fecha = ahora
        });

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Corrige el número o el vencimiento de un lote. No mueve stock ni kardex: corrige el registro.
    /// El cambio queda en la bitácora con el valor anterior.
    /// </summary>
    public async Task CorregirLoteAsync(long loteId, string numero, DateOnly vencimiento, long usuarioId,
                                        CancellationToken ct = default)
    {
        var lote = await _db.Lotes.FirstAsync(l => l.Id == loteId, ct);

        // The number is normalized before the duplicate check, so two spellings that normalize the
        // same are treated as one lot of the product.
        numero = Lotes.Normalizar(numero);
        if (numero.Length == 0) throw new InvalidOperationException("Escriba el número de lote.");

        // Keeping the same number skips the check, so only the expiry date can be changed without
        // a conflict.
        if (numero != lote.Numero &&
            await _db.Lotes.AnyAsync(l => l.ProductoId == lote.ProductoId && l.Numero == numero, ct))
            throw new InvalidOperationException($"El producto ya tiene un lote {numero}.");

        // The audit entry is added before the fields are overwritten, so ValorAnterior holds the
        // old number and date.
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "lote_corregido", Tabla = "lote", RegistroId = lote.Id,
            ValorAnterior = $"{lote.Numero} {lote.Vencimiento:dd/MM/yyyy}",
            ValorNuevo = $"{numero} {vencimiento:dd/MM/yyyy}",
            Fecha = ConfiguracionRegional.AhoraLima()
        });

        lote.Numero = numero;
        lote.Vencimiento = vencimiento;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Productos que coinciden con el texto buscado y los que comparten su principio activo,
    /// con los de existencia y menor precio primero.
    /// </summary>
    public async Task<List<FilaAlternativa>> AlternativasAsync(string texto, CancellationToken ct = default)
    {
        var norm = TextoBusqueda.Normalizar(texto);
        // Searches shorter than three normalized characters return an empty list without querying.
        if (norm.Length < 3) return [];

        var palabras = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var q = _db.Productos.AsNoTracking().Where(p => p.Activo && !p.EsVarios);
        // Every word must appear in the normalized name. The filters are joined with AND.
        foreach (var palabra in palabras) q = q.Where(p => p.NombreNormalizado.Contains(palabra));

        // Coincidencia EXACTA por principio activo, no parcial. El SQL no sabe normalizar el principio
        // activo del producto, así que se filtra en memoria con el mismo criterio.
        var coincidencias = await q.Take(200).ToListAsync(ct);

        var principios = coincidencias.Select(p => p.PrincipioActivo).Where(s => !string.IsNullOrWhiteSpace(s))
                                      .Select(s => TextoBusqueda.Normalizar(s)).Distinct().ToList();
        if (principios.Count > 0)
        {
            // All active products with an active ingredient are loaded, so the normalized
            // comparison runs in memory. This list does not exclude EsVarios.
            var extra = await _db.Productos.AsNoTracking().Where(p => p.Activo && p.PrincipioActivo != null).ToListAsync(ct);
            // DistinctBy on Id drops products that matched both by name and by active ingredient.
            coincidencias = coincidencias.Concat(extra.Where(p => principios.Contains(TextoBusqueda.Normalizar(p.PrincipioActivo!)))).DistinctBy(p => p.Id).ToList();
        }

        return coincidencias
            .OrderBy(p => p.PrincipioActivo == null ? "~" : TextoBusqueda.Normalizar(p.PrincipioActivo), StringComparer.Ordinal)  // orden ordinal: el texto ya viene normalizado
            .ThenByDescending(p => p.Stock > 0)     // con existencia primero
            .ThenBy(p => p.PrecioVenta)             // y el más barato delante
            .Select(p => new FilaAlternativa(p.Id, p.CodigoBarras ?? p.CodigoInterno ?? "", p.Nombre,
                                             p.PrincipioActivo ?? "", p.Concentracion ?? "", p.FormaFarmaceutica ?? "",
                                             p.Laboratorio ?? "", CondicionVenta.Nombre(p.CondicionVenta),
                                             p.PrecioVenta, p.Stock))
            .ToList();
    }

    /// <summary>
    /// Aviso que muestra el POS al poner un producto en el ticket: si exige receta, o si su lote
    /// próximo a vencer se agotaría con lo que llevan. Null cuando no hay nada que avisar.
    /// </summary>
    public async Task<string?> AvisoVentaAsync(long productoId, decimal cantidadEnTicket, int diasAlerta,
                                               CancellationToken ct = default)
    {
        // An unknown product gives no warning instead of an error.
        var p = await _db.Productos.AsNoTracking().FirstOrDefaultAsync(x => x.Id == productoId, ct);
        if (p is null) return null;

        var avisos = new List<string>();

        // The values "receta" and "receta_retenida" are compared exactly. Any other condition adds
        // no warning.
        if (p.CondicionVenta == "receta") avisos.Add("Requiere RECETA MÉDICA.");
        if (p.CondicionVenta == "receta_retenida") avisos.Add("Producto CONTROLADO: retener la receta especial.");

        if (p.UsaLote)
        {
            var hoy = Hoy;
            var lotes = await _db.Lotes.AsNoTracking()
                .Where(l => l.ProductoId == productoId && l.Cantidad > 0)
                .OrderBy(l => l.Vencimiento).ToListAsync(ct);

            var vigentes = lotes.Where(l => l.Vencimiento >= hoy).ToList();
            var unidadesVencidas = lotes.Where(l => l.Vencimiento < hoy).Sum(l => l.Cantidad);

            // Lo vigente no alcanza y el resto está vencido: no se le puede vender, hay que decirlo.
            if (unidadesVencidas > 0 && vigentes.Sum(l => l.Cantidad) < cantidadEnTicket)
            {
                avisos.Add($"Solo hay {vigentes.Sum(l => l.Cantidad):0.###} unidades vigentes y {unidadesVencidas:0.###} VENCIDAS: no entregue producto vencido.");
            }
            else
            {
                // El lote que sale primero es el de vencimiento más corto (FEFO).
                var primero = vigentes.FirstOrDefault();
                // The difference in DayNumber counts whole days. A lot that expires today gives 0
                // and always triggers the warning when diasAlerta is 0 or more.
                if (primero is not null && primero.Vencimiento.DayNumber - hoy.DayNumber <= diasAlerta)
                    avisos.Add($"Sale del lote {primero.Numero}, vence el {primero.Vencimiento:dd/MM/yyyy}.");
            }
        }

        return avisos.Count == 0 ? null : $"{p.Nombre}: {string.Join(" ", avisos)}";
    }

    /// <summary>
    /// Reporte para el observatorio de precios DIGEMID: productos activos con código DIGEMID, con su
    /// registro sanitario, precio y stock. El código DIGEMID va como TEXTO para conservar los ceros
    /// a la izquierda.
    /// </summary>
    public async Task<PuntoVenta.Core.Reportes.TablaReporte> ObservatorioPreciosAsync(string ruc, string establecimiento,
                                                                                       CancellationToken ct = default)
    {
        // Only active products with a DIGEMID code are listed, ordered by normalized name.
        var productos = await _db.Productos.AsNoTracking()
            .Where(p => p.Activo && p.CodigoDigemid != null)
            .OrderBy(p => p.NombreNormalizado).ToListAsync(ct);

        var tabla = new PuntoVenta.Core.Reportes.TablaReporte(
            "Precios DIGEMID",
            $"RUC {ruc} · {establecimiento} · {ConfiguracionRegional.AhoraLima():dd/MM/yyyy}",
            [
                new("Código DIGEMID", PuntoVenta.Core.Reportes.TipoDato.Texto),
                new("Producto", PuntoVenta.Core.Reportes.TipoDato.Texto, 2),
                new("Principio activo", PuntoVenta.Core.Reportes.TipoDato.Texto),
                new("Concentración", PuntoVenta.Core.Reportes.TipoDato.Texto),
                new("Forma farmacéutica", PuntoVenta.Core.Reportes.TipoDato.Texto),
                new("Laboratorio", PuntoVenta.Core.Reportes.TipoDato.Texto),
                new("Registro sanitario", PuntoVenta.Core.Reportes.TipoDato.Texto),
                new("Precio unitario", PuntoVenta.Core.Reportes.TipoDato.Dinero),
                new("Stock", PuntoVenta.Core.Reportes.TipoDato.Cantidad)
            ]);

        // The values passed to Agregar follow the column order declared above.
        foreach (var p in productos)
            tabla.Agregar(p.CodigoDigemid, p.Nombre, p.PrincipioActivo, p.Concentracion,
                          p.FormaFarmaceutica, p.Laboratorio, p.RegistroSanitario, p.PrecioVenta, p.Stock);

        return tabla;
    }

    public static PuntoVenta.Core.Reportes.TablaReporte TablaLotes(string titulo, IEnumerable<FilaLote> filas)
    {
        var hoy = Hoy;
        var lista = filas.ToList();

        var tabla = new PuntoVenta.Core.Reportes.TablaReporte(titulo, $"Al {hoy:dd/MM/yyyy}",
        [
            new("Código", PuntoVenta.Core.Reportes.TipoDato.Texto),
            new("Producto", PuntoVenta.Core.Reportes.TipoDato.Texto, 2),
            new("Laboratorio", PuntoVenta.Core.Reportes.TipoDato.Texto),
            new("Lote", PuntoVenta.Core.Reportes.TipoDato.Texto),
            new("Vencimiento", PuntoVenta.Core.Reportes.TipoDato.Fecha),
            new("Días", PuntoVenta.Core.Reportes.TipoDato.Entero),
            new("Cantidad", PuntoVenta.Core.Reportes.TipoDato.Cantidad),
            new("Valor al costo", PuntoVenta.Core.Reportes.TipoDato.Dinero)
        ]);

        // Days to expiry is cast to decimal to match the Entero column. Expired lots give negative
        // values.
        foreach (var f in lista)
            tabla.Agregar(f.Codigo, f.Producto, f.Laboratorio, f.Lote, f.Vencimiento,
                          (decimal)f.DiasParaVencer(hoy), f.Cantidad, f.ValorCosto);

        // Totals line up one to one with the eight columns. Null leaves a column blank.
        tabla.Totales =
        [
            null, "TOTAL", null, $"{lista.Count} lotes", null, null,
            lista.Sum(f => f.Cantidad), lista.Sum(f => f.ValorCosto)
        ];

        return tabla;
    }

    /// <summary>
    /// The projection runs in SQL. Missing codes or laboratory become "" so the rows never carry
    /// null text.
    /// </summary>
    private static IQueryable<FilaLote> Proyectar(IQueryable<Lote> q) =>
        q.Select(l => new FilaLote(l.Id, l.ProductoId,
                                   l.Producto.CodigoBarras ?? l.Producto.CodigoInterno ?? "", l.Producto.Nombre,
                                   l.Producto.Laboratorio ?? "", l.Numero, l.Vencimiento,
                                   l.Cantidad, l.Producto.CostoPromedio));
}
