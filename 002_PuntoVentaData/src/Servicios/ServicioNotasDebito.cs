using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>Un concepto que se carga sobre el comprobante (ej. flete, intereses). El importe va con IGV incluido.</summary>
public sealed record ConceptoDebito(string Descripcion, decimal ImporteConIgv, string AfectacionIgv = "10");

/// <summary>Resultado de emitir una nota de débito: datos clave del documento reservado.</summary>
public sealed record NotaDebitoEmitida(long ComprobanteId, string Serie, long Correlativo, decimal Total)
{
    /// <summary>Serie-correlativo del comprobante, para imprimir.</summary>
    public string Numero => GeneradorTicket.NumeroComprobante(Serie, Correlativo);
}

/// <summary>
/// Emite notas de débito (tipo 08): cargos que se acumulan sobre un comprobante ya emitido
/// (flete, intereses). Cobra el monto y, cuando se elige el fiado, carga ese importe a la cuenta del cliente.
/// </summary>
public sealed class ServicioNotasDebito(PuntoVentaDbContext db, ConfiguracionSistema cfg)
{
    /// <summary>
    /// Emite la nota de débito sobre el comprobante indicado. Reserva un correlativo propio del tipo
    /// 08, imputa el cobro y deja el documento en estado pendiente para su envío a SUNAT.
    /// </summary>
    /// <param name="comprobanteId">Boleta o factura a la que se le cargan los conceptos.</param>
    /// <param name="motivoCodigo">Código del catálogo 10 (<see cref="MotivoNotaDebito"/>).</param>
    /// <param name="motivoDescripcion">Explicación para el cliente y la SUNAT (sustentatoria).</param>
    /// <param name="conceptos">Líneas a cargar, con el IGV incluido en el importe.</param>
    /// <param name="cobro">Cómo se cobra: caja, credito o otro.</param>
    public async Task<NotaDebitoEmitida> EmitirAsync(long comprobanteId, string motivoCodigo, string motivoDescripcion,
        IReadOnlyCollection<ConceptoDebito> conceptos, string cobro, long cajaSesionId, long usuarioId, CancellationToken ct = default)
    {
        if (MotivoNotaDebito.Todos.All(m => m.Item1 != motivoCodigo))
            throw new InvalidOperationException("Elija el tipo de nota de débito.");
        if (string.IsNullOrWhiteSpace(motivoDescripcion))
            throw new InvalidOperationException("Escriba el sustento de la nota de débito.");
        if (conceptos.Count == 0)
            throw new InvalidOperationException("Agregue al menos un concepto.");
        // Amounts must already have at most two decimals: 10.50 passes, while 10.505 is rejected
        // instead of being rounded silently.
        if (conceptos.Any(c => string.IsNullOrWhiteSpace(c.Descripcion) || c.ImporteConIgv <= 0
                               || decimal.Round(c.ImporteConIgv, 2) != c.ImporteConIgv))
            throw new InvalidOperationException("Cada concepto necesita descripción e importe mayor a cero (2 decimales).");
        if (cobro is not ("caja" or "credito" or "otro"))
            throw new InvalidOperationException("Indique cómo se cobra la nota.");

        // Read without tracking, since the original receipt is only consulted and never modified
        // here; FirstAsync throws if the id does not exist.
        var original = await db.Comprobantes.AsNoTracking().Include(c => c.Venta)
            .FirstAsync(c => c.Id == comprobanteId, ct);
        if (original.Tipo is not ("01" or "03"))
            throw new InvalidOperationException("Las notas de débito se emiten sobre boletas y facturas.");
        // A receipt whose voiding was accepted, or whose sale was voided, cannot carry new
        // charges.
        if (original.EstadoAnulacion == "aceptada" || original.Venta.Estado == "anulada")
            throw new InvalidOperationException("El comprobante está anulado.");
        // Credit needs a registered client on the sale, because the charge is booked on that
        // client's balance.
        if (cobro == "credito" && original.Venta.ClienteId is null)
            throw new InvalidOperationException("Para cargarla al fiado, la venta debe tener un cliente registrado.");

        var calc = new CalculadoraTributaria(cfg.Parametros);
        // Each concept is taken as one unit whose price already includes IGV, with no discount;
        // the calculator splits it into value and IGV per line.
        var calculos = conceptos.Select(c => calc.CalcularLinea(c.ImporteConIgv, 1m, c.AfectacionIgv, 0m)).ToList();
        var totales = calc.CalcularTotales(calculos, 0);

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Notes on invoices (01) and on receipts (03) draw from separate series.
        var serie = original.Tipo == "01" ? cfg.SerieNotaDebitoFactura : cfg.SerieNotaDebitoBoleta;
        // The serie counter row for type 08 is created on first use and saved inside the
        // transaction, so the reservation below always finds a row and a rollback also discards
        // the new row.
        if (!(await db.Correlativos.AnyAsync(c => c.Tipo == "08" && c.Serie == serie, ct)))
        {
            db.Correlativos.Add(new Correlativo { Tipo = "08", Serie = serie });
            await db.SaveChangesAsync(ct);
        }
        var correlativo = await new Repositorios.RepositorioCorrelativo(db).ReservarSiguienteAsync("08", serie, ct);

        var ahora = ConfiguracionRegional.AhoraLima();
        var nota = new Comprobante
        {
            VentaId = original.VentaId,
            Tipo = "08",
            Serie = serie,
            Correlativo = correlativo,
            FechaEmision = ahora,
            ComprobanteReferenciaId = original.Id,
            MotivoCodigo = motivoCodigo,
            MotivoDescripcion = motivoDescripcion.Trim(),
            ClienteTipoDoc = original.ClienteTipoDoc,
            ClienteNumDoc = original.ClienteNumDoc,
            ClienteNombre = original.ClienteNombre,
            ClienteDireccion = original.ClienteDireccion,
            EstadoSunat = "pendiente",
            CreadoPor = usuarioId,
            SubtotalGravado = totales.SubtotalGravado,
            SubtotalExonerado = totales.SubtotalExonerado,
            SubtotalInafecto = totales.SubtotalInafecto,
            Igv = totales.Igv,
            Icbper = 0m,
            Total = totales.Total,
            Detalles = conceptos.Zip(calculos).Select(x => new ComprobanteDetalle
            {
                Descripcion = x.First.Descripcion.Trim().ToUpperInvariant(),
                UnidadMedida = "NIU",
                Cantidad = 1m,
                PrecioUnitario = x.Second.PrecioVenta,
                ValorUnitario = x.Second.ValorUnitario,
                AfectacionIgv = x.Second.AfectacionIgv,
                ValorVenta = x.Second.ValorVenta,
                Igv = x.Second.Igv,
                Importe = x.Second.Importe,
                CreadoPor = usuarioId,
            }).ToList(),
        };
        db.Comprobantes.Add(nota);

        // Cobro: caja ingresa el efectivo; crédito carga la deuda del cliente; "otro" no toca tesorería.
        var referencia = $"Nota de débito {serie}-{correlativo}";
        // The cash movement points to the original sale, not to the note, and its concept carries
        // the note number.
        if (cobro == "caja")
        {
            db.MovimientosCaja.Add(new MovimientoCaja
            {
                CajaSesionId = cajaSesionId, Tipo = "ingreso", Monto = totales.Total,
                UsuarioId = usuarioId, ReferenciaId = original.VentaId, Concepto = referencia, CreadoPor = usuarioId,
            });
        }
        else if (cobro == "credito")
        {
            // Saldo is raised before the movement is built so SaldoResultante records the balance
            // after this charge, e.g. 50.00 owed plus a 12.00 note gives 62.00.
            var cliente = await db.Clientes.FirstAsync(c => c.Id == original.Venta.ClienteId!.Value, ct);
            cliente.SaldoActual += totales.Total;
            db.CreditoMovimientos.Add(new CreditoMovimiento
            {
                ClienteId = cliente.Id,
                Tipo = "cargo",
                Monto = totales.Total,
                VentaId = original.VentaId,
                SaldoResultante = cliente.SaldoActual,
                Fecha = ahora,
                UsuarioId = usuarioId,
                CreadoPor = usuarioId,
            });
        }

        // The audit entry is keyed to the original receipt, so every note issued on it is found
        // under that record.
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId,
            Accion = "nota_debito",
            Tabla = "comprobante",
            RegistroId = original.Id,
            Fecha = ahora,
            ValorNuevo = $"{serie}-{correlativo} total {totales.Total:0.00} motivo {motivoCodigo} {motivoDescripcion.Trim()} cobro {cobro}",
        });

        // Note, cash or credit movement, client balance and audit are saved together and committed
        // at once; an exception before the commit leaves none of them stored.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // nota.Id is only filled in after SaveChangesAsync.
        return new NotaDebitoEmitida(nota.Id, serie, correlativo, totales.Total);
    }
}
