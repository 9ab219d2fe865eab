/*
 * Computes seller commissions from sale lines and credit-note lines, stores the commission rules,
 * and records payouts. LineasAsync flattens completed sales and type "07" notes in a date range
 * into Linea records signed +1 or -1. Aplicar prices each line with the most specific matching
 * active rule, and CalcularAsync and DetalleAsync group or list those priced lines. LiquidarAsync
 * reruns CalcularAsync, then writes an optional finance outflow, the settlement and an audit row
 * inside one transaction on the shared context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Comisiones de los vendedores. El porcentaje lo pone el dueño en <see cref="ReglaComision"/>
/// y se calcula sobre lo vendido <b>no anulado</b> en el periodo; lo anulado se descuenta solo.
/// Lo pagado queda escrito en <see cref="LiquidacionComision"/>.
/// </summary>
public sealed class ServicioComisiones
{
    /// <summary>
    /// Shared by every query here and passed on to ServicioFinanzas, so its open transaction also
    /// covers that service's writes.
    /// </summary>
    private readonly PuntoVentaDbContext db;

    public ServicioComisiones(PuntoVentaDbContext db) => this.db = db;

    /// <summary>Categoría de egreso para registrar el pago en Finanzas.</summary>
    public const string CategoriaEgreso = "Comisiones de vendedores";

    // ---------------------------------------------------------- reglas

    public Task<List<ReglaComision>> ReglasAsync(CancellationToken ct = default) =>
        db.ReglasComision.AsNoTracking()
            .Include(r => r.Usuario).Include(r => r.Producto).Include(r => r.Categoria)
            .OrderByDescending(r => r.Activa).ThenBy(r => r.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Guarda una regla. Reglas iguales activas dos veces nunca.
    /// Devuelve el motivo del rechazo o <c>null</c> si quedó guardada.
    /// </summary>
    public async Task<string?> GuardarReglaAsync(ReglaComision r, CancellationToken ct = default)
    {
        // Checks run in this order and the first failure is returned as text; nothing is saved
        // until all pass.
        if (r.Porcentaje < 0 || r.Porcentaje > 100)
            return "El porcentaje va de 0 a 100.";
        if (r.MontoPorUnidad < 0)
            return "El monto por unidad no puede ser negativo.";
        // A rule must pay something: a percentage, a per-unit amount or both.
        if (r.Porcentaje == 0 && r.MontoPorUnidad == 0)
            return "Indique un porcentaje o un monto por unidad.";
        if (r.ProductoId is not null && r.CategoriaId is not null)
            return "Elija producto o departamento, no ambos.";
        // Only active rules are checked for duplicates, and the rule's own Id is excluded so
        // editing it does not clash with itself; an inactive rule may repeat a combination.
        if (r.Activa && await db.ReglasComision.AnyAsync(x =>
                x.Id != r.Id && x.Activa && x.UsuarioId == r.UsuarioId &&
                x.ProductoId == r.ProductoId && x.CategoriaId == r.CategoriaId, ct))
            return "Ya existe una regla activa para esa combinación.";

        // Copies the fields into a fresh entity so the caller's object, with whatever navigations
        // it carries, is never attached to the context.
        var entidad = new ReglaComision
        {
            Id = r.Id,
            UsuarioId = r.UsuarioId,
            ProductoId = r.ProductoId,
            CategoriaId = r.CategoriaId,
            Porcentaje = r.Porcentaje,
            MontoPorUnidad = r.MontoPorUnidad,
            Activa = r.Activa,
            CreadoPor = r.CreadoPor,
        };
        // Id 0 means a new row; any other Id is updated as a detached entity, so every copied
        // field is written.
        if (r.Id == 0) db.ReglasComision.Add(entidad);
        else db.ReglasComision.Update(entidad);
        await db.SaveChangesAsync(ct);
        // Hands the generated key back to the caller's object after an insert.
        r.Id = entidad.Id;
        return null;
    }

    // ------------------------------------------------------- cálculo

    /// <summary>Plano de cada venta o nota del periodo, con el vendedor que la hizo.</summary>
    private async Task<List<Linea>> LineasAsync(
        DateOnly desde, DateOnly hasta, long? usuarioId, CancellationToken ct)
    {
        // The upper bound is the next day's midnight, used exclusively, so the whole last day is
        // included; a one-day period covers exactly that day.
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);

        // Products flagged EsBolsaIcbper are excluded so they never earn commission.
        var ventas = await db.VentaDetalles.AsNoTracking()
            .Where(x => x.Venta.Estado == "completada"
                        && x.Venta.FechaHora >= d && x.Venta.FechaHora < h
                        && !x.Producto.EsBolsaIcbper
                        && (usuarioId == null || x.Venta.UsuarioId == usuarioId))
            .Select(x => new
            {
                UsuarioId = x.Venta.UsuarioId, x.VentaId, x.Venta.FechaHora,
                x.ProductoId, x.Producto.CategoriaId, x.Descripcion,
                x.Cantidad, x.ValorVenta,
            })
            .ToListAsync(ct);

        // Correlativo que ven en SUNAT, para identificar en pantalla.
        var docs = await db.Comprobantes.AsNoTracking()
            .Where(c => c.FechaEmision >= d && c.FechaEmision < h
                        && c.Tipo != "07"
                        && c.Tipo != "08")
            .Select(c => new { c.VentaId, c.Serie, c.Correlativo })
            .ToListAsync(ct);
        // When a sale has several documents, the first one returned supplies the label; sales with
        // none fall back to "Venta #id".
        var doc = docs.GroupBy(n => n.VentaId)
            .ToDictionary(g => g.Key, g => $"{g.First().Serie}-{g.First().Correlativo}");

        // Sales carry sign +1; credit-note lines added below carry -1 so they subtract.
        var lineas = ventas.Select(x => new Linea(
            x.UsuarioId, x.VentaId, x.FechaHora,
            doc.GetValueOrDefault(x.VentaId, $"Venta #{x.VentaId}"),
            x.ProductoId, x.CategoriaId, x.Descripcion, x.Cantidad, x.ValorVenta, 1)).ToList();

        // Notes count only while their cancellation state is null or "rechazada", and only lines
        // tied to a product, because the rules match by product.
        var notas = await db.ComprobanteDetalles.AsNoTracking()
            .Where(x => x.Comprobante.Tipo == "07"
                        && x.Comprobante.FechaEmision >= d && x.Comprobante.FechaEmision < h
                        && x.ProductoId != null
                        && (x.Comprobante.EstadoAnulacion == null || x.Comprobante.EstadoAnulacion == "rechazada")
                        && (usuarioId == null || x.Comprobante.Venta!.UsuarioId == usuarioId))
            .Select(x => new
            {
                UsuarioId = x.Comprobante.Venta!.UsuarioId, x.Comprobante.VentaId,
                x.Comprobante.FechaEmision, x.Comprobante.Serie, x.Comprobante.Correlativo,
                ProductoId = x.ProductoId!.Value, x.Producto!.CategoriaId, x.Producto!.EsBolsaIcbper,
                x.Descripcion, x.Cantidad, x.ValorVenta,
            })
            .ToListAsync(ct);
        // The bag flag is filtered here in memory, after loading, instead of in the query.
        lineas.AddRange(notas.Where(n => !n.EsBolsaIcbper)
            .Select(n => new Linea(n.UsuarioId, n.VentaId, n.FechaEmision,
                $"NC {n.Serie}-{n.Correlativo}", n.ProductoId, n.CategoriaId,
                n.Descripcion, n.Cantidad, n.ValorVenta, -1)));

        return lineas;
    }

    /// <summary>La regla que rige a una línea: la más concreta.</summary>
    private static (ReglaComision? Regla, decimal Comision) Aplicar(
        List<ReglaComision> reglas, Linea l)
    {
        // A rule matches when each of its scope fields is null or equals the line's value; among
        // matches the highest Especificidad wins.
        var regla = reglas
            .Where(r => (r.UsuarioId is null || r.UsuarioId == l.UsuarioId)
                        && (r.ProductoId is null || r.ProductoId == l.ProductoId)
                        && (r.CategoriaId is null || r.CategoriaId == l.CategoriaId))
            .OrderByDescending(r => r.Especificidad)
            .FirstOrDefault();
        if (regla is null) return (null, 0m);
        // Example: base 200, 5 % and 0.50 per unit on 3 units gives 10 + 1.50 = 11.50; rounding
        // happens before the sign, so the same line on a credit note yields -11.50.
        var monto = l.Base * regla.Porcentaje / 100m + l.Cantidad * regla.MontoPorUnidad;
        return (regla, l.Signo * Math.Round(monto, 2));
    }

    private static string NombreRegla(ReglaComision? r)
    {
        if (r is null) return "Sin regla";
        // The scope label follows precedence product, then department, then seller, then general;
        // for example a department rule at 5 % and 0.50 reads "Departamento 5 % + S/ 0.50 c/u".
        var ambito = r.ProductoId is not null ? "Producto"
                   : r.CategoriaId is not null ? "Departamento"
                   : r.UsuarioId is not null ? "Vendedor" : "General";
        var tasa = (r.Porcentaje > 0 ? $" {r.Porcentaje:0.##} %" : "")
                 + (r.MontoPorUnidad > 0 ? $" + S/ {r.MontoPorUnidad:0.00} c/u" : "");
        return ambito + tasa;
    }

    /// <summary>Una venta o nota del periodo, estampada con su vendedor.</summary>
    private sealed record Linea(
        long UsuarioId, long VentaId, DateTime Fecha, string Documento,
        long ProductoId, long? CategoriaId, string? Producto,
        decimal Cantidad, decimal Base, int Signo);

    // --------------------------------------------- informe por vendedor

    public async Task<List<FilaComision>> CalcularAsync(
        DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        // Inactive rules are ignored, so switching a rule off changes past periods when they are
        // recalculated.
        var reglas = await db.ReglasComision.AsNoTracking().Where(r => r.Activa).ToListAsync(ct);
        var lineas = await LineasAsync(desde, hasta, null, ct);
        var usuarios = await db.Usuarios.AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.Nombre, ct);

        // Lo ya pagado dentro del periodo.
        var liquidado = (await db.LiquidacionesComision.AsNoTracking()
            .Where(l => !l.Anulada && l.Desde >= desde && l.Hasta <= hasta)
            .Select(l => new { l.UsuarioId, l.Comision })
            .ToListAsync(ct))
            .GroupBy(l => l.UsuarioId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Comision));

        // Sellers appear only if they have lines in the period, and missing users show as "?".
        return lineas.GroupBy(l => l.UsuarioId).Select(g => new FilaComision(
            g.Key, usuarios.GetValueOrDefault(g.Key, "?"),
            g.Where(l => l.Signo > 0).Select(l => l.VentaId).Distinct().Count(),
            g.Sum(l => l.Signo * l.Base),
            g.Sum(l => Aplicar(reglas, l).Comision),
            liquidado.GetValueOrDefault(g.Key)))
            .OrderByDescending(f => f.Comision)
            .ToList();
    }

    /// <summary>Desarma la comisión de un vendedor venta por venta.</summary>
    public async Task<List<DetalleComision>> DetalleAsync(
        long usuarioId, DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        // Same lines and rules as CalcularAsync, filtered to one seller and ordered by date, so
        // the detail rows add up to that seller's total.
        var reglas = await db.ReglasComision.AsNoTracking().Where(r => r.Activa).ToListAsync(ct);
        return (await LineasAsync(desde, hasta, usuarioId, ct)).OrderBy(l => l.Fecha)
            .Select(l =>
            {
                var (regla, comision) = Aplicar(reglas, l);
                return new DetalleComision(l.Fecha, l.Documento, l.Producto, l.Signo * l.Cantidad,
                    l.Signo * l.Base, NombreRegla(regla), comision);
            }).ToList();
    }

    // -------------------------------------------------- liquidaciones

    public async Task<LiquidacionComision> LiquidarAsync(
        long usuarioId, DateOnly desde, DateOnly hasta, long? cuentaId,
        long registradoPor, CancellationToken ct = default)
    {
        // Rejects a reversed range before any database work.
        if (hasta < desde) throw new InvalidOperationException("El periodo no es válido.");

        // Two ranges overlap when each starts no later than the other ends; an existing days 1–15
        // settlement blocks a new days 10–20 one.
        if (await db.LiquidacionesComision.AnyAsync(l => !l.Anulada && l.UsuarioId == usuarioId
                && l.Desde <= hasta && l.Hasta >= desde, ct))
            throw new InvalidOperationException(
                "Ya hay una liquidación de ese vendedor que se cruza con el periodo.");

        // Computing every seller and then picking one reuses the report logic, so the paid amount
        // equals what the report shows.
        var calculo = await CalcularAsync(desde, hasta, ct);
        var fila = calculo.FirstOrDefault(f => f.UsuarioId == usuarioId);
        // Zero or negative net commission, for example when notes outweigh sales, is refused.
        if (fila is null || fila.Comision <= 0)
            throw new InvalidOperationException("El vendedor no tiene comisión en el periodo.");

        // El egreso y la liquidación caen juntos o no caen.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // One timestamp is shared by the movement, the settlement and the audit row.
        var ahora = ConfiguracionRegional.AhoraLima();
        long? movId = null;
        // Without an account no finance movement is written and MovimientoFinancieroId stays null.
        if (cuentaId is { } c)
        {
            // Called on the same context, so its writes join this transaction and are discarded
            // with it if a later step throws before commit.
            var mov = await new ServicioFinanzas(db).RegistrarAsync(c, ahora, "egreso",
                CategoriaEgreso, $"Comisión {fila.Vendedor} del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}",
                fila.Comision, null, registradoPor, ct);
            movId = mov.Id;
        }

        // The settlement stores the net base and commission as computed at payment time.
        var liquidacion = new LiquidacionComision
        {
            UsuarioId = usuarioId,
            Desde = desde,
            Hasta = hasta,
            BaseVentas = fila.VentasNetas,
            Comision = fila.Comision,
            PagadaEn = ahora,
            MovimientoFinancieroId = movId,
            RegistradaPor = registradoPor,
            CreadoPor = registradoPor,
        };
        db.LiquidacionesComision.Add(liquidacion);
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = registradoPor, Accion = "comision_liquidada",
            Tabla = "liquidacion_comision", Fecha = ahora,
            ValorNuevo = $"{fila.Vendedor} {desde:dd/MM/yyyy}-{hasta:dd/MM/yyyy} {fila.Comision:0.00}",
        });
        // Any exception before commit leaves the transaction uncommitted, and disposing it rolls
        // back the movement as well.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return liquidacion;
    }

    /// <summary>
    /// Returns at most the 300 most recent settlements by payment time, cancelled ones included.
    /// </summary>
    public Task<List<LiquidacionComision>> LiquidacionesAsync(CancellationToken ct = default) =>
        db.LiquidacionesComision.AsNoTracking().Include(l => l.Usuario)
            .OrderByDescending(l => l.PagadaEn).Take(300).ToListAsync(ct);
}
