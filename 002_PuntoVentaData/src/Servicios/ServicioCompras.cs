/*
 * Handles purchasing for the point of sale: suppliers, purchases that raise stock and adjust the
 * weighted average cost, payments against purchases, voiding, accounts-payable listings and
 * operating expenses. Every write goes through the shared PuntoVentaDbContext. Multi-step writes
 * open a database transaction, save once early to get generated ids, then add kardex, payment,
 * cash-movement and audit rows before a final save and commit. AgregarPago and ActualizarEstado
 * only change tracked entities, so they must run before the caller's SaveChangesAsync. Cash leaves
 * or returns to a cash session as MovimientoCaja rows only when the payment medium is "efectivo"
 * and a session applies.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Data.Servicios;

/// <summary>Compras, cuentas por pagar y gastos.</summary>
public sealed class ServicioCompras
{
    /// <summary>
    /// Allowed purchase document codes; RegistrarAsync rejects any other code, "00" is the only one
    /// that may omit series and number, and "01" is the only one whose total is split into subtotal
    /// and IGV.
    /// </summary>
    public static readonly (string Codigo, string Nombre)[] TiposDocumento =
    [
        ("01", "Factura"),
        ("03", "Boleta"),
        ("12", "Ticket de máquina registradora"),
        ("00", "Sin comprobante / nota"),
    ];

    /// <summary>
    /// Shared with every method; no method here saves inside a loop, so pending changes accumulate
    /// until the next SaveChangesAsync.
    /// </summary>
    private PuntoVentaDbContext contexto;
    /// <summary>
    /// Only TasaIgv is read, when splitting a factura total.
    /// </summary>
    private ConfiguracionSistema configuracion;

    public ServicioCompras(PuntoVentaDbContext db, ConfiguracionSistema cfg) { contexto = db; configuracion = cfg; }

    // ===== Proveedores =====
    public Task<List<Proveedor>> ProveedoresAsync(string texto, CancellationToken ct = default)
    {
        // Only active suppliers are searchable, and at most 500 rows come back.
        var q = contexto.Proveedores.AsNoTracking().Where(p => p.Activo);
        var t = (texto ?? "").Trim().ToUpperInvariant();
        // The RUC matches by prefix and the business name by substring; the term is uppercased so
        // that ToUpper on the column makes the name match ignore case.
        if (t.Length > 0) q = q.Where(p => p.Ruc.StartsWith(t) || p.RazonSocial.ToUpper().Contains(t));
        return q.OrderBy(p => p.RazonSocial).Take(500).ToListAsync(ct);
    }

    /// <summary>
    /// Returns a user-facing error message, or null on success.
    /// </summary>
    public async Task<string?> GuardarProveedorAsync(Proveedor datos, CancellationToken ct = default)
    {
        datos.Ruc = datos.Ruc.Trim(); datos.RazonSocial = datos.RazonSocial.Trim().ToUpperInvariant();
        // The identifier must be exactly 8 or 11 ASCII digits, for example "20123456789"; the
        // checksum test below applies only to 11-digit values.
        if (datos.Ruc.Length is not (8 or 11) || !datos.Ruc.All(char.IsAsciiDigit)) return "Escriba el RUC (11 dígitos) o DNI (8 dígitos) del proveedor.";
        if (datos.Ruc.Length == 11 && !ValidadorDocumento.EsRucValido(datos.Ruc)) return "El RUC del proveedor no es válido.";
        if (datos.RazonSocial.Length == 0) return "Escriba la razón social del proveedor.";
        if (datos.DiasCredito is < 0 or > 365) return "Días de crédito entre 0 y 365.";
        // The duplicate check excludes the record being edited; a new supplier has Id 0, so it is
        // compared with all suppliers.
        if (await contexto.Proveedores.AnyAsync(p => p.Id != datos.Id && p.Ruc == datos.Ruc, ct)) return "Ya existe un proveedor con ese RUC.";
        // FirstAsync throws if an edited Id no longer exists.
        var destino = datos.Id == 0 ? new Proveedor() : await contexto.Proveedores.FirstAsync(x => x.Id == datos.Id, ct);
        destino.Ruc = datos.Ruc; destino.RazonSocial = datos.RazonSocial;
        destino.Contacto = datos.Contacto?.Trim(); destino.Telefono = datos.Telefono?.Trim(); destino.Email = datos.Email?.Trim();
        // Saving always sets Activo to true, so editing an inactive supplier reactivates it.
        destino.Direccion = datos.Direccion?.Trim().ToUpperInvariant(); destino.DiasCredito = datos.DiasCredito; destino.Activo = true;
        if (datos.Id == 0) contexto.Proveedores.Add(destino);
        // The generated Id is copied back so the caller's object identifies the new row.
        await contexto.SaveChangesAsync(ct); datos.Id = destino.Id;
        return null;
    }

    // ===== Compras =====
    /// <summary>Registra una compra: aumenta stock, recalcula el costo promedio y, si trae pago, lo aplica.</summary>
    public async Task<Compra> RegistrarAsync(long proveedorId, string tipoDocumento, string serie, string numero, DateOnly fecha,
        IReadOnlyCollection<LineaCompraIngresada> lineas, decimal pagoInicial, string medioPago, bool pagoDesdeCaja, long cajaSesionId,
        string? nota, long usuarioId, CancellationToken ct = default, long? ordenCompraId = null)
    {
        // All input validation happens before the transaction and throws InvalidOperationException
        // with a message meant for the user.
        if (lineas.Count == 0) throw new InvalidOperationException("Agregue al menos un producto a la compra.");
        // Quantities allow at most three decimals: 1.25 passes, while 1.2345 differs from its
        // rounded value and is rejected.
        if (lineas.Any(l => l.Cantidad <= 0 || decimal.Round(l.Cantidad, 3) != l.Cantidad))
            throw new InvalidOperationException("Las cantidades deben ser mayores a cero (hasta 3 decimales).");
        if (lineas.Any(l => l.CostoUnitarioConIgv < 0)) throw new InvalidOperationException("Los costos no pueden ser negativos.");
        if (TiposDocumento.All(t => t.Codigo != tipoDocumento)) throw new InvalidOperationException("Elija el tipo de documento de compra.");
        if (tipoDocumento != "00" && (string.IsNullOrWhiteSpace(serie) || string.IsNullOrWhiteSpace(numero)))
            throw new InvalidOperationException("Escriba la serie y el número del comprobante de compra.");
        if (pagoInicial < 0) throw new InvalidOperationException("El pago no puede ser negativo.");

        // Una compra sin comprobante (nota interna) no tiene número: se genera uno para que pueda quedar registrada.
        serie = serie.Trim().ToUpperInvariant();
        numero = numero.Trim();
        // A note without a number gets the local timestamp as its number, formatted as
        // yyyyMMddHHmmss.
        if (tipoDocumento == "00" && numero.Length == 0) numero = DateTime.Now.ToString("yyyyMMddHHmmss");

        // A purchase is identified by supplier, document type, series and number, all compared
        // after trimming and uppercasing.
        if (await contexto.Compras.AnyAsync(c => c.ProveedorId == proveedorId && c.TipoComprobante == tipoDocumento &&
                c.Serie == serie && c.Numero == numero, ct))
            throw new InvalidOperationException($"Esta compra ya fue registrada ({serie}-{numero}).");

        // No explicit rollback exists: any exception skips CommitAsync, and disposing an
        // uncommitted transaction rolls it back.
        var tx = await contexto.Database.BeginTransactionAsync(ct);
        try
        {
            var proveedor = await contexto.Proveedores.FirstAsync(p => p.Id == proveedorId, ct);
            var ids = lineas.Select(l => l.ProductoId).Distinct().ToList();
            // The dictionary indexer below throws KeyNotFoundException if a line names a product
            // that does not exist.
            var productos = await contexto.Productos.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
            var ahora = ConfiguracionRegional.AhoraLima();

            var detalles = lineas.Select(l =>
            {
                var p = productos[l.ProductoId];
                // Non-weighable products must come in whole units, so 2.5 units is rejected.
                if (!p.EsPesable && l.Cantidad != decimal.Truncate(l.Cantidad))
                    throw new InvalidOperationException($"\"{p.Nombre}\" se compra por unidades enteras.");
                // Lot and expiry are required only for products that both use lots and control
                // stock; the lot step in the stock loop relies on this check.
                if (p.UsaLote && p.ControlaStock && (string.IsNullOrWhiteSpace(l.Lote) || l.Vencimiento == null))
                    throw new InvalidOperationException($"\"{p.Nombre}\" se controla por lotes: indique el lote y la fecha de vencimiento.");
                // CostoUnitario is rounded to 6 decimals, while Importe is computed from the
                // unrounded cost and then rounded with Redondeo.Monto.
                return new CompraDetalle
                {
                    ProductoId = p.Id, Cantidad = l.Cantidad, CostoUnitario = Math.Round(l.CostoUnitarioConIgv, 6),
                    Importe = Redondeo.Monto(l.Cantidad * l.CostoUnitarioConIgv), CreadoPor = usuarioId,
                };
            }).ToList();
            var total = detalles.Sum(d => d.Importe);
            // The initial payment is checked against the computed total, so it fails inside the
            // transaction, before anything is saved.
            if (pagoInicial > total) throw new InvalidOperationException("El pago no puede ser mayor al total de la compra.");
            // Only a factura has IGV broken out: with a rate of 0.18, a total of 118.00 gives a
            // subtotal of 100.00 and IGV of 18.00; other types put everything in Subtotal and set
            // Igv to 0.
            var subtotal = tipoDocumento == "01" ? Redondeo.Monto(total / (1m + configuracion.TasaIgv)) : total;

            // The due date is the purchase date plus the supplier's credit days, so zero credit
            // days means the purchase is due the same day.
            var compra = new Compra
            {
                ProveedorId = proveedorId, TipoComprobante = tipoDocumento, Serie = serie, Numero = numero, Fecha = fecha,
                Subtotal = subtotal, Igv = total - subtotal, Total = total, MontoPagado = 0, Nota = nota?.Trim(),
                FechaVencimiento = fecha.AddDays(proveedor.DiasCredito), Detalles = detalles, CreadoPor = usuarioId,
            };
            contexto.Compras.Add(compra);
            // This first save assigns compra.Id, which the kardex, payment and cash rows below
            // reference.
            await contexto.SaveChangesAsync(ct);

            // Stock y costo promedio ponderado.
            var lineasLista = lineas.ToList();
            // Details and input lines are paired by index; both lists come from enumerating lineas
            // in the same order.
            for (var i = 0; i < detalles.Count; i++)
            {
                var d = detalles[i];
                var p = productos[d.ProductoId];
                // Products that do not control stock keep their stock and cost and get no kardex
                // entry.
                if (!p.ControlaStock) continue;
                if (p.UsaLote) d.Lote = await Lotes.IngresarAsync(contexto, p.Id, lineasLista[i].Lote!, lineasLista[i].Vencimiento!.Value, d.Cantidad, usuarioId, ct);

                // Negative stock counts as zero, so the new average becomes the purchase cost.
                // Example: 10 units at 5.00 plus 5 bought at 8.00 gives (50 + 40) / 15 = 6.00.
                var stockAnterior = Math.Max(0, p.Stock);
                if (stockAnterior + d.Cantidad > 0)
                    p.CostoPromedio = Math.Round((stockAnterior * p.CostoPromedio + d.Cantidad * d.CostoUnitario) / (stockAnterior + d.Cantidad), 6);
                p.Stock += d.Cantidad;

                // Each kardex row records the running balance: quantity after the purchase and its
                // value at the new average cost.
                contexto.Kardex.Add(new Kardex
                {
                    ProductoId = p.Id, Fecha = ahora, Tipo = "compra", Cantidad = d.Cantidad, CostoUnitario = d.CostoUnitario,
                    SaldoCantidad = p.Stock, SaldoCosto = Math.Round(p.CostoPromedio * p.Stock, 6),
                    ReferenciaTipo = $"compra {serie}-{numero} {proveedor.RazonSocial}", ReferenciaId = compra.Id,
                    CreadoPor = usuarioId,
                });
            }

            // Pago inicial.
            if (pagoInicial > 0)
                AgregarPago(compra, pagoInicial, medioPago, pagoDesdeCaja ? cajaSesionId : null, "Pago al registrar", usuarioId, ahora, proveedor.RazonSocial);

            // Runs after the optional payment, so a fully paid purchase is stored as "pagada" and
            // an unpaid one as "pendiente".
            ActualizarEstado(compra);
            // Si esta compra vino de una orden, la orden pasa a "recibida" en la misma transacción.
            if (ordenCompraId is { } oc)
                await ServicioOrdenesCompra.RecibirAsync(contexto, oc, compra.Id, ct);
            contexto.Auditorias.Add(new Auditoria
            {
                UsuarioId = usuarioId, Accion = "compra_registrada", Tabla = "compra", RegistroId = compra.Id,
                ValorNuevo = $"{proveedor.RazonSocial} {serie}-{numero} {total:0.00}", Fecha = ahora,
            });
            // A single save persists stock, kardex, payment, order and audit changes before the
            // commit.
            await contexto.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return compra;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>Registra un abono sobre una compra pendiente.</summary>
    public async Task<decimal> PagarAsync(long compraId, decimal monto, string medio, bool desdeCaja, long cajaSesionId, string? referencia,
        long usuarioId, CancellationToken ct = default)
    {
        // The amount must be positive with at most two decimals, so 10.005 is rejected.
        if (monto <= 0 || decimal.Round(monto, 2) != monto) throw new InvalidOperationException("El pago debe ser mayor a cero y con hasta 2 decimales.");
        var tx = await contexto.Database.BeginTransactionAsync(ct);
        try
        {
            var compra = await contexto.Compras.Include(c => c.Proveedor).FirstAsync(c => c.Id == compraId, ct);
            if (compra.EstadoPago == "anulada") throw new InvalidOperationException("La compra está anulada.");
            var saldo = compra.Total - compra.MontoPagado;
            // The remaining balance is Total minus MontoPagado; overpaying throws and shows the
            // formatted balance.
            if (monto > saldo) throw new InvalidOperationException($"El pago supera el saldo ({ConfiguracionRegional.FormatearMonto(saldo)}).");
            AgregarPago(compra, monto, medio, desdeCaja ? cajaSesionId : null, referencia, usuarioId, ConfiguracionRegional.AhoraLima(), compra.Proveedor.RazonSocial);
            ActualizarEstado(compra);
            await contexto.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // Returns the balance left after this payment, which is 0 when the purchase becomes
            // fully paid.
            return compra.Total - compra.MontoPagado;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Adds the payment and, for cash taken from a session, a withdrawal; nothing is saved here, so
    /// the caller must call SaveChangesAsync.
    /// </summary>
    private void AgregarPago(Compra compra, decimal monto, string medio, long? cajaSesionId, string? referencia, long usuarioId, DateTime fecha, string proveedor)
    {
        compra.MontoPagado += monto;
        // Uses compra.Id, so the purchase must already be saved; RegistrarAsync ensures this with
        // its first save.
        contexto.PagosCompra.Add(new PagoCompra
        {
            CompraId = compra.Id, Fecha = fecha, Monto = monto, Medio = medio, CajaSesionId = cajaSesionId,
            Referencia = referencia, UsuarioId = usuarioId, CreadoPor = usuarioId,
        });
        // El efectivo pagado sale de la caja.
        if (cajaSesionId.HasValue && medio == "efectivo")
            contexto.MovimientosCaja.Add(new MovimientoCaja
            {
                CajaSesionId = cajaSesionId.Value, Tipo = "retiro", Monto = monto, UsuarioId = usuarioId,
                ReferenciaId = compra.Id, CreadoPor = usuarioId, Concepto = $"Pago a proveedor {proveedor} {compra.Serie}-{compra.Numero}",
            });
    }

    /// <summary>
    /// Example: Total 100 with 40 paid gives "parcial", 100 paid gives "pagada", and 0 paid gives
    /// "pendiente"; a zero total counts as "pagada".
    /// </summary>
    private static void ActualizarEstado(Compra c)
        => c.EstadoPago = c.MontoPagado >= c.Total ? "pagada" : c.MontoPagado > 0 ? "parcial" : "pendiente";

    /// <summary>
    /// Anula una compra que todavía no tiene NINGÚN pago (no se deshace plata ya pagada).
    /// Revierte el stock y el kardex.
    /// </summary>
    public async Task AnularAsync(long compraId, string motivo, long usuarioId, CancellationToken ct = default)
    {
        // The reason is required and is stored in the note and the audit row.
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo de la anulación.");
        var tx = await contexto.Database.BeginTransactionAsync(ct);
        try
        {
            var compra = await contexto.Compras.Include(c => c.Detalles).FirstAsync(c => c.Id == compraId, ct);
            if (compra.EstadoPago == "anulada") throw new InvalidOperationException("La compra ya está anulada.");
            // Only purchases with no payments at all can be voided, so no payment or cash movement
            // needs reversing.
            if (compra.MontoPagado > 0)
                throw new InvalidOperationException("La compra tiene pagos registrados. Anúlela solo si fue un error de digitación y coordine la devolución con el proveedor.");

            var ids = compra.Detalles.Select(d => d.ProductoId).ToList();
            var productos = await contexto.Productos.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
            var ahora = ConfiguracionRegional.AhoraLima();
            foreach (var d in compra.Detalles)
            {
                var p = productos[d.ProductoId];
                if (!p.ControlaStock) continue;
                // Stock is subtracted even if it becomes negative; CostoPromedio is left
                // unchanged.
                p.Stock -= d.Cantidad;
                if (d.LoteId is { } loteId)
                {
                    var lote = await contexto.Lotes.FirstOrDefaultAsync(l => l.Id == loteId, ct);
                    // A missing lot is skipped, and lot quantity is floored at zero.
                    if (lote != null) lote.Cantidad = Math.Max(0, lote.Cantidad - d.Cantidad);
                }
                // Reversal rows use the type "ajuste" with a negative quantity and the purchase's
                // original unit cost.
                contexto.Kardex.Add(new Kardex
                {
                    ProductoId = p.Id, Fecha = ahora, Tipo = "ajuste", Cantidad = -d.Cantidad, CostoUnitario = d.CostoUnitario,
                    SaldoCantidad = p.Stock, SaldoCosto = Math.Round(p.CostoPromedio * p.Stock, 6),
                    ReferenciaTipo = $"anulación compra {compra.Serie}-{compra.Numero}", ReferenciaId = compra.Id, CreadoPor = usuarioId,
                });
            }
            compra.EstadoPago = "anulada";
            // The reason is prepended to any existing note.
            compra.Nota = $"ANULADA: {motivo.Trim()}. {compra.Nota}";
            contexto.Auditorias.Add(new Auditoria
            {
                UsuarioId = usuarioId, Accion = "compra_anulada", Tabla = "compra", RegistroId = compra.Id,
                ValorNuevo = motivo, Fecha = ahora,
            });
            await contexto.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Both dates are inclusive, and voided purchases are listed too.
    /// </summary>
    public Task<List<Compra>> ListarAsync(DateOnly desde, DateOnly hasta, long? proveedorId = null, CancellationToken ct = default)
    {
        var q = contexto.Compras.AsNoTracking().Include(c => c.Proveedor).Where(c => c.Fecha >= desde && c.Fecha <= hasta);
        if (proveedorId.HasValue) q = q.Where(c => c.ProveedorId == proveedorId);
        return q.OrderByDescending(c => c.Fecha).ThenByDescending(c => c.Id).ToListAsync(ct);
    }

    /// <summary>
    /// FirstAsync throws if the purchase does not exist; lines include their product and the
    /// payments are loaded.
    /// </summary>
    public Task<Compra> DetalleAsync(long compraId, CancellationToken ct = default)
        => contexto.Compras.AsNoTracking().Include(c => c.Proveedor).Include(c => c.Detalles).ThenInclude(d => d.Producto)
            .Include(c => c.Pagos).FirstAsync(c => c.Id == compraId, ct);

    /// <summary>
    /// Only pending and partly paid purchases appear, soonest due first; each row's Saldo is
    /// derived from Total and Pagado.
    /// </summary>
    public async Task<List<CuentaPorPagar>> CuentasPorPagarAsync(CancellationToken ct = default)
    {
        var compras = await contexto.Compras.AsNoTracking().Include(c => c.Proveedor)
            .Where(c => c.EstadoPago == "pendiente" || c.EstadoPago == "parcial").OrderBy(c => c.FechaVencimiento).ToListAsync(ct);
        return compras.Select(c => new CuentaPorPagar(c.Id, c.Proveedor.RazonSocial, c.Serie + "-" + c.Numero,
            c.Fecha, c.FechaVencimiento, c.Total, c.MontoPagado)).ToList();
    }

    // ===== Gastos operativos =====
    public async Task<Gasto> RegistrarGastoAsync(DateOnly fecha, string categoria, decimal monto, string medio, bool desdeCaja,
        long cajaSesionId, string? descripcion, string? comprobante, long? proveedorId, long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(categoria)) throw new InvalidOperationException("Elija o escriba la categoría del gasto.");
        if (monto <= 0 || decimal.Round(monto, 2) != monto) throw new InvalidOperationException("El monto debe ser mayor a cero y con hasta 2 decimales.");
        // An expense is tied to a cash session only when it is paid in cash from the register.
        var pagaCaja = desdeCaja && medio == "efectivo";
        var gasto = new Gasto
        {
            Fecha = fecha, Categoria = categoria.Trim(), Monto = monto, Medio = medio, CajaSesionId = pagaCaja ? cajaSesionId : null,
            Descripcion = descripcion?.Trim(), ComprobanteAdjunto = comprobante?.Trim(), ProveedorId = proveedorId,
            UsuarioId = usuarioId, CreadoPor = usuarioId,
        };
        var tx = await contexto.Database.BeginTransactionAsync(ct);
        try
        {
            contexto.Gastos.Add(gasto);
            // Saving first gives gasto.Id for the cash movement and the audit row.
            await contexto.SaveChangesAsync(ct);
            if (pagaCaja)
                contexto.MovimientosCaja.Add(new MovimientoCaja
                {
                    CajaSesionId = cajaSesionId, Tipo = "gasto", Monto = monto, UsuarioId = usuarioId, ReferenciaId = gasto.Id,
                    CreadoPor = usuarioId, Concepto = "Gasto: " + gasto.Categoria + (string.IsNullOrWhiteSpace(gasto.Descripcion) ? "" : " — " + gasto.Descripcion),
                });
            contexto.Auditorias.Add(new Auditoria
            {
                UsuarioId = usuarioId, Accion = "gasto", Tabla = "gasto", RegistroId = gasto.Id,
                ValorNuevo = $"{gasto.Categoria} {monto:0.00}", Fecha = ConfiguracionRegional.AhoraLima(),
            });
            await contexto.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return gasto;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Runs without an explicit transaction; the single SaveChangesAsync persists the flag, cash
    /// entry and audit together.
    /// </summary>
    public async Task AnularGastoAsync(long gastoId, long cajaSesionId, long usuarioId, CancellationToken ct = default)
    {
        var gasto = await contexto.Gastos.FirstAsync(g => g.Id == gastoId, ct);
        if (gasto.Anulado) throw new InvalidOperationException("El gasto ya está anulado.");
        gasto.Anulado = true;
        // Money is returned only if the expense had come out of a session, and the "ingreso" goes
        // to the cajaSesionId passed in, which can differ from the one stored on the expense.
        if (gasto.CajaSesionId.HasValue)
            contexto.MovimientosCaja.Add(new MovimientoCaja
            {
                CajaSesionId = cajaSesionId, Tipo = "ingreso", Monto = gasto.Monto, UsuarioId = usuarioId, ReferenciaId = gasto.Id,
                CreadoPor = usuarioId, Concepto = "Anulación de gasto " + gasto.Categoria,
            });
        contexto.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "gasto_anulado", Tabla = "gasto", RegistroId = gasto.Id,
            Fecha = ConfiguracionRegional.AhoraLima(),
        });
        await contexto.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Inclusive date range, newest first, with voided expenses included.
    /// </summary>
    public Task<List<Gasto>> GastosAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
        => contexto.Gastos.AsNoTracking().Include(g => g.Proveedor)
            .Where(g => g.Fecha >= desde && g.Fecha <= hasta)
            .OrderByDescending(g => g.Fecha).ThenByDescending(g => g.Id).ToListAsync(ct);

    /// <summary>Gasto agrupado por categoría (no incluye gastos anulados).</summary>
    public async Task<List<GastoPorCategoria>> GastosPorCategoriaAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var categorias = await contexto.Gastos.AsNoTracking()
            .Where(g => !g.Anulado && g.Fecha >= desde && g.Fecha <= hasta)
            .Select(g => new { g.Categoria, g.Monto })
            .ToListAsync(ct);
        // Grouping and summing run in memory on the filtered rows, and categories with the highest
        // total come first.
        return categorias.GroupBy(g => g.Categoria)
            .Select(g => new GastoPorCategoria(g.Key, g.Count(), g.Sum(x => x.Monto)))
            .OrderByDescending(g => g.Total).ToList();
    }
}
