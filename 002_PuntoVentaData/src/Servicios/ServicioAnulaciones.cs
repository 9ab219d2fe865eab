using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Data.Servicios;

/// <summary>Anulación de ventas según la ruta correcta ante SUNAT.
/// La baja va en la comunicación de baja para facturas y en el resumen diario para boletas;
/// cuando pasó el plazo, corresponde una nota de crédito.</summary>
public sealed class ServicioAnulaciones
{
    /// <summary>
    /// Shared with ServicioVentas instances created inline, so the reversal and the void status are
    /// saved by the same context and transaction.
    /// </summary>
    private readonly PuntoVentaDbContext _db;

    /// <summary>Plazo de la baja desde la emisión (normativa SUNAT: dentro de los 7 días calendario).</summary>
    public const int PlazoDias = 7;

    public ServicioAnulaciones(PuntoVentaDbContext db) => _db = db;

    /// <summary>Mensaje con el motivo por el que el comprobante NO se puede anular, o null.</summary>
    public async Task<string?> ValidarAsync(long comprobanteId, CancellationToken ct = default)
    {
        // FirstAsync throws when the id does not exist, so an unknown receipt fails instead of
        // returning a message.
        var c = await _db.Comprobantes.AsNoTracking()
            .Include(x => x.Venta)
            .FirstAsync(x => x.Id == comprobanteId, ct);
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());

        if (c.Tipo == "NV")
            return null; // NV: revierte internamente, sin ruta SUNAT.
        if (!TipoComprobante.EsElectronico(c.Tipo))
            return "Este documento no es un comprobante electrónico.";
        if (c.EstadoAnulacion is "pendiente" or "enviada")
            return "La baja de este comprobante ya está en trámite.";
        if (c.EstadoAnulacion == "aceptada")
            return "El comprobante ya está anulado ante SUNAT.";
        // Only receipts SUNAT accepted or observed can be voided; anything else means it was never
        // reported, so there is nothing to withdraw yet.
        if (c.EstadoSunat is not ("aceptado" or "observado"))
            return c.Serie.StartsWith('B')
                ? "La boleta todavía no fue informada a SUNAT en el resumen diario (se envía sola al día siguiente). Anúlela cuando figure como aceptada, o emita una nota de crédito."
                : "La factura todavía no fue aceptada por SUNAT. Espere a que se envíe (cola automática) y vuelva a intentar.";

        // Whole calendar days in Lima time, ignoring the hour: issued on the 1st, today the 8th
        // gives 7 and is still allowed; the 9th gives 8 and is refused.
        var dias = hoy.DayNumber - DateOnly.FromDateTime(c.FechaEmision).DayNumber;
        if (dias > PlazoDias)
            return $"Pasaron más de {PlazoDias} días desde la emisión ({c.FechaEmision:dd/MM/yyyy}): " +
                   "SUNAT ya no admite la baja. Emita una nota de crédito.";

        if (c.Tipo is "01" or "03")
        {
            // Notes that were rejected or whose own void was accepted no longer count; any other
            // note pointing here blocks the void.
            var referenciado = await _db.Comprobantes.AnyAsync(n =>
                n.ComprobanteReferenciaId == c.Id
                && n.EstadoSunat != "rechazado"
                && n.EstadoAnulacion != "aceptada", ct);
            if (referenciado)
                return "El comprobante tiene notas de crédito o débito vigentes: anule primero esas " +
                       "notas o corrija con otra nota.";
        }
        return null;
    }

    /// <summary>Deja la baja pendiente de envío a SUNAT y revierte el negocio en la misma
    /// transacción.</summary>
    public async Task SolicitarAsync(long comprobanteId, string motivo,
        bool reponerStock, bool devolverDinero, long cajaSesionId, long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo de la baja.");
        // The reason is stored trimmed, so the 100-character limit applies to the trimmed text.
        if (motivo.Trim().Length > 100)
            throw new InvalidOperationException("El motivo de baja admite hasta 100 caracteres.");

        var c = await _db.Comprobantes.AsNoTracking().FirstAsync(x => x.Id == comprobanteId, ct);
        // Internal notes skip ValidarAsync and the transaction here; their whole reversal is left
        // to ServicioVentas.AnularAsync.
        if (c.Tipo == "NV")
        {
            // Las NV no son comprobantes SUNAT: anularlas es revertir el negocio, sin más.
            await new ServicioVentas(_db).AnularAsync(c.VentaId, motivo, cajaSesionId, usuarioId, ct);
            return;
        }
        // Validation runs before the transaction, reading untracked data, so the receipt is loaded
        // again below to be tracked and modified.
        var error = await ValidarAsync(comprobanteId, ct);
        if (error is not null) throw new InvalidOperationException(error);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var comprobante = await _db.Comprobantes.FirstAsync(x => x.Id == comprobanteId, ct);
        var ahora = ConfiguracionRegional.AhoraLima();
        comprobante.EstadoAnulacion = "pendiente";
        comprobante.MotivoAnulacion = motivo.Trim();
        comprobante.AnulacionSolicitadaEn = ahora;

        // El comprobante se da de baja, así que la venta se revierte en la misma transacción.
        if (comprobante.Tipo is "01" or "03")
        {
            var motivoReversa = $"Baja {comprobante.Serie}-{comprobante.Correlativo}";
            await new ServicioVentas(_db).RevertirVentaAsync(comprobante.VentaId, motivo,
                motivoReversa, reponerStock, devolverDinero,
                cajaSesionId, usuarioId, ct);
        }

        // La baja se comunica: resumen diario para boletas, comunicación de baja para facturas.
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "baja_solicitada", Tabla = "comprobante",
            RegistroId = comprobante.Id, Fecha = ahora,
            ValorNuevo = $"{comprobante.Serie}-{comprobante.Correlativo}: {motivo.Trim()} " +
                         $"({(comprobante.Serie.StartsWith('B') ? "resumen diario" : "comunicación de baja")})",
        });
        // One save writes the pending void, the sale reversal and the audit entry together; if
        // anything fails before commit, the transaction is rolled back on dispose.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
}

public sealed record LineaCorte(string Concepto, decimal Monto);
