/*
 * Builds dashboard, sales-register and IGV reports from the point-of-sale database, and formats
 * them as printable tables. TableroAsync runs several read-only queries for a day range and
 * aggregates them in memory. RegistroVentasAsync lists the issued documents with amounts signed by
 * type, and ResumenIgvAsync groups that same list by document type and adds invoiced purchases.
 * The static Tabla methods only turn already computed results into TablaReporte columns, rows and
 * a totals row.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

public sealed class ServicioReportes
{
    private readonly PuntoVentaDbContext _db;

    public ServicioReportes(PuntoVentaDbContext db) => _db = db;

    /// <summary>
    /// Turns an inclusive day range into a half-open DateTime interval: with desde equal to hasta
    /// it runs from midnight of that day to midnight of the next, so a sale at 23:59 falls inside
    /// and one at the next midnight does not.
    /// </summary>
    private static (DateTime d, DateTime h) Rango(DateOnly desde, DateOnly hasta)
        => (desde.ToDateTime(TimeOnly.MinValue), hasta.AddDays(1).ToDateTime(TimeOnly.MinValue));

    public async Task<Tablero> TableroAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var (d, h) = Rango(desde, hasta);
        // Only completed sales count; Pagos and Usuario are loaded here because the payment-method
        // and per-seller breakdowns read them after the query.
        var ventas = await _db.Ventas.AsNoTracking()
            .Include(v => v.Pagos).Include(v => v.Usuario)
            .Where(v => v.Estado == "completada" && v.FechaHora >= d && v.FechaHora < h)
            .ToListAsync(ct);
        // Line items are projected in SQL with the product's current CostoPromedio, and products
        // without a category are labelled "Sin departamento" so they still group in porCategoria.
        var detalles = await _db.VentaDetalles.AsNoTracking()
            .Where(x => x.Venta.Estado == "completada" && x.Venta.FechaHora >= d && x.Venta.FechaHora < h)
            .Select(x => new { x.ProductoId, x.Descripcion, x.Cantidad, x.Importe, x.Factor,
                               Costo = x.Producto.CostoPromedio,
                               Categoria = x.Producto.Categoria != null ? x.Producto.Categoria.Nombre : "Sin departamento" })
            .ToListAsync(ct);
        // Notas: devoluciones (descuentan) y notas de débito (suman).
        var comprobantes = await _db.Comprobantes.AsNoTracking()
            .Include(c => c.Detalles).ThenInclude(x => x.Producto)
            .Where(c => (c.Tipo == "07" || c.Tipo == "08")
                        && c.FechaEmision >= d && c.FechaEmision < h
                        && (c.EstadoAnulacion == null || c.EstadoAnulacion == "rechazada"))
            .ToListAsync(ct);
        // Both lists hold only notes that were not voided or whose voiding was rejected, as
        // filtered in the query above.
        var devoluciones = comprobantes.Where(n => n.Tipo == "07").ToList();
        var notasDebito = comprobantes.Where(n => n.Tipo == "08").ToList();
        // A note with a null Total adds zero.
        var montoDevoluciones = devoluciones.Sum(n => n.Total ?? 0m);
        var montoNotasDebito = notasDebito.Sum(n => n.Total ?? 0m);
        // Cost uses Cantidad times Factor times average cost, e.g. 2 units with factor 12 at 0.50
        // gives 12.00.
        var costoVendido = detalles.Sum(x => x.Cantidad * x.Factor * x.Costo);
        // Returned items give their cost back; an item with no loaded product contributes zero
        // cost.
        var costoDevuelto = devoluciones.SelectMany(n => n.Detalles).Sum(x => x.Cantidad * x.Factor * (x.Producto?.CostoPromedio ?? 0m));
        // Example: sales 1000, debit notes 50, returns 100, cost sold 600, cost returned 60 gives
        // 1000 + 50 - 100 - 540 = 410. Expenses are not subtracted here.
        var utilidad = Math.Round(ventas.Sum(v => v.Total) + montoNotasDebito - montoDevoluciones - (costoVendido - costoDevuelto), 2);
        // Expenses and purchases compare DateOnly fields inclusively on both ends rather than
        // through Rango.
        var gastosTotal = await _db.Gastos.AsNoTracking()
            .Where(g => !g.Anulado && g.Fecha >= desde && g.Fecha <= hasta)
            .Select(g => g.Monto).ToListAsync(ct);
        var totalGastos = gastosTotal.Sum();
        var comprasTotal = await _db.Compras.AsNoTracking()
            .Where(c => c.EstadoPago != "anulada" && c.Fecha >= desde && c.Fecha <= hasta)
            .Select(c => c.Total).ToListAsync(ct);
        var totalCompras = comprasTotal.Sum();
        var cxc = await _db.Clientes.AsNoTracking().Select(c => c.SaldoActual).ToListAsync(ct);
        var cuentasPorCobrar = cxc.Where(s => s > 0).Sum();
        // Payables are the unpaid remainder (Total minus MontoPagado) of pending or partially paid
        // purchases, regardless of the selected range.
        var cxpData = await _db.Compras.AsNoTracking()
            .Where(c => c.EstadoPago == "pendiente" || c.EstadoPago == "parcial")
            .Select(c => new { c.Total, c.MontoPagado }).ToListAsync(ct);
        var cuentasPorPagar = cxpData.Sum(c => c.Total - c.MontoPagado);
        // Counts active stocked products at or below a positive minimum; products with StockMinimo
        // of zero never count.
        var stockBajo = await _db.Productos.CountAsync(p => p.Activo && p.ControlaStock && !p.EsVarios
                                                            && p.StockMinimo > 0 && p.Stock <= p.StockMinimo, ct);
        // Counts documents in any of the listed SUNAT states across all dates, excluding notes of
        // sale ("NV").
        var pendSunat = await _db.Comprobantes.CountAsync(c => c.Tipo != "NV"
                                                               && (c.EstadoSunat == "pendiente" || c.EstadoSunat == "enviado"
                                                                   || c.EstadoSunat == "error" || c.EstadoSunat == "rechazado"), ct);
        // One entry per day from desde to hasta inclusive; Math.Max yields an empty list when
        // hasta precedes desde. Each day adds debit notes and subtracts credit notes, but the
        // count covers sales only.
        var porDia = Enumerable.Range(0, Math.Max(0, hasta.DayNumber - desde.DayNumber + 1)).Select(i => desde.AddDays(i)).Select(dia =>
        {
            var enDia = ventas.Where(v => DateOnly.FromDateTime(v.FechaHora) == dia).ToList();
            return new VentaDia(dia, enDia.Sum(v => v.Total)
                                  + notasDebito.Where(n => DateOnly.FromDateTime(n.FechaEmision) == dia).Sum(n => n.Total ?? 0m)
                                  - devoluciones.Where(n => DateOnly.FromDateTime(n.FechaEmision) == dia).Sum(n => n.Total ?? 0m), enDia.Count);
        }).ToList();
        var porMedio = ventas.SelectMany(v =>
        {
            var totalPagos = v.Pagos.Sum(p => p.Monto);
            // Overpayment is the change handed back, e.g. total 80 paid with 100 cash gives exceso
            // 20.
            var exceso = Math.Max(0m, totalPagos - v.Total);
            // Change is taken off cash payments only and floored at zero, so in card 50 plus cash
            // 50 on a total of 80 the cash counts 30.
            return v.Pagos.Select(p => (Medio: p.Medio, Monto: p.Medio == "efectivo" ? Math.Max(0m, p.Monto - exceso) : p.Monto));
        }).GroupBy(p => p.Medio).Select(g => new ImporteEtiqueta(GeneradorTicket.NombreMedio(g.Key), g.Sum(x => x.Monto), 0m)).OrderByDescending(x => x.Importe).ToList();
        // Grouping by both id and description means one product sold under different descriptions
        // appears as separate rows; only the ten largest are kept.
        var topProductos = detalles.GroupBy(x => new { x.ProductoId, x.Descripcion })
            .Select(g => new ImporteEtiqueta(g.Key.Descripcion, g.Sum(x => x.Importe), g.Sum(x => x.Cantidad))).OrderByDescending(x => x.Importe).Take(10).ToList();
        // Sales with no loaded user group under an empty name.
        var porVendedor = ventas.GroupBy(v => v.Usuario?.Nombre ?? "")
            .Select(g => new ImporteEtiqueta(g.Key, g.Sum(v => v.Total), g.Count())).OrderByDescending(x => x.Importe).ToList();
        // Hours without sales do not appear; labels are zero-padded, e.g. 9 becomes "09:00".
        var porHora = ventas.GroupBy(v => v.FechaHora.Hour)
            .OrderBy(g => g.Key).Select(g => new ImporteEtiqueta($"{g.Key:00}:00", g.Sum(v => v.Total), g.Count())).ToList();
        var porCategoria = detalles.GroupBy(x => x.Categoria).Select(g => new ImporteEtiqueta(g.Key, g.Sum(x => x.Importe), g.Sum(x => x.Cantidad))).OrderByDescending(x => x.Importe).ToList();
        // The first amount is sales plus debit notes; returns are passed separately rather than
        // netted.
        return new Tablero(ventas.Sum(v => v.Total) + montoNotasDebito, montoDevoluciones, ventas.Count, utilidad, totalGastos,
            totalCompras, cuentasPorCobrar, cuentasPorPagar, stockBajo, pendSunat, porDia, porMedio, topProductos, porVendedor, porHora, porCategoria);
    }

    /// <summary>Tabla del libro de ventas: comprobantes + notas de venta del periodo.</summary>
    public async Task<List<FilaRegistroVenta>> RegistroVentasAsync(DateOnly desde, DateOnly hasta, bool incluirNotasVenta, CancellationToken ct = default)
    {
        var (d, h) = Rango(desde, hasta);
        // When incluirNotasVenta is false, notes of sale ("NV") are filtered out in SQL.
        var consulta = _db.Comprobantes.AsNoTracking()
            .Include(c => c.Venta)
            .Where(c => c.FechaEmision >= d && c.FechaEmision < h
                        && (incluirNotasVenta || c.Tipo != "NV"));
        // Ordering by Id after date keeps documents issued at the same instant in a stable order.
        var comprobantes = await consulta.OrderBy(c => c.FechaEmision).ThenBy(c => c.Id).ToListAsync(ct);

        // Referenced document ids are gathered so their numbers can be fetched in one query.
        var idsReferencia = comprobantes.Where(c => c.ComprobanteReferenciaId != null).Select(c => c.ComprobanteReferenciaId!.Value).Distinct().ToList();
        // References are looked up without a date filter, so notes pointing at documents from
        // earlier periods still show the referenced number.
        var referencias = await _db.Comprobantes.AsNoTracking().Where(c => idsReferencia.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => GeneradorTicket.NumeroComprobante(c.Serie, c.Correlativo), ct);

        return comprobantes.Select(c =>
        {
            var esNotaCredito = c.Tipo == "07";
            var esNotaCreditoODebito = esNotaCredito || c.Tipo == "08";
            var v = c.Venta;
            // A document is active when its voiding is absent or rejected, and, for sales
            // documents, when the sale is not voided.
            var activo = c.EstadoAnulacion is null or "rechazada" && (esNotaCreditoODebito || v.Estado != "anulada");
            // Voided rows stay listed with zero amounts; credit notes turn negative, e.g. a note
            // of 50 shows -50.
            var signo = !activo ? 0 : esNotaCredito ? -1 : 1;
            // Notes carry their own nullable amounts (null becomes zero), while sales documents
            // take amounts from the linked sale.
            var gravado = esNotaCreditoODebito ? c.SubtotalGravado ?? 0m : v.SubtotalGravado;
            var noGravado = esNotaCreditoODebito ? (c.SubtotalExonerado ?? 0m) + (c.SubtotalInafecto ?? 0m) : v.SubtotalExonerado + v.SubtotalInafecto;
            var igv = esNotaCreditoODebito ? c.Igv ?? 0m : v.Igv;
            var icbper = esNotaCreditoODebito ? c.Icbper ?? 0m : v.Icbper;
            var total = esNotaCreditoODebito ? c.Total ?? 0m : v.Total;
            // The type name drops " electrónica", a blank customer document shows as empty, and a
            // missing name shows "Público general".
            return new FilaRegistroVenta(
                c.FechaEmision, c.Tipo, TipoComprobante.Nombre(c.Tipo).Replace(" electrónica", ""), GeneradorTicket.NumeroComprobante(c.Serie, c.Correlativo),
                string.IsNullOrWhiteSpace(c.ClienteNumDoc) ? "" : c.ClienteNumDoc, c.ClienteNombre ?? "Público general",
                signo * gravado, signo * noGravado, signo * igv, signo * icbper, signo * total,
                c.EstadoSunat == "no_aplica" ? "No aplica" : EstadoSunat.Nombre(c.EstadoSunat),
                !activo ? "Anulada" : esNotaCredito ? "Nota de crédito" : esNotaCreditoODebito ? "Nota de débito" : "",
                c.ComprobanteReferenciaId is long rid && referencias.TryGetValue(rid, out var r) ? r : "");
        }).ToList();
    }

    /// <summary>Resumen de IGV: débito fiscal (ventas) y crédito fiscal (compras con factura).</summary>
    public async Task<ResumenIgv> ResumenIgvAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var registro = await RegistroVentasAsync(desde, hasta, incluirNotasVenta: true, ct);
        // Voided rows are dropped so they do not raise the document counts, even though their
        // amounts are already zero.
        var ventasTributarias = registro.Where(f => f.TipoCodigo != "NV" && f.Estado != "Anulada").ToList();
        // Credit-note rows keep the negative sign from the register, so the total-sales row nets
        // them out.
        var ventas = new List<FilaIgv>
        {
            Fila("Facturas", ventasTributarias.Where(f => f.TipoCodigo == "01")),
            Fila("Boletas", ventasTributarias.Where(f => f.TipoCodigo == "03")),
            Fila("Notas de crédito", ventasTributarias.Where(f => f.TipoCodigo == "07")),
            Fila("Notas de débito", ventasTributarias.Where(f => f.TipoCodigo == "08")),
        };

        var compras = await _db.Compras.AsNoTracking()
            .Where(c => c.EstadoPago != "anulada" && c.TipoComprobante == "01" && c.Fecha >= desde && c.Fecha <= hasta)
            .Select(c => new { c.Subtotal, c.Igv, c.Total }).ToListAsync(ct);
        // Purchases report Subtotal as the taxable base, with zero non-taxed and ICBPER.
        var fCompras = new FilaIgv("Compras con factura (crédito fiscal)", compras.Count, compras.Sum(c => c.Subtotal), 0m, compras.Sum(c => c.Igv), 0m, compras.Sum(c => c.Total));

        // Notes of sale are summarized separately and kept out of the total-sales row.
        return new ResumenIgv(ventas, Fila("Total ventas", ventasTributarias), fCompras,
            Fila("Notas de venta (no tributarias, informativo)", registro.Where(f => f.TipoCodigo == "NV" && f.Estado != "Anulada")));
    }

    private static FilaIgv Fila(string concepto, IEnumerable<FilaRegistroVenta> filas)
    {
        // The sequence is materialized once so the six sums do not re-run the filter.
        var l = filas.ToList();
        return new FilaIgv(concepto, l.Count, l.Sum(f => f.Gravado), l.Sum(f => f.NoGravado), l.Sum(f => f.Igv), l.Sum(f => f.Icbper), l.Sum(f => f.Total));
    }

    public static TablaReporte TablaRegistroVentas(List<FilaRegistroVenta> filas, string periodo)
    {
        // The thirteen columns follow the same order as the values passed to Agregar and the
        // totals array below.
        var t = new TablaReporte("Registro de ventas", periodo, new[]
        {
            new ColumnaReporte("Fecha", TipoDato.Fecha, 1), new ColumnaReporte("Tipo", TipoDato.Texto, 1),
            new ColumnaReporte("Número", TipoDato.Texto, 1), new ColumnaReporte("Doc. cliente", TipoDato.Texto, 1),
            new ColumnaReporte("Cliente", TipoDato.Texto, 1.6), new ColumnaReporte("Gravado", TipoDato.Moneda, 1),
            new ColumnaReporte("No gravado", TipoDato.Moneda, 1), new ColumnaReporte("IGV", TipoDato.Moneda, 1),
            new ColumnaReporte("ICBPER", TipoDato.Moneda, 1), new ColumnaReporte("Total", TipoDato.Moneda, 1),
            new ColumnaReporte("SUNAT", TipoDato.Texto, 1), new ColumnaReporte("Estado", TipoDato.Texto, 1),
            new ColumnaReporte("Modifica", TipoDato.Texto, 1),
        });
        foreach (var f in filas)
            t.Agregar(f.Fecha, f.Tipo, f.Numero, f.DocCliente, f.Cliente, f.Gravado, f.NoGravado, f.Igv, f.Icbper, f.Total, f.EstadoSunat, f.Estado, f.Referencia);
        // The document count sits under the Número column; text columns get null.
        t.Totales = new object[] { null, "TOTAL", $"{filas.Count} doc.", null, null,
            filas.Sum(f => f.Gravado), filas.Sum(f => f.NoGravado), filas.Sum(f => f.Igv), filas.Sum(f => f.Icbper), filas.Sum(f => f.Total), null, null, null };
        return t;
    }

    public static TablaReporte TablaIgv(ResumenIgv r, string periodo)
    {
        var t = new TablaReporte("Resumen de IGV", periodo, new[]
        {
            new ColumnaReporte("Concepto", TipoDato.Texto, 2), new ColumnaReporte("Documentos", TipoDato.Entero, 1),
            new ColumnaReporte("Base imponible", TipoDato.Moneda, 1), new ColumnaReporte("No gravado", TipoDato.Moneda, 1),
            new ColumnaReporte("IGV", TipoDato.Moneda, 1), new ColumnaReporte("ICBPER", TipoDato.Moneda, 1),
            new ColumnaReporte("Total", TipoDato.Moneda, 1),
        });
        // Rows appear as: sales by type, total sales, purchases, then notes of sale.
        foreach (var f in r.Ventas.Append(r.TotalVentas).Append(r.Compras).Append(r.NotasVenta))
            t.Agregar(f.Concepto, f.Documentos, f.BaseImponible, f.NoGravado, f.Igv, f.Icbper, f.Total);
        // The totals row places the amount under the IGV column, showing IgvPorPagar when positive
        // and SaldoAFavor otherwise.
        t.Totales = r.IgvPorPagar > 0 ? new object[] { "IGV estimado por pagar (débito − crédito)", null, null, null, r.IgvPorPagar, null, null }
                                      : new object[] { "Saldo a favor (crédito mayor que débito)", null, null, null, r.SaldoAFavor, null, null };
        return t;
    }

    public static TablaReporte TablaImportes(string titulo, string periodo, string etiqueta, string? cantidad, IEnumerable<ImporteEtiqueta> filas)
    {
        var lista = filas.ToList();
        var cols = new List<ColumnaReporte> { new(etiqueta, TipoDato.Texto, 2) };
        // The quantity column is added only when a header for it is given, and row arrays below
        // match that choice.
        if (cantidad is not null) cols.Add(new(cantidad, TipoDato.Numero, 1));
        cols.Add(new("Importe", TipoDato.Moneda, 1));
        cols.Add(new("% del total", TipoDato.Moneda, 1));
        var t = new TablaReporte(titulo, periodo, cols);
        var total = lista.Sum(x => x.Importe);
        foreach (var x in lista)
        {
            // A zero total gives 0 instead of dividing by zero; otherwise e.g. 25 of 200 gives
            // 12.50.
            var pct = total == 0 ? 0m : Math.Round(x.Importe / total * 100, 2);
            t.Agregar(cantidad is null ? new object?[] { x.Etiqueta, x.Importe, pct } : new object?[] { x.Etiqueta, x.Cantidad, x.Importe, pct });
        }
        // The percentage total is written as a fixed 100 rather than summed from the rounded row
        // values.
        t.Totales = cantidad is null ? new object?[] { "TOTAL", total, 100m } : new object?[] { "TOTAL", lista.Sum(x => x.Cantidad), total, 100m };
        return t;
    }
}
