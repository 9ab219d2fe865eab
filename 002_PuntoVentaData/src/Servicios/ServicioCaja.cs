/*
 * Runs a cashier's daily shift: it opens the shift with a starting cash amount, records cash put
 * in or taken out, totals the shift and closes it with a cash count. Opening returns the user's
 * existing open session instead of creating a second one. ResumenAsync gathers sales, payments,
 * cash movements, sale-line costs and credit notes (type "07") into a ResumenCorte. CerrarAsync
 * calls it before marking the session closed, then stores the expected cash, the counted cash and
 * their difference. Each state change also adds an Auditoria row, saved through the same context.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>Caja diaria: turno, movimientos de efectivo y corte Z.</summary>
public sealed class ServicioCaja
{
    /// <summary>
    /// All methods share this context, so SaveChangesAsync writes every entity it is tracking,
    /// including audit rows added earlier in the same method.
    /// </summary>
    private readonly PuntoVentaDbContext _db;
    public ServicioCaja(PuntoVentaDbContext db) => _db = db;

    /// <summary>
    /// The result is not tracked, so changes made to it are not saved by this context. It is null
    /// when the user has no open session.
    /// </summary>
    public Task<CajaSesion?> SesionAbiertaAsync(long usuarioId, CancellationToken ct = default) =>
        _db.CajaSesiones.AsNoTracking().FirstOrDefaultAsync(s => s.UsuarioId == usuarioId && s.Estado == "abierta", ct);

    public async Task<CajaSesion> AbrirAsync(long usuarioId, decimal montoInicial, CancellationToken ct = default)
    {
        // Zero is allowed, but negative amounts and amounts with more than two decimals are
        // rejected. For example, 10.555 rounds to 10.56, does not match and is rejected.
        if (montoInicial < 0 || decimal.Round(montoInicial, 2) != montoInicial)
            throw new InvalidOperationException("Escriba el dinero inicial con hasta 2 decimales.");
        // This query is tracked. If an open session exists, it is returned as is and montoInicial
        // is ignored, so a repeated call does not create a duplicate.
        var abierta = await _db.CajaSesiones.FirstOrDefaultAsync(s => s.UsuarioId == usuarioId && s.Estado == "abierta", ct);
        if (abierta != null) return abierta;
        var sesion = new CajaSesion
        {
            UsuarioId = usuarioId, AbiertaEn = ConfiguracionRegional.AhoraLima(),
            MontoInicial = montoInicial, CreadoPor = usuarioId
        };
        _db.CajaSesiones.Add(sesion);
        // The session is saved first so its generated Id exists before the audit row uses it as
        // RegistroId.
        await _db.SaveChangesAsync(ct);
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "apertura_caja", Tabla = "caja_sesion",
            RegistroId = sesion.Id, ValorNuevo = montoInicial.ToString("0.00"), Fecha = sesion.AbiertaEn
        });
        await _db.SaveChangesAsync(ct);
        return sesion;
    }

    public async Task RegistrarMovimientoAsync(long sesionId, long usuarioId, string tipo, decimal monto,
        string concepto, CancellationToken ct = default)
    {
        // Only these two types are accepted here, although ResumenAsync also sums other movement
        // types.
        if (tipo is not ("ingreso" or "retiro"))
            throw new ArgumentException("Tipo de movimiento no válido.", nameof(tipo));
        // Unlike the opening amount, a zero amount is rejected here.
        if (monto <= 0 || decimal.Round(monto, 2) != monto)
            throw new InvalidOperationException("El monto debe ser mayor a cero y con hasta 2 decimales.");
        if (string.IsNullOrWhiteSpace(concepto))
            throw new InvalidOperationException("Escriba el motivo del movimiento.");
        var ahora = ConfiguracionRegional.AhoraLima();
        _db.MovimientosCaja.Add(new MovimientoCaja
        {
            CajaSesionId = sesionId, Tipo = tipo, Monto = monto, Concepto = concepto.Trim(),
            UsuarioId = usuarioId, CreadoPor = usuarioId, CreadoEn = ahora
        });
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = tipo == "ingreso" ? "entrada_efectivo" : "salida_efectivo",
            Tabla = "caja_sesion", RegistroId = sesionId, ValorNuevo = $"{monto:0.00} {concepto}", Fecha = ahora
        });
        // A single save writes the movement and its audit row together.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Totales de un turno (abierto: hasta ahora; cerrado: hasta el cierre).</summary>
    public async Task<ResumenCorte> ResumenAsync(long sesionId, CancellationToken ct = default)
    {
        // FirstAsync throws if no session has this id.
        var sesion = await _db.CajaSesiones.AsNoTracking().Include(s => s.Usuario)
            .FirstAsync(s => s.Id == sesionId, ct);
        var ventas = await _db.Ventas.AsNoTracking().Where(v => v.CajaSesionId == sesionId)
            .Include(v => v.Pagos).ToListAsync(ct);
        // Only completed sales count toward the sale count, total, payment lines, departments,
        // margin and credit. The cash-payment sum passed at construction uses every sale's
        // payments.
        var completadas = ventas.Where(v => v.Estado == "completada").ToList();
        var ventaIds = completadas.Select(v => v.Id).ToList();
        var movimientos = await _db.MovimientosCaja.AsNoTracking().Where(m => m.CajaSesionId == sesionId).ToListAsync(ct);
        // Costeo de lo vendido; sin categoría, el departamento es "Sin departamento".
        // El departamento se resuelve en la base de datos; el costeo sigue en memoria.
        var filas = await _db.VentaDetalles.AsNoTracking()
            .Where(d => ventaIds.Contains(d.VentaId))
            .Select(d => new { d.Importe, d.Cantidad, d.Factor,
                d.Producto.CostoPromedio,
                Departamento = d.Producto.Categoria == null ? "Sin departamento" : d.Producto.Categoria.Nombre })
            .ToListAsync(ct);
        // Payments are grouped by medium and given display names, largest first. For example, cash
        // 50 + 30 and card 20 give 80, then 20.
        var lineas = completadas.SelectMany(v => v.Pagos)
            .GroupBy(p => p.Medio).Select(g => new LineaCorte(GeneradorTicket.NombreMedio(g.Key), g.Sum(p => p.Monto)))
            .OrderByDescending(l => l.Monto).ToList();
        var porDepartamento = filas.Select(d => new { d.Importe, d.Departamento })
            .GroupBy(d => d.Departamento).Select(g => new LineaCorte(g.Key, g.Sum(d => d.Importe)))
            .OrderByDescending(l => l.Monto).ToList();
        // An open session has no close time, so DateTime.MaxValue includes every credit note up to
        // now.
        var hasta = sesion.CerradaEn ?? DateTime.MaxValue;
        // Credit notes are matched by creator and time window, not by session id.
        var notasCredito = await _db.Comprobantes.AsNoTracking()
            .Where(c => c.Tipo == "07" && c.CreadoPor == sesion.UsuarioId
                && c.FechaEmision >= sesion.AbiertaEn && c.FechaEmision <= hasta)
            .Select(c => c.Total).ToListAsync(ct);

        // The margin is each line's Importe minus units (Cantidad × Factor) times average cost.
        // For example, 30 − (2 × 1) × 10 = 10, rounded to two decimals. Credit notes with a null
        // Total count as zero.
        return new ResumenCorte(sesion, sesion.Usuario?.Nombre ?? "", completadas.Count,
            completadas.Sum(v => v.Total), sesion.MontoInicial,
            ventas.SelectMany(v => v.Pagos).Where(p => p.Medio == "efectivo").Sum(p => p.Monto),
            movimientos.Where(m => m.Tipo == "ingreso").Sum(m => m.Monto),
            movimientos.Where(m => m.Tipo is "retiro" or "gasto").Sum(m => m.Monto),
            movimientos.Where(m => m.Tipo == "abono_cliente").Sum(m => m.Monto),
            movimientos.Where(m => m.Tipo == "devolucion").Sum(m => m.Monto), lineas,
            porDepartamento,
            movimientos.Where(m => m.Tipo is "ingreso" or "retiro").OrderBy(m => m.Id).ToList(),
            Math.Round(filas.Sum(d => d.Importe - (d.Cantidad * d.Factor) * d.CostoPromedio), 2),
            completadas.SelectMany(v => v.Pagos).Where(p => p.Medio == "credito").Sum(p => p.Monto))
        { NotasCredito = notasCredito.Sum(n => n ?? 0) };
    }

    /// <summary>Cierra el turno y registra el arqueo.</summary>
    public async Task<ResumenCorte> CerrarAsync(long sesionId, long usuarioId, decimal efectivoContado, CancellationToken ct = default)
    {
        // The same two-decimal rule as the opening amount applies, and zero is allowed.
        if (efectivoContado < 0 || decimal.Round(efectivoContado, 2) != efectivoContado)
            throw new InvalidOperationException("Escriba el efectivo contado con hasta 2 decimales.");
        // The summary is built before the close time is set, so its credit-note window still runs
        // to DateTime.MaxValue.
        var resumen = await ResumenAsync(sesionId, ct);
        var sesion = await _db.CajaSesiones.FirstAsync(s => s.Id == sesionId, ct);
        // A session that is already closed is rejected, so a second cut cannot overwrite the first
        // reconciliation.
        if (sesion.Estado != "abierta") throw new InvalidOperationException("Este turno ya fue cerrado.");
        var ahora = ConfiguracionRegional.AhoraLima();
        sesion.Estado = "cerrada"; sesion.CerradaEn = ahora; sesion.MontoDeclarado = efectivoContado;
        // The difference is counted minus expected. For example, expected 500.00 and counted
        // 480.00 give −20.00.
        sesion.MontoCalculado = resumen.EfectivoEsperado; sesion.Diferencia = efectivoContado - resumen.EfectivoEsperado;
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "corte_z", Tabla = "caja_sesion", RegistroId = sesionId, Fecha = ahora,
            ValorNuevo = $"esperado {resumen.EfectivoEsperado:0.00} contado {efectivoContado:0.00} diferencia {sesion.Diferencia:0.00}"
        });
        await _db.SaveChangesAsync(ct);
        // Only Sesion is replaced with the now-closed tracked entity. The totals are the ones
        // computed before the close.
        return resumen with { Sesion = sesion };
    }
}
