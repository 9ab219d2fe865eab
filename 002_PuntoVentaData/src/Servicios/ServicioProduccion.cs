/*
 * Manages production in the point-of-sale database through recipes, production orders, and the
 * machine, operator and packing records attached to them. A recipe lists input products and the
 * quantity of finished product they yield. NecesidadesAsync previews a recipe scaled to a target
 * quantity, and PlanificarAsync saves an order that touches no stock. TerminarAsync scales the
 * recipe to the quantity actually made, lowers each input's stock and writes kardex rows, then
 * raises the finished product's stock and weighted average cost, all in one transaction. Packing
 * can be recorded only for finished orders and never beyond the produced quantity, and every
 * method persists its own changes through the one shared context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Producción: recetas (fórmula del producto a partir de insumos) y órdenes de producción.
/// Reusa el kardex y el costo promedio existentes.
/// </summary>
public sealed class ServicioProduccion
{
    /// <summary>
    /// The single context shared by every method. Entities loaded without AsNoTracking are tracked
    /// here, so later property changes are saved by that method's SaveChangesAsync.
    /// </summary>
    private readonly PuntoVentaDbContext _db;

    public ServicioProduccion(PuntoVentaDbContext db) => _db = db;

    // ───────────────────────── Recetas ─────────────────────────

    public Task<List<Receta>> RecetasAsync(CancellationToken ct = default)
        => _db.Recetas.AsNoTracking().Include(r => r.Producto)
            .Include(r => r.Insumos).ThenInclude(i => i.Producto)
            .OrderBy(r => r.Nombre).ToListAsync(ct);

    /// <summary>
    /// Crea (recetaId sin valor) o reemplaza una receta y sus insumos.
    /// Hipótesis de insumos repetidos: se rechazan (el usuario los ve en el detalle y corrige),
    /// porque unirlos en silencio cambia la fórmula sin que nadie lo note.
    /// </summary>
    public async Task<Receta> GuardarRecetaAsync(long? recetaId, long productoId, string nombre,
        decimal rendimiento, IReadOnlyCollection<InsumoIngresado> insumos, string? instrucciones,
        long usuarioId, CancellationToken ct = default)
    {
        // Rendimiento is the divisor when scaling inputs in NecesidadesAsync and TerminarAsync, so
        // zero or negative values are rejected before anything is loaded.
        if (rendimiento <= 0m) throw new InvalidOperationException("El rendimiento debe ser mayor a cero.");
        if (insumos.Count == 0) throw new InvalidOperationException("Agregue al menos un insumo.");
        if (insumos.Any(i => i.Cantidad <= 0m)) throw new InvalidOperationException("Las cantidades de insumos deben ser mayores a cero.");
        if (insumos.Any(i => i.ProductoId == productoId))
            throw new InvalidOperationException("El producto terminado no puede ser insumo de sí mismo.");
        // Duplicates are detected by product id alone, so two lines for the same product fail even
        // when their quantities differ.
        if (insumos.GroupBy(i => i.ProductoId).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Hay insumos repetidos.");

        // Productos de la fórmula: deben existir y estar habilitados para producción.
        var ids = insumos.Select(i => i.ProductoId).Append(productoId).ToList();
        // Loads the finished product and all inputs in one query. productoId is appended to ids so
        // its name is available below as the default recipe name.
        var productos = await _db.Productos.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        // Every loaded product, finished or input, must control stock and must not be lot-managed
        // or flagged EsVarios or EsBolsaIcbper. The first product that breaks a rule throws before
        // any entity is changed.
        foreach (var producto in productos.Values)
        {
            if (!producto.ControlaStock)
                throw new InvalidOperationException($"\"{producto.Nombre}\" no controla stock: actívelo en Productos para usarlo en producción.");
            if (producto.UsaLote)
                throw new InvalidOperationException($"\"{producto.Nombre}\" se maneja por lotes; la producción con lotes todavía no está disponible.");
            if (producto.EsVarios || producto.EsBolsaIcbper)
                throw new InvalidOperationException($"\"{producto.Nombre}\" no puede usarse en producción.");
        }

        Receta r;
        if (recetaId.HasValue)
        {
            // Editing replaces the inputs rather than merging them. The current rows are removed
            // from the context and cleared from the collection, then rebuilt from the new list.
            // FirstAsync throws if the id does not exist.
            r = await _db.Recetas.Include(x => x.Insumos).FirstAsync(x => x.Id == recetaId.Value, ct);
            _db.RecetaInsumos.RemoveRange(r.Insumos);
            r.Insumos.Clear();
        }
        else
        {
            r = new Receta { CreadoPor = usuarioId };
            _db.Recetas.Add(r);
        }

        r.ProductoId = productoId;
        // A blank name falls back to the finished product's name, and non-blank text is trimmed.
        r.Nombre = string.IsNullOrWhiteSpace(nombre) ? productos[productoId].Nombre : nombre.Trim();
        r.Rendimiento = rendimiento;
        r.Instrucciones = string.IsNullOrWhiteSpace(instrucciones) ? null : instrucciones.Trim();
        foreach (var i in insumos)
            r.Insumos.Add(new RecetaInsumo { ProductoId = i.ProductoId, Cantidad = i.Cantidad, CreadoPor = usuarioId });

        // One save persists the header, the removed rows and the new rows together.
        await _db.SaveChangesAsync(ct);
        return r;
    }

    /// <summary>Cálculo de insumos para una cantidad a producir (preview antes de planificar).</summary>
    public async Task<List<NecesidadInsumo>> NecesidadesAsync(long recetaId, decimal cantidad, CancellationToken ct = default)
    {
        // Read-only preview that saves nothing. The factor is quantity divided by yield. For
        // example, a yield of 10 and a quantity of 25 give a factor of 2.5, so an input of 0.4
        // becomes 1.0, rounded to 3 decimals. Current stock and average cost are returned
        // alongside for comparison.
        var receta = await _db.Recetas.AsNoTracking().Include(x => x.Insumos).ThenInclude(i => i.Producto)
            .FirstAsync(x => x.Id == recetaId, ct);
        var factor = cantidad / receta.Rendimiento;
        return receta.Insumos.Select(i => new NecesidadInsumo(i.ProductoId, i.Producto.Nombre,
            Math.Round(i.Cantidad * factor, 3), i.Producto.Stock, i.Producto.CostoPromedio)).ToList();
    }

    // ───────────────────────── Órdenes de producción ─────────────────────────

    /// <summary>Planifica una orden: nada se descuenta hasta <see cref="TerminarAsync"/> (igual que las GREs).</summary>
    public async Task<OrdenProduccion> PlanificarAsync(long recetaId, decimal cantidad, DateOnly fecha,
        string? nota, long usuarioId,
        long? maquinaId = null, long? operarioId = null, string? loteProduccion = null, CancellationToken ct = default)
    {
        // PROD-5: la máquina declarada tiene que estar operativa. Una en mantenimiento o fuera de
        // servicio no recibe órdenes (la BD no garantiza la regla: se valida acá, en un lugar solo).
        if (maquinaId is long mid)
        {
            // A machine id with no matching row passes this check. Only an existing machine whose
            // Estado is not "operativa" blocks planning.
            var maquina = await _db.Maquinas.AsNoTracking().FirstOrDefaultAsync(m => m.Id == mid, ct);
            if (maquina is not null && maquina.Estado != "operativa")
                throw new InvalidOperationException(
                    $"La máquina \"{maquina.Nombre}\" está {EstadoMaquina.Nombre(maquina.Estado).ToLowerInvariant()}.");
        }

        // Productos a granel: hasta 3 decimales.
        if (cantidad <= 0m || decimal.Round(cantidad, 3) != cantidad)
            throw new InvalidOperationException("La cantidad a producir debe ser mayor a cero (hasta 3 decimales).");

        // The quantity check above already rejected zero, negative values and anything beyond 3
        // decimals, such as 1.2345. Here the recipe must also be active and must exist, because
        // FirstAsync throws otherwise.
        var receta = await _db.Recetas.AsNoTracking().Include(x => x.Producto)
            .FirstAsync(x => x.Id == recetaId, ct);
        if (!receta.Activa) throw new InvalidOperationException("La receta está desactivada.");
        // A finished product that is not weighable accepts only whole quantities. For example, 3
        // passes and 2.5 is rejected.
        if (!receta.Producto.EsPesable && cantidad != decimal.Truncate(cantidad))
            throw new InvalidOperationException($"\"{receta.Producto.Nombre}\" se produce por unidades enteras.");

        // Numero is the highest existing number plus one. The nullable cast makes MaxAsync return
        // null on an empty table, so the first order gets 1. Blank optional text becomes null, and
        // the lot code is trimmed and upper-cased.
        var o = new OrdenProduccion
        {
            Numero = (await _db.OrdenesProduccion.MaxAsync(x => (long?)x.Numero, ct)) is long n ? n + 1 : 1,
            RecetaId = recetaId,
            ProductoId = receta.ProductoId,
            CantidadPlanificada = cantidad,
            Fecha = fecha,
            Nota = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim(),
            MaquinaId = maquinaId,
            OperarioId = operarioId,
            LoteProduccion = string.IsNullOrWhiteSpace(loteProduccion) ? null : loteProduccion.Trim().ToUpperInvariant(),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        };
        _db.OrdenesProduccion.Add(o);
        // Only the order row is saved. Stock, costs and kardex stay untouched until TerminarAsync.
        await _db.SaveChangesAsync(ct);
        return o;
    }

    /// <summary>
    /// Termina la producción: consume insumos (costo real por kardex al CPP de cada uno) y luego
    /// recalcula el costo promedio del producto terminado. El consumo y la entrada van en una
    /// única transacción para no dejar el stock a medias si algo falla.
    /// </summary>
    public async Task<OrdenProduccion> TerminarAsync(long ordenId, decimal cantidadProducida,
        bool permitirStockNegativo, long usuarioId, CancellationToken ct = default)
    {
        // Uses the same rule as planning: the quantity must be positive with at most 3 decimals.
        if (cantidadProducida <= 0m || decimal.Round(cantidadProducida, 3) != cantidadProducida)
            throw new InvalidOperationException("La cantidad producida debe ser mayor a cero.");

        // The transaction spans the order read, the stock changes, the kardex rows and the audit
        // row. If anything throws before CommitAsync, disposing the transaction rolls it back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        var o = await _db.OrdenesProduccion
            .Include(x => x.Receta).ThenInclude(r => r.Insumos)
            .FirstAsync(x => x.Id == ordenId, ct);
        // Only planned orders can be finished, so a second call cannot consume the inputs twice.
        if (o.Estado != "planificada")
            throw new InvalidOperationException($"La orden {o.NumeroTexto} ya está {EstadoOrdenProduccion.Nombre(o.Estado).ToLowerInvariant()}.");

        // Scaling uses the quantity actually produced, not the planned one, so consumption follows
        // what was really made.
        var factor = cantidadProducida / o.Receta.Rendimiento;

        // Stock real por producto (lectura fresca, dentro de la transacción).
        var ids = o.Receta.Insumos.Select(i => i.ProductoId).Append(o.ProductoId).ToList();
        // These products are tracked, so the Stock and CostoPromedio changes below are written by
        // SaveChangesAsync.
        var productos = await _db.Productos.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var terminado = productos[o.ProductoId];
        // Un producto terminado que no es pesable se produce por unidades enteras.
        if (!terminado.EsPesable && cantidadProducida != decimal.Truncate(cantidadProducida))
            throw new InvalidOperationException($"\"{terminado.Nombre}\" se produce por unidades enteras.");

        // Each input's consumption is rounded to 3 decimals. For example, with a yield of 20, an
        // input of 1.5 and a produced quantity of 30, the factor is 1.5 and the input consumes
        // 2.25.
        var consumos = o.Receta.Insumos
            .Select(i => (insumo: productos[i.ProductoId], cantidad: Math.Round(i.Cantidad * factor, 3)))
            .ToList();

        // (2316) Detalle de cada insumo con stock insuficiente: el usuario tiene que ver QUÉ falta.
        var sinStock = consumos.Where(c => c.insumo.Stock < c.cantidad)
            .Select(c => $"{c.insumo.Nombre} (necesita {c.cantidad:0.###}, hay {c.insumo.Stock:0.###})").ToList();
        // A shortage throws unless permitirStockNegativo is set. When it is set, input stock may
        // drop below zero and the shortage list is recorded in the audit row below.
        if (sinStock.Count > 0 && !permitirStockNegativo)
            throw new InvalidOperationException("Falta stock de: " + string.Join("; ", sinStock) + ".");

        // One timestamp is shared by every kardex row and by the order's TerminadaEn.
        var ahora = ConfiguracionRegional.AhoraLima();
        var referencia = $"produccion {o.NumeroTexto}";

        // 1) Consumo de insumos al costo promedio vigente.
        foreach (var (insumo, cantidad) in consumos)
        {
            // Each input is valued at its current average cost, which consuming does not change.
            // Importe is rounded to 2 decimals with the default to-even rounding. For example,
            // 2.25 × 4.10 = 9.225 gives 9.22.
            insumo.Stock -= cantidad;
            var importe = Math.Round(cantidad * insumo.CostoPromedio, 2);
            o.Insumos.Add(new OrdenProduccionInsumo
            {
                ProductoId = insumo.Id, Descripcion = insumo.Nombre,
                Cantidad = cantidad, CostoUnitario = insumo.CostoPromedio, Importe = importe,
                CreadoPor = usuarioId,
            });
            // The input's kardex row records a negative quantity and the stock balance after
            // subtraction, valued at the unchanged average cost.
            _db.Kardex.Add(new Kardex
            {
                ProductoId = insumo.Id, Fecha = ahora, Tipo = "produccion",
                Cantidad = -cantidad, CostoUnitario = insumo.CostoPromedio,
                SaldoCantidad = insumo.Stock, SaldoCosto = Math.Round(insumo.CostoPromedio * insumo.Stock, 6),
                ReferenciaTipo = referencia, ReferenciaId = o.Id, CreadoPor = usuarioId,
            });
        }

        // The total is the sum of the rounded line amounts added in the loop. The unit cost is
        // that total divided by the produced quantity, rounded to 6 decimals.
        var costoTotal = o.Insumos.Sum(i => i.Importe);
        var costoUnitario = Math.Round(costoTotal / cantidadProducida, 6);

        // 2) Entrada de producto terminado con costo promedio recalculado.
        var existente = Math.Max(0m, terminado.Stock);
        // Computes the weighted average of the existing stock and the new batch, with negative
        // existing stock counted as zero. For example, 10 units at 5.00 plus 30 produced at 6.00
        // gives (50 + 180) / 40 = 5.75. With a stock of -4, the new cost is simply 6.00, and stock
        // ends at 26.
        terminado.CostoPromedio = Math.Round(
            (existente * terminado.CostoPromedio + cantidadProducida * costoUnitario)
            / (existente + cantidadProducida), 6);
        terminado.Stock += cantidadProducida;
        // The finished product's kardex row carries this batch's unit cost, while its balance is
        // valued at the newly averaged cost.
        _db.Kardex.Add(new Kardex
        {
            ProductoId = terminado.Id, Fecha = ahora, Tipo = "produccion",
            Cantidad = cantidadProducida, CostoUnitario = costoUnitario,
            SaldoCantidad = terminado.Stock, SaldoCosto = Math.Round(terminado.CostoPromedio * terminado.Stock, 6),
            ReferenciaTipo = referencia, ReferenciaId = o.Id, CreadoPor = usuarioId,
        });

        // Leaving the "planificada" state blocks later finishing or voiding, and "terminada" is
        // what RegistrarEmbalajeAsync requires.
        o.Estado = "terminada";
        o.CantidadProducida = cantidadProducida;
        o.TerminadaEn = ahora;
        o.CostoTotal = costoTotal;
        o.CostoUnitario = costoUnitario;

        // An audit row is added only when a shortage was allowed, and it stores the same shortage
        // text shown in the error.
        if (sinStock.Count > 0)
            _db.Auditorias.Add(new Auditoria
            {
                UsuarioId = usuarioId, Accion = "produccion_stock_negativo",
                Tabla = "orden_produccion", RegistroId = o.Id, Fecha = ahora,
                ValorNuevo = string.Join("; ", sinStock),
            });

        // The save runs before the commit, so the changes are written inside the open transaction.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return o;
    }

    /// <summary>Anula una orden planificada (las terminadas no se anulan: ya movieron stock).</summary>
    public async Task AnularAsync(long ordenId, CancellationToken ct = default)
    {
        // Voiding only changes the state. No stock or kardex exists yet for a planned order, so
        // there is nothing to reverse.
        var o = await _db.OrdenesProduccion.FirstAsync(x => x.Id == ordenId, ct);
        if (o.Estado != "planificada")
            throw new InvalidOperationException("Solo se anulan órdenes planificadas (las terminadas ya movieron el inventario: corrija con un ajuste).");
        o.Estado = "anulada";
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The date range is inclusive at both ends. All planned orders are always added regardless of
    /// date, and results are listed by number, newest first.
    /// </summary>
    public Task<List<OrdenProduccion>> OrdenesAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
        => _db.OrdenesProduccion.AsNoTracking().Include(o => o.Producto).Include(o => o.Insumos)
            .Include(o => o.Maquina).Include(o => o.Operario)
            .Where(o => (o.Fecha >= desde && o.Fecha <= hasta) || o.Estado == "planificada")
            .OrderByDescending(o => o.Numero).ToListAsync(ct);

    /// <summary>
    /// Turns blank or whitespace text into null and trims anything else.
    /// </summary>
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ───────────────────── Máquinas y operarios (maestros V1) ─────────────────────

    public Task<List<Maquina>> MaquinasAsync(CancellationToken ct = default)
        => _db.Maquinas.AsNoTracking().OrderBy(m => m.Tipo).ThenBy(m => m.Nombre).ToListAsync(ct);

    /// <summary>
    /// Validation failures are returned as a message rather than thrown, and null means the machine
    /// was saved. The name check excludes the machine's own Id. Id 0 inserts a new machine, and any
    /// other Id updates the existing one.
    /// </summary>
    public async Task<string?> GuardarMaquinaAsync(Maquina m, CancellationToken ct = default)
    {
        m.Nombre = m.Nombre.Trim();
        m.Tipo = m.Tipo.Trim();
        if (m.Nombre.Length == 0) return "Escriba el nombre de la máquina.";
        if (m.Tipo.Length == 0) return "Indique el tipo de maquinaria (horno, mezcladora, envasadora…).";
        if (EstadoMaquina.Todos.All(e => e.Item1 != m.Estado)) return "Estado no válido.";
        if (await _db.Maquinas.AnyAsync(x => x.Id != m.Id && x.Nombre == m.Nombre, ct))
            return "Ya existe una máquina con ese nombre.";
        m.Marca = Limpio(m.Marca);
        m.Serie = Limpio(m.Serie);
        m.Capacidad = Limpio(m.Capacidad);
        m.Nota = Limpio(m.Nota);
        if (m.Id == 0) _db.Maquinas.Add(m);
        else _db.Maquinas.Update(m);
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Inactive operators are excluded unless incluirInactivos is true.
    /// </summary>
    public Task<List<Operario>> OperariosAsync(bool incluirInactivos = false, CancellationToken ct = default)
        => _db.Operarios.AsNoTracking().Where(o => incluirInactivos || o.Activo)
            .OrderBy(o => o.Nombre).ToListAsync(ct);

    /// <summary>
    /// Names are stored upper-cased. The document number is checked for uniqueness only when one is
    /// present, so several operators may have no document.
    /// </summary>
    public async Task<string?> GuardarOperarioAsync(Operario o, CancellationToken ct = default)
    {
        o.Nombre = o.Nombre.Trim().ToUpperInvariant();
        if (o.Nombre.Length == 0) return "Escriba el nombre del operario.";
        o.NumDoc = Limpio(o.NumDoc);
        o.Cargo = Limpio(o.Cargo);
        o.Telefono = Limpio(o.Telefono);
        if (o.NumDoc is not null && await _db.Operarios.AnyAsync(x => x.Id != o.Id && x.NumDoc == o.NumDoc, ct))
            return "Ya existe un operario con ese documento.";
        if (o.Id == 0) _db.Operarios.Add(o);
        else _db.Operarios.Update(o);
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Embalaje de una orden terminada (PROD-6): de un lote salen varios bultos de varias formas.
    /// "500 kg" no dice cuántos sacos ni a qué se le dio salida.
    /// </summary>
    public async Task<EmbalajeProduccion> RegistrarEmbalajeAsync(long ordenId, string empaque, int bultos,
        decimal unidadesPorBulto, long? operarioId, string? nota, long usuarioId, CancellationToken ct = default)
    {
        // The order is read without tracking, because only its state and produced quantity are
        // checked.
        var o = await _db.OrdenesProduccion.AsNoTracking().Include(x => x.Producto)
            .FirstAsync(x => x.Id == ordenId, ct);
        if (o.Estado != "terminada")
            throw new InvalidOperationException("Solo se embala lo de órdenes terminadas.");
        if (string.IsNullOrWhiteSpace(empaque))
            throw new InvalidOperationException("Indique el empaque (caja x 12, saco 50 kg…).");
        if (bultos <= 0 || unidadesPorBulto <= 0m)
            throw new InvalidOperationException("Bultos y unidades por bulto deben ser mayores a cero.");

        // Total units are bultos times unidadesPorBulto. For example, 12 bags of 50 give 600.
        var unidades = bultos * unidadesPorBulto;
        var ya = await _db.Embalajes.Where(e => e.OrdenProduccionId == ordenId).Select(e => e.Unidades).ToListAsync(ct);
        var yaEmpacado = ya.Sum();
        // Packed units may never exceed the produced quantity. For example, with 500 produced, 300
        // already packed and 250 requested, the call is rejected and the message reports 200
        // remaining.
        if (yaEmpacado + unidades > o.CantidadProducida)
            throw new InvalidOperationException(
                $"Se produjeron {o.CantidadProducida:0.###} y ya se empacaron {yaEmpacado:0.###}: quedan {o.CantidadProducida - yaEmpacado:0.###} por empacar.");

        var e = new EmbalajeProduccion
        {
            OrdenProduccionId = ordenId,
            Fecha = ConfiguracionRegional.AhoraLima(),
            Empaque = empaque.Trim(),
            Bultos = bultos,
            UnidadesPorBulto = unidadesPorBulto,
            Unidades = unidades,
            OperarioId = operarioId,
            Nota = Limpio(nota),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        };
        _db.Embalajes.Add(e);
        await _db.SaveChangesAsync(ct);
        return e;
    }

    public Task<List<EmbalajeProduccion>> EmbalajesAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        // The date range becomes the half-open interval from desde at midnight up to the midnight
        // after hasta, so every record on the last day is included.
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return _db.Embalajes.AsNoTracking()
            .Include(e => e.OrdenProduccion).ThenInclude(o => o.Producto)
            .Include(e => e.Operario)
            .Where(e => e.Fecha >= d && e.Fecha < h).OrderByDescending(e => e.Id).ToListAsync(ct);
    }
}
