/*
 * Emits a type 07 credit note against a type 01 or 03 voucher and applies its effects on stock,
 * customer credit and the cash drawer. DevolvibleAsync reads the original voucher and works out,
 * line by line, how much is still returnable. EmitirAsync validates its input against that read,
 * then opens a transaction in which it reserves a correlative, builds the note's lines and totals,
 * returns goods, reverses credit or pays out cash, may annul the sale and writes an audit row.
 * Everything is saved with one SaveChangesAsync and then committed. Both methods share the
 * injected context and configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Data.Repositorios;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Nota de crédito electrónica (tipo 07) por devolución PARCIAL o TOTAL de una boleta o
/// factura.
///
/// Cómo se arma, a partir de la venta original:
///
/// · Las LÍNEAS salen del detalle de la venta, y las cantidades son de lo todavía
///   devolvible: se descuenta lo ya devuelto por notas anteriores no rechazadas.
///   Una línea devuelta entera conserva los montos de la venta; una parcial se recalcula.
/// · Los TOTALES salen de las líneas con la misma calculadora, de modo que suman línea
///   por línea.
/// · El cliente es el del original; la serie es la de notas para facturas o para
///   boletas, con su propio correlativo.
/// </summary>
public sealed class ServicioNotasCredito
{
    /// <summary>
    /// EmitirAsync records all its writes here, so nothing reaches the database until its single
    /// SaveChangesAsync call.
    /// </summary>
    private PuntoVentaDbContext _db;

    /// <summary>
    /// Supplies the tax parameters for the calculator and the note series for boletas and facturas.
    /// </summary>
    private ConfiguracionSistema _cfg;

    public ServicioNotasCredito(PuntoVentaDbContext db, ConfiguracionSistema cfg)
    {
        _db = db;
        _cfg = cfg;
    }

    /// <summary>
    /// Reads with no tracking and throws if the id does not exist, because FirstAsync is used. The
    /// original voucher comes back together with its sale details.
    /// </summary>
    public async Task<(Comprobante Original, List<LineaDevolvible> Lineas)> DevolvibleAsync(long comprobanteId, CancellationToken ct = default)
    {
        Comprobante original = await _db.Comprobantes.AsNoTracking()
            .Include(c => c.Venta)
            .ThenInclude(v => v.Detalles)
            .FirstAsync(c => c.Id == comprobanteId, ct);
        string tipo = original.Tipo;
        // Only boletas (03) and facturas (01) pass this check; any other type stops here before
        // anything is read or written.
        if (!(tipo == "01" || tipo == "03"))
        {
            throw new InvalidOperationException("Las notas de crédito solo se emiten sobre boletas y facturas.");
        }
        // Adds up, per sale detail, the quantities on every type 07 note that references this
        // voucher and is not rejected, so pending notes also count. Note lines with no
        // VentaDetalleId are left out. Example: 5 sold, earlier notes for 2 and 1 give 3 returned
        // and Disponible 2.
        Dictionary<long, decimal> devuelto = await _db.ComprobanteDetalles.AsNoTracking()
            .Where(d => d.Comprobante.ComprobanteReferenciaId == comprobanteId
                && d.Comprobante.Tipo == "07"
                && d.Comprobante.EstadoSunat != "rechazado"
                && d.VentaDetalleId != null)
            .GroupBy(d => d.VentaDetalleId.Value)
            .Select(g => new { g.Key, Cantidad = g.Sum(d => d.Cantidad) })
            .ToDictionaryAsync(x => x.Key, x => x.Cantidad, ct);
        // Lines are ordered by Id. A detail that no note has touched reads 0 returned through
        // GetValueOrDefault.
        List<LineaDevolvible> lineas = original.Venta.Detalles
            .OrderBy(d => d.Id)
            .Select(d => new LineaDevolvible(d.Id, d.ProductoId, d.Descripcion, d.Cantidad, devuelto.GetValueOrDefault(d.Id), d.PrecioUnitario, d.Importe))
            .ToList();
        return (original, lineas);
    }

    /// <summary>
    /// Emite la nota de crédito y aplica las consecuencias en una sola transacción.
    /// </summary>
    /// <param name="cantidades">VentaDetalleId → cantidad a devolver, solo de lo que queda por
    /// devolver. Las líneas omitidas o en 0 no se devuelven; null = todo lo que queda por
    /// devolver.</param>
    /// <param name="motivoCodigo">Uno de los códigos de <see cref="MotivoNotaCredito.Todos"/>.</param>
    /// <param name="motivoDescripcion">Justificación; obligatoria para que la nota sea trazable.</param>
    /// <param name="reponerStock">Falso si la mercadería se quedó con el cliente: el stock queda
    /// como está y no se registra movimiento de kardex.</param>
    /// <param name="devolverEfectivo">Si sacar o no de la caja lo que no se descontó del
    /// saldo pendiente del crédito del cliente.</param>
    public async Task<NotaCreditoEmitida> EmitirAsync(long comprobanteId, IReadOnlyDictionary<long, decimal>? cantidades, string motivoCodigo, string motivoDescripcion, bool reponerStock, bool devolverEfectivo, long cajaSesionId, long usuarioId, CancellationToken ct = default)
    {
        	// Both checks run before any query, so bad input never opens a transaction.
        	if (string.IsNullOrWhiteSpace(motivoDescripcion))
        	{
        		throw new InvalidOperationException("Escriba el motivo de la nota de crédito.");
        	}
        	if (MotivoNotaCredito.Todos.All(m => m.Codigo != motivoCodigo))
        	{
        		throw new InvalidOperationException("Elija el tipo de nota de crédito.");
        	}
        	// Availability is read outside the transaction, and the checks that follow rely on
        	// that read.
        	var (originalLectura, disponibles) = await DevolvibleAsync(comprobanteId, ct);
        	CalculadoraTributaria calc = new CalculadoraTributaria(_cfg.Parametros);
        	// With null cantidades every line takes its full Disponible. Otherwise lines missing
        	// from the map get 0. Any quantity of 0 or less drops the line.
        	List<(LineaDevolvible l, decimal d)> seleccion = disponibles.Select(l => (l: l, d: (cantidades == null) ? l.Disponible : cantidades.GetValueOrDefault(l.VentaDetalleId))).Where(x => x.d > 0m).ToList();
        	if (seleccion.Count == 0)
        	{
        		throw new InvalidOperationException("No hay nada que devolver: la venta ya fue devuelta por completo o no eligió cantidades.");
        	}
        	// Example: Disponible 2 and a requested 3 throws here, before the transaction starts.
        	foreach (var (linea, cantidad) in seleccion)
        	{
        		if (cantidad > linea.Disponible)
        		{
        			throw new InvalidOperationException($"\"{linea.Descripcion}\": solo quedan {linea.Disponible:0.###} por devolver.");
        		}
        	}
        	// If anything throws before the commit, the transaction is disposed uncommitted in
        	// finally and rolled back, and the reserved correlative goes with it.
        	IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(ct);
        	try
        	{
        		// Any type other than 01, which here can only be 03, uses the boleta note series.
        		string serie = originalLectura.Tipo != "01" ? _cfg.SerieNotaCreditoBoleta : _cfg.SerieNotaCreditoFactura;
        		long correlativo = await new RepositorioCorrelativo(_db).ReservarSiguienteAsync("07", serie, ct);
        		DateTime ahora = ConfiguracionRegional.AhoraLima();
        		// The sale is loaded again, this time tracked, because its state may change and
        		// its payments are needed for the credit reversal.
        		Venta venta = await _db.Ventas.Include(v => v.Detalles).Include(v => v.Pagos).FirstAsync(v => v.Id == originalLectura.VentaId, ct);
        		// Only the products of the selected lines are loaded, keyed by Id, for the bag,
        		// kit and stock checks.
        		Dictionary<long, Producto> productos = await _db.Productos.Where(p => seleccion.Select(s => s.l.ProductoId).Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        		List<ComprobanteDetalle> detalles = new List<ComprobanteDetalle>();
        		List<LineaCalculada> lineas = new List<LineaCalculada>();
        		foreach (var (linea, cantidad) in seleccion)
        		{
        			VentaDetalle original = venta.Detalles.First(d => d.Id == linea.VentaDetalleId);
        			// A whole line that was never returned before reuses the sale's stored
        			// amounts, so the note matches the sale exactly. Any other case is
        			// recalculated from the original price and affectation. Example: 3 sold,
        			// returning 3 copies the amounts, while returning 2 recalculates them.
        			LineaCalculada calculada = cantidad == original.Cantidad && linea.CantidadDevuelta == 0m ? new LineaCalculada(original.PrecioUnitario, original.Cantidad, original.AfectacionIgv, original.ValorUnitario, original.ValorVenta, original.Igv, original.Importe, 0m) : calc.CalcularLinea(original.PrecioUnitario, cantidad, original.AfectacionIgv, 0m);
        			lineas.Add(calculada);
        			detalles.Add(new ComprobanteDetalle
        			{
        				VentaDetalleId = original.Id,
        				ProductoId = original.ProductoId,
        				Descripcion = original.Descripcion,
        				UnidadMedida = original.UnidadMedida,
        				Cantidad = calculada.Cantidad,
        				PrecioUnitario = calculada.PrecioVenta,
        				ValorUnitario = calculada.ValorUnitario,
        				AfectacionIgv = calculada.AfectacionIgv,
        				ValorVenta = calculada.ValorVenta,
        				Igv = calculada.Igv,
        				Importe = calculada.Importe,
        				Factor = original.Factor,
        				CreadoPor = usuarioId
        			});
        		}
        		// The bag count is the sum of returned quantities on products flagged
        		// EsBolsaIcbper, truncated by the int cast. Example: 2 + 1 gives 3.
        		int bolsas = (int)seleccion.Where(s => productos.TryGetValue(s.l.ProductoId, out Producto? value) && value.EsBolsaIcbper).Sum(s => s.d);
        		TotalesComprobante totales = calc.CalcularTotales(lineas, bolsas);
        		Comprobante nota = new Comprobante
        		{
        			VentaId = venta.Id,
        			Tipo = "07",
        			Serie = serie,
        			Correlativo = correlativo,
        			FechaEmision = ahora,
        			ComprobanteReferenciaId = originalLectura.Id,
        			MotivoCodigo = motivoCodigo,
        			MotivoDescripcion = motivoDescripcion.Trim(),
        			ClienteTipoDoc = originalLectura.ClienteTipoDoc,
        			ClienteNumDoc = originalLectura.ClienteNumDoc,
        			ClienteNombre = originalLectura.ClienteNombre,
        			ClienteDireccion = originalLectura.ClienteDireccion,
        			EstadoSunat = "pendiente",
        			CreadoPor = usuarioId,
        			SubtotalGravado = totales.SubtotalGravado,
        			SubtotalExonerado = totales.SubtotalExonerado,
        			SubtotalInafecto = totales.SubtotalInafecto,
        			Igv = totales.Igv,
        			Icbper = totales.Icbper,
        			Total = totales.Total,
        			Detalles = detalles
        		};
        		// The note's Id is only assigned by SaveChangesAsync, and the returned result
        		// reads it after that call.
        		_db.Comprobantes.Add(nota);
        		if (reponerStock)
        		{
        			// Each kit is passed with its quantity multiplied by Factor, and
        			// MoverComponentesAsync moves its components.
        			List<(long, decimal)> kits = detalles
        				.Where(d => d.ProductoId.HasValue && productos.TryGetValue(d.ProductoId.Value, out Producto? value) && value.EsKit)
        				.Select(d => (d.ProductoId!.Value, d.Cantidad * d.Factor))
        				.ToList();
        			if (kits.Count > 0)
        			{
        				await ServicioCatalogoAvanzado.MoverComponentesAsync(_db, kits, 1, "devolucion", $"nota_credito {serie}-{correlativo} (kit)", venta.Id, usuarioId, ct);
        			}
        			foreach (ComprobanteDetalle det in detalles)
        			{
        				// Lines with no product, a product that was not loaded, or stock control
        				// switched off are skipped.
        				if (!det.ProductoId.HasValue || !productos.TryGetValue(det.ProductoId.Value, out Producto? producto) || !producto.ControlaStock)
        				{
        					continue;
        				}
        				// Stock is kept in base units. Example: 2 returned with Factor 12 adds 24.
        				decimal unidades = det.Cantidad * det.Factor;
        				producto.Stock += unidades;
        				if (producto.UsaLote && det.VentaDetalleId.HasValue)
        				{
        					await Lotes.DevolverAsync(_db, det.VentaDetalleId.Value, unidades, ct);
        				}
        				// The kardex row takes the current average cost, and its balance is the
        				// stock after the increment. SaldoCosto is rounded to 6 decimals.
        				_db.Kardex.Add(new Kardex
        				{
        					ProductoId = producto.Id,
        					Fecha = ahora,
        					Tipo = "devolucion",
        					Cantidad = unidades,
        					CostoUnitario = producto.CostoPromedio,
        					SaldoCantidad = producto.Stock,
        					SaldoCosto = Math.Round(producto.CostoPromedio * producto.Stock, 6),
        					ReferenciaTipo = $"nota_credito {serie}-{correlativo}",
        					ReferenciaId = venta.Id,
        					CreadoPor = usuarioId
        				});
        			}
        		}
        		// restante is the part of the note total not yet settled. It goes first against
        		// unpaid credit and whatever is left goes to cash.
        		decimal restante = totales.Total;
        		decimal creditoVenta = venta.Pagos.Where(p => p.Medio == "credito").Sum(p => p.Monto);
        		decimal creditoRevertido = 0m;
        		if (creditoVenta > 0m && venta.ClienteId.HasValue)
        		{
        			long clienteId = venta.ClienteId.Value;
        			// Sums the abonos already recorded for this sale; when there are none the
        			// nullable sum gives 0.
        			decimal ya = (await _db.CreditoMovimientos.Where(m => m.VentaId == venta.Id && m.Tipo == "abono").SumAsync(m => (decimal?)m.Monto, ct)).GetValueOrDefault();
        			Cliente cliente = await _db.Clientes.FirstAsync(c => c.Id == clienteId, ct);
        			// The reversal is capped by what remains, by the credit part not yet paid, and
        			// by the customer's balance. Example: total 100, credit 80, paid 30, balance
        			// 60 gives min(100, 50, 60) = 50, leaving 50.
        			creditoRevertido = Math.Min(Math.Min(restante, creditoVenta - ya), cliente.SaldoActual);
        			if (creditoRevertido > 0m)
        			{
        				cliente.SaldoActual -= creditoRevertido;
        				_db.CreditoMovimientos.Add(new CreditoMovimiento
        				{
        					ClienteId = clienteId,
        					Tipo = "abono",
        					Monto = creditoRevertido,
        					VentaId = venta.Id,
        					SaldoResultante = cliente.SaldoActual,
        					Fecha = ahora,
        					UsuarioId = usuarioId,
        					CreadoPor = usuarioId
        				});
        				restante -= creditoRevertido;
        			}
        		}
        		// When devolverEfectivo is false the remainder is paid neither in cash nor as
        		// credit.
        		decimal efectivo = (devolverEfectivo ? restante : 0m);
        		if (efectivo > 0m)
        		{
        			_db.MovimientosCaja.Add(new MovimientoCaja
        			{
        				CajaSesionId = cajaSesionId,
        				Tipo = "devolucion",
        				Monto = efectivo,
        				UsuarioId = usuarioId,
        				ReferenciaId = venta.Id,
        				Concepto = $"Nota de crédito {serie}-{correlativo}",
        				CreadoPor = usuarioId
        			});
        		}
        		// The sale is annulled only if every selected line returns all of its Disponible
        		// and every line is covered. An unselected line yields the tuple default with d =
        		// 0, so it only matches when its Disponible is already 0. Example: A Disponible 2
        		// selected at 2 and B Disponible 0 gives anulada.
        		bool anulada = seleccion.All(s => s.d == s.l.Disponible) && disponibles.All(l => l.Disponible == seleccion.FirstOrDefault(s => s.l.VentaDetalleId == l.VentaDetalleId).d);
        		if (anulada)
        		{
        			venta.Estado = "anulada";
        			venta.MotivoAnulacion = $"Nota de crédito {serie}-{correlativo}: {motivoDescripcion.Trim()}";
        		}
        		// The audit row points at the original voucher, not at the new note.
        		_db.Auditorias.Add(new Auditoria
        		{
        			UsuarioId = usuarioId,
        			Accion = "nota_credito",
        			Tabla = "comprobante",
        			RegistroId = originalLectura.Id,
        			Fecha = ahora,
        			ValorNuevo = $"{serie}-{correlativo} total {totales.Total:0.00} motivo {motivoCodigo} {motivoDescripcion}"
        		});
        		// A single save writes the note, stock, kardex, credit, cash, sale and audit
        		// changes together, and the commit follows it.
        		await _db.SaveChangesAsync(ct);
        		await tx.CommitAsync(ct);
        		return new NotaCreditoEmitida(nota.Id, serie, correlativo, totales.Total, anulada, efectivo, creditoRevertido);
        	}
        	finally
        	{
        		if (tx != null)
        		{
        			await tx.DisposeAsync();
        		}
        	}
    }
}
