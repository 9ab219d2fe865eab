/*
 * Handles three purchasing and finance flows on the EF Core context: quote requests answered by
 * supplier offers and awarded as a purchase order, fixed assets with straight-line depreciation,
 * and bank loans with a constant-installment schedule. A quote request is "abierta" until it is
 * awarded ("adjudicada") or cancelled ("anulada"), and offers can only be recorded or awarded
 * while it is open. Money movements for asset purchases, loan disbursements and installment
 * payments go through ServicioFinanzas.RegistrarAsync inside a database transaction, and the
 * returned movement id is stored on the asset, loan or installment. Depreciation and schedule math
 * are static methods that the query and registration methods reuse.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Cotizaciones con varios proveedores, activos fijos con depreciación y préstamos bancarios con
/// cronograma. Se apoyan en el servicio de órdenes de compra y de tesorería ya existentes, de modo
/// que todo lo que se adjudica o se paga queda contabilizado igual que el resto del sistema.
/// </summary>
public sealed class ServicioComprasFinanzasAvanzado(PuntoVentaDbContext db)
{
    /// <summary>
    /// Category names written on the financial movements that this class creates, so those
    /// movements can be grouped apart from other income and expenses.
    /// </summary>
    public const string CategoriaCompraActivo = "Compra de activo fijo";
    public const string CategoriaPrestamoRecibido = "Préstamo recibido";
    public const string CategoriaPagoPrestamo = "Pago de préstamo";

    // ---------- Cotizaciones ----------

    /// <summary>Solicita precios por varios productos. Todavía no se sabe a quién se comprará.</summary>
    public async Task<SolicitudCotizacionCompra> CrearSolicitudAsync(DateOnly fecha, DateOnly? limite, string? nota,
        IReadOnlyCollection<LineaSolicitudIngresada> lineas, long usuarioId, CancellationToken ct = default)
    {
        if (lineas.Count == 0)
            throw new InvalidOperationException("Agregue los productos que quiere cotizar.");
        if (lineas.Any(l => l.Cantidad <= 0))
            throw new InvalidOperationException("Las cantidades deben ser mayores a cero.");
        // Each product may appear only once, because offers and the comparison are matched line by
        // line against the request details.
        if (lineas.GroupBy(l => l.ProductoId).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Hay productos repetidos.");
        if (limite is { } lim && lim < fecha)
            throw new InvalidOperationException("La fecha límite es anterior a la solicitud.");

        var ids = lineas.Select(x => x.ProductoId).ToList();
        // Names are copied into each detail as its description; a product id with no matching
        // product makes the dictionary lookup below throw KeyNotFoundException.
        var productos = await db.Productos.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Nombre, ct);

        // The next number is the current maximum plus one: with 41 as the highest it becomes 42.
        // On an empty table the nullable MaxAsync yields null, null + 1 stays null, and the ??
        // turns it into 1.
        var s = new SolicitudCotizacionCompra
        {
            Numero = await db.SolicitudesCotizacion.MaxAsync(x => (long?)x.Numero, ct) + 1 ?? 1,
            Fecha = fecha,
            FechaLimite = limite,
            Nota = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim(),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
            Detalles = lineas.Select(x => new SolicitudCotizacionDetalle
            {
                ProductoId = x.ProductoId,
                Descripcion = productos[x.ProductoId],
                Cantidad = x.Cantidad,
                CreadoPor = usuarioId,
            }).ToList(),
        };
        db.SolicitudesCotizacion.Add(s);
        await db.SaveChangesAsync(ct);
        return s;
    }

    /// <summary>
    /// Returns requests dated within the range plus every open request whatever its date, so
    /// pending ones stay visible; the newest number comes first.
    /// </summary>
    public Task<List<SolicitudCotizacionCompra>> SolicitudesAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
        => db.SolicitudesCotizacion.AsNoTracking()
            .Include(s => s.Detalles)
            .Include(s => s.Ofertas).ThenInclude(o => o.Proveedor)
            .Include(s => s.OrdenCompra)
            .Where(s => (s.Fecha >= desde && s.Fecha <= hasta) || s.Estado == "abierta")
            .OrderByDescending(s => s.Numero)
            .ToListAsync(ct);

    /// <summary>
    /// FirstAsync throws when the id does not exist; products and offer lines are included so the
    /// caller can build the comparison.
    /// </summary>
    public Task<SolicitudCotizacionCompra> SolicitudAsync(long id, CancellationToken ct = default)
        => db.SolicitudesCotizacion.AsNoTracking()
            .Include(s => s.Detalles).ThenInclude(d => d.Producto)
            .Include(s => s.Ofertas).ThenInclude(o => o.Proveedor)
            .Include(s => s.Ofertas).ThenInclude(o => o.Detalles)
            .FirstAsync(s => s.Id == id, ct);

    /// <summary>Guarda la oferta de un proveedor: precio unitario FINAL (con IGV) por cada producto cotizado.</summary>
    public async Task<OfertaProveedor> RegistrarOfertaAsync(long solicitudId, long proveedorId,
        IReadOnlyDictionary<long, decimal> precios, int diasEntrega, string? condicionPago, string? nota,
        long usuarioId, CancellationToken ct = default)
    {
        // Loaded with tracking, not AsNoTracking, because the offer and its lines are changed and
        // saved through this same instance.
        var s = await db.SolicitudesCotizacion
            .Include(x => x.Detalles).Include(x => x.Ofertas).ThenInclude(o => o.Detalles)
            .FirstAsync(x => x.Id == solicitudId, ct);
        if (s.Estado != "abierta")
            throw new InvalidOperationException($"La solicitud {s.NumeroTexto} ya está {EstadoSolicitudCotizacion.Nombre(s.Estado).ToLowerInvariant()}.");
        if (!await db.Proveedores.AnyAsync(p => p.Id == proveedorId, ct))
            throw new InvalidOperationException("Elija el proveedor.");
        if (precios.Values.Any(p => p < 0)) throw new InvalidOperationException("Los precios no pueden ser negativos.");
        // Price keys are request detail ids, not product ids; a key that matches no detail of this
        // request is rejected.
        if (precios.Keys.Any(k => s.Detalles.All(d => d.Id != k)))
            throw new InvalidOperationException("Hay precios de productos que no están en la solicitud.");
        // A zero price means the supplier did not quote that product, but at least one product
        // must be quoted.
        if (!precios.Values.Any(p => p > 0))
            throw new InvalidOperationException("Escriba al menos un precio.");
        if (diasEntrega < 0) throw new InvalidOperationException("Los días de entrega no pueden ser negativos.");

        // A supplier has at most one offer per request; registering again replaces its lines and
        // terms instead of adding a second offer.
        var o = s.Ofertas.FirstOrDefault(x => x.ProveedorId == proveedorId);
        if (o is null)
        {
            o = new OfertaProveedor { ProveedorId = proveedorId, CreadoPor = usuarioId };
            s.Ofertas.Add(o);
        }
        else
        {
            // RemoveRange deletes the stored rows and Clear empties the in-memory collection, so
            // only the lines added below remain.
            db.OfertaProveedorDetalles.RemoveRange(o.Detalles);
            o.Detalles.Clear();
        }
        o.DiasEntrega = diasEntrega;
        o.CondicionPago = string.IsNullOrWhiteSpace(condicionPago) ? null : condicionPago.Trim();
        o.Nota = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim();
        // One line per request detail; products without a price are stored with cost 0 so the
        // offer always covers the whole request.
        foreach (var d in s.Detalles)
            o.Detalles.Add(new OfertaProveedorDetalle
            {
                SolicitudDetalleId = d.Id,
                CostoUnitario = Math.Round(precios.GetValueOrDefault(d.Id), 6),
                CreadoPor = usuarioId,
            });
        // The total uses the unrounded prices: 2 units at 10.50 plus 3 at 4.00, with a third
        // product unquoted, gives 21 + 12 = 33.00.
        o.Total = Redondeo.Monto(s.Detalles.Sum(d => d.Cantidad * precios.GetValueOrDefault(d.Id)));

        await db.SaveChangesAsync(ct);
        return o;
    }

    /// <summary>Una fila por producto con el mejor precio de cada proveedor; el más barato va resaltado.</summary>
    public static List<FilaComparativo> Comparar(SolicitudCotizacionCompra s)
        => [.. s.Detalles.OrderBy(d => d.Id).Select(d =>
        {
            // For one request line, maps each offer id to that offer's unit cost, using 0 when the
            // offer has no line for it.
            var precios = s.Ofertas.ToDictionary(o => o.Id,
                o => o.Detalles.FirstOrDefault(x => x.SolicitudDetalleId == d.Id)?.CostoUnitario ?? 0m);
            // The cheapest positive price wins, and a tie goes to the offer that comes first in
            // Ofertas. With {5: 12.00, 7: 0, 9: 11.50} the result is 9; it is null when nobody
            // quoted the product.
            long? mejor = precios.Where(p => p.Value > 0).OrderBy(p => p.Value).Select(p => (long?)p.Key).FirstOrDefault();
            return new FilaComparativo(d.Id, d.Descripcion, d.Cantidad, precios, mejor);
        })];

    /// <summary>
    /// Adjudica la solicitud a una oferta y crea la orden de compra con esos precios. La orden queda
    /// borrador: se comprueba y se recibe igual que cualquier otra.
    /// </summary>
    public async Task<OrdenCompra> AdjudicarAsync(long solicitudId, long ofertaId, long usuarioId, CancellationToken ct = default)
    {
        // Tracked load, because the chosen offer and the request state are modified and saved at
        // the end.
        var s = await db.SolicitudesCotizacion
            .Include(x => x.Detalles).Include(x => x.Ofertas).ThenInclude(o => o.Detalles)
            .FirstAsync(x => x.Id == solicitudId, ct);
        if (s.Estado != "abierta")
            throw new InvalidOperationException($"La solicitud {s.NumeroTexto} ya está {EstadoSolicitudCotizacion.Nombre(s.Estado).ToLowerInvariant()}.");
        // The offer is looked up only among this request's offers, so an offer id from another
        // request is refused.
        var o = s.Ofertas.FirstOrDefault(x => x.Id == ofertaId)
            ?? throw new InvalidOperationException("La oferta no es de esta solicitud.");

        // Only products with a positive price in the chosen offer become order lines; unquoted
        // products are left out of the order.
        var lineas = s.Detalles
            .Select(d => (d, costo: o.Detalles.FirstOrDefault(x => x.SolicitudDetalleId == d.Id)?.CostoUnitario ?? 0m))
            .Where(x => x.costo > 0)
            .Select(x => new LineaOrdenIngresada(x.d.ProductoId, x.d.Cantidad, x.costo))
            .ToList();
        // Today's date is taken from Lima time; the expected delivery date is that date plus the
        // offer's delivery days, or none when those days are 0.
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        var oc = await new ServicioOrdenesCompra(db).GuardarAsync(null, o.ProveedorId, hoy,
            o.DiasEntrega > 0 ? hoy.AddDays(o.DiasEntrega) : null, o.CondicionPago,
            $"Según {s.NumeroTexto}" + (o.Nota is null ? "" : " · " + o.Nota),
            lineas, usuarioId, ct);

        // The order is saved before these changes so that its generated Id can be linked to the
        // request.
        o.Elegida = true;
        s.Estado = "adjudicada";
        s.OrdenCompraId = oc.Id;
        await db.SaveChangesAsync(ct);
        return oc;
    }

    /// <summary>
    /// Only an open request can be cancelled; awarded or cancelled ones throw.
    /// </summary>
    public async Task AnularSolicitudAsync(long solicitudId, CancellationToken ct = default)
    {
        var s = await db.SolicitudesCotizacion.FirstAsync(x => x.Id == solicitudId, ct);
        if (s.Estado != "abierta")
            throw new InvalidOperationException("Solo se anulan solicitudes abiertas.");
        s.Estado = "anulada";
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Builds the printable request sent to suppliers; price and amount cells are left as empty
    /// strings for the supplier to fill in.
    /// </summary>
    public static PuntoVenta.Core.Reportes.TablaReporte TablaSolicitud(SolicitudCotizacionCompra s, string empresa)
    {
        string subt = $"Fecha {s.Fecha:dd/MM/yyyy}"
            + (s.FechaLimite is { } l ? $" · Responder hasta el {l:dd/MM/yyyy}" : "")
            + (s.Nota is null ? "" : " · " + s.Nota)
            + " · " + empresa;
        var reporte = new PuntoVenta.Core.Reportes.TablaReporte("Solicitud de cotización " + s.NumeroTexto, subt,
            new[] { new PuntoVenta.Core.Reportes.ColumnaReporte("#", PuntoVenta.Core.Reportes.TipoDato.Entero, 1),
                    new PuntoVenta.Core.Reportes.ColumnaReporte("Producto", PuntoVenta.Core.Reportes.TipoDato.Texto, 3),
                    new PuntoVenta.Core.Reportes.ColumnaReporte("Cantidad", PuntoVenta.Core.Reportes.TipoDato.Decimal3, 1),
                    new PuntoVenta.Core.Reportes.ColumnaReporte("Precio unit. (con IGV)", PuntoVenta.Core.Reportes.TipoDato.Texto, 1),
                    new PuntoVenta.Core.Reportes.ColumnaReporte("Importe", PuntoVenta.Core.Reportes.TipoDato.Texto, 1) });
        int n = 0;
        // Rows are numbered from 1 in detail id order, the same order Comparar uses.
        foreach (var d in s.Detalles.OrderBy(x => x.Id))
            reporte.Agregar(++n, d.Descripcion, d.Cantidad, "", "");
        return reporte;
    }

    // ---------- Activos fijos ----------

    /// <summary>Valida y guarda un activo. Si se pagó al dar la compra genera un egreso financiero.</summary>
    public async Task<string?> GuardarActivoAsync(ActivoFijo a, long? cuentaPagoId, decimal montoPagadoConIgv,
        long usuarioId, CancellationToken ct = default)
    {
        // Validation failures are returned as a message instead of thrown; a null result means the
        // asset was saved.
        a.Descripcion = a.Descripcion.Trim();
        if (a.Descripcion.Length == 0) return "Escriba la descripción del bien.";
        if (string.IsNullOrWhiteSpace(a.Categoria)) return "Elija la categoría.";
        // The cost must be positive and carry at most two decimals, so 100.005 is rejected.
        if (a.Costo <= 0 || Math.Round(a.Costo, 2) != a.Costo) return "El costo (sin IGV) debe ser mayor a cero.";
        if (a.TasaDepreciacion is < 0 or > 100) return "La tasa de depreciación debe estar entre 0 y 100 %.";
        decimal tasaMax = CategoriaActivoFijo.TasaSugerida(a.Categoria);
        // The tax ceiling is enforced only when the category is one of the known categories; any
        // other category accepts any rate from 0 to 100.
        if (CategoriaActivoFijo.Todas.Any(c => c.Categoria == a.Categoria) && a.TasaDepreciacion > tasaMax)
            return $"Para \"{a.Categoria}\" la tasa máxima tributaria es {tasaMax:0.##} % anual.";
        if (a.FechaInicioUso < a.FechaAdquisicion) return "El inicio de uso no puede ser anterior a la adquisición.";
        // Edits are checked against the stored row, so an asset already retired cannot be changed
        // even if the incoming object says otherwise.
        if (a.Id != 0 && await db.ActivosFijos.AsNoTracking().AnyAsync(x => x.Id == a.Id && x.Estado == "baja", ct))
            return "El activo está dado de baja.";

        a.Marca = Limpio(a.Marca);
        a.Modelo = Limpio(a.Modelo);
        a.Serie = Limpio(a.Serie);
        a.Comprobante = Limpio(a.Comprobante);
        a.Ubicacion = Limpio(a.Ubicacion);
        a.Responsable = Limpio(a.Responsable);

        // The payment movement and the asset are committed together; any return before CommitAsync
        // disposes the transaction without committing it.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        if (a.Id == 0)
        {
            var total = await db.ActivosFijos.CountAsync(ct);
            // Without a typed code one is generated from the asset count: with 7 assets it becomes
            // AF-0008. A typed code is trimmed and uppercased, and either kind must be unique.
            a.Codigo = string.IsNullOrWhiteSpace(a.Codigo) ? $"AF-{total + 1:D4}" : a.Codigo.Trim().ToUpperInvariant();
            if (await db.ActivosFijos.AnyAsync(x => x.Codigo == a.Codigo, ct)) return "Ya existe un activo con ese código.";
            a.CreadoPor = usuarioId;
            // A payment movement is created only for new assets with an account and a positive
            // amount. It is dated at noon of the acquisition date, and the amount includes IGV
            // while Costo does not.
            if (cuentaPagoId is { } cuenta && montoPagadoConIgv > 0)
            {
                var mov = await new ServicioFinanzas(db).RegistrarAsync(cuenta,
                    a.FechaAdquisicion.ToDateTime(new TimeOnly(12, 0)), "egreso", CategoriaCompraActivo,
                    $"{a.Descripcion} ({a.Codigo})", montoPagadoConIgv, a.Comprobante, usuarioId, ct);
                a.MovimientoFinancieroId = mov.Id;
            }
            db.ActivosFijos.Add(a);
        }
        else
        {
            a.Codigo = a.Codigo.Trim().ToUpperInvariant();
            // When editing, the code must stay unique among the other assets; Update then marks
            // the whole entity as modified.
            if (await db.ActivosFijos.AnyAsync(x => x.Id != a.Id && x.Codigo == a.Codigo, ct))
                return "Ya existe un activo con ese código.";
            db.ActivosFijos.Update(a);
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return null;
    }

    /// <summary>
    /// Turns blank text into null and trims everything else.
    /// </summary>
    private static string? Limpio(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Retiring requires a reason and a date not before acquisition, and an asset cannot be retired
    /// twice.
    /// </summary>
    public async Task DarDeBajaAsync(long activoId, DateOnly fecha, string motivo, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Escriba el motivo de la baja (venta, robo, obsolescencia…).");
        var a = await db.ActivosFijos.FirstAsync(x => x.Id == activoId, ct);
        if (a.Estado == "baja") throw new InvalidOperationException("El activo ya está dado de baja.");
        if (fecha < a.FechaAdquisicion) throw new InvalidOperationException("La fecha de baja es anterior a la adquisición.");
        a.Estado = "baja";
        a.FechaBaja = fecha;
        a.MotivoBaja = motivo.Trim();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Depreciación a una fecha de corte. Método de línea recta y meses completos: se gasta el
    /// mismo monto cada mes hasta agotar la base. Un bien dado de baja deja de depreciar en el mes de la baja.
    /// </summary>
    public static FilaActivoFijo Depreciar(ActivoFijo a, DateOnly corte)
    {
        // Converts a date to a running month number (year × 12 + month − 1), so month differences
        // work across years.
        static int Indice(DateOnly m) => m.Year * 12 + m.Month - 1;
        // Monthly charge under straight-line depreciation: cost 12,000 at 20 % gives 12,000 × 0.20
        // / 12 = 200 per month.
        decimal mensual = a.Costo * a.TasaDepreciacion / 100m / 12m;
        // Number of months needed to use up the cost, rounded up (12,000 / 200 = 60); a zero rate
        // gives 0 months and no depreciation.
        int totalMeses = mensual <= 0 ? 0 : (int)Math.Ceiling(a.Costo / mensual);
        // Depreciation starts in the month after use begins, whatever the day of the month.
        int inicio = Indice(a.FechaInicioUso) + 1;
        // For a retired asset the count stops at the retirement month when that comes before the
        // cut-off.
        DateOnly hastaFecha = a.FechaBaja is { } b && b < corte ? b : corte;
        int hasta = Indice(hastaFecha);

        // Months counted inclusive from the start month, clamped between 0 and the full life.
        int Meses(int hasta) => Math.Clamp(hasta - inicio + 1, 0, totalMeses);
        // The accumulated amount is capped at cost, so the rounded-up last month cannot depreciate
        // more than the asset is worth.
        decimal Acum(int meses) => Math.Min(a.Costo, Redondeo.Monto(mensual * meses));

        int mesesCorte = Meses(hasta);
        decimal depCorte = Acum(mesesCorte);
        // corte.Year × 12 − 1 is December of the previous year, so the difference is this year's
        // depreciation. With use from 15 Jan 2023 at 200 per month and a cut-off of 30 Jun 2024:
        // 17 months give 3,400 accumulated and 11 months to Dec 2023 give 2,200, so 1,200 for
        // 2024.
        decimal depAnterior = Acum(Meses(Math.Min(hasta, corte.Year * 12 - 1)));
        // Returns months depreciated, depreciation for the year, accumulated depreciation and net
        // book value (cost minus accumulated).
        return new FilaActivoFijo(a, mesesCorte, depCorte - depAnterior, depCorte, a.Costo - depCorte);
    }

    public async Task<List<FilaActivoFijo>> ActivosAsync(DateOnly corte, bool incluirBajas,
        CancellationToken ct = default)
    {
        // Assets acquired after the cut-off are excluded, and retired ones appear only when
        // requested; depreciation is computed in memory after loading.
        var q = db.ActivosFijos.AsNoTracking().Include(a => a.Proveedor)
            .Where(a => a.FechaAdquisicion <= corte && (incluirBajas || a.Estado == "en_uso"));
        var lista = await q.OrderBy(a => a.Codigo).ToListAsync(ct);
        return [.. lista.Select(a => Depreciar(a, corte))];
    }

    // ---------- Préstamos bancarios ----------

    /// <summary>
    /// Plan de amortización con cuota constante 'francesa'. La TEA se convierte a tasa mensual
    /// efectiva. Cada cuota = capital + interés (+ cargos); el capital se va amortizando y el
    /// último ajusta el redondeo. El interés se calcula sobre el saldo insoluto del mes.
    /// </summary>
    public static List<CuotaCalculada> Cronograma(decimal monto, decimal teaPorcentaje, int cuotas,
        DateOnly primerVencimiento, decimal cargoFijo)
    {
        if (monto <= 0) throw new InvalidOperationException("El monto del préstamo debe ser mayor a cero.");
        if (teaPorcentaje is < 0 or > 500) throw new InvalidOperationException("La TEA debe estar entre 0 y 500 %.");
        if (cuotas < 1 || cuotas > 360) throw new InvalidOperationException("El número de cuotas debe estar entre 1 y 360.");
        if (cargoFijo < 0) throw new InvalidOperationException("El cargo por cuota no puede ser negativo.");

        // Converts the annual effective rate into a monthly one as (1 + TEA)^(1/12) − 1; 12 %
        // gives about 0.9489 % per month.
        double i = Math.Pow(1d + (double)teaPorcentaje / 100d, 1d / 12d) - 1d;
        // Standard annuity payment P·i / (1 − (1 + i)^−n), or P / n at zero rate. For 10,000 at 12
        // % over 12 months this is about 885.62.
        decimal cuota = Redondeo.Monto((decimal)(i == 0 ? (double)monto / cuotas
            : (double)monto * i / (1d - Math.Pow(1d + i, -cuotas))));
        decimal saldo = monto;
        var lista = new List<CuotaCalculada>();
        for (int n = 1; n <= cuotas; n++)
        {
            // Interest is charged on the balance still owed and rounded per installment: the first
            // one is 10,000 × 0.009489 ≈ 94.89, leaving 790.73 of capital.
            decimal interes = Redondeo.Monto(saldo * (decimal)i);
            // The last installment takes whatever balance remains, absorbing the rounding so the
            // balance ends at zero; earlier ones never repay more than is owed.
            decimal capital = n == cuotas ? saldo : Math.Min(saldo, cuota - interes);
            saldo -= capital;
            // Due dates are derived from the first due date rather than from the previous one, so
            // a day clamped at the end of a short month does not carry over to later months.
            lista.Add(new CuotaCalculada(n, primerVencimiento.AddMonths(n - 1), capital, interes,
                cargoFijo, capital + interes + cargoFijo, saldo));
        }
        return lista;
    }

    public async Task<PrestamoBancario> RegistrarPrestamoAsync(PrestamoBancario p, bool registrarDesembolso,
        long usuarioId, CancellationToken ct = default)
    {
        p.Entidad = p.Entidad.Trim();
        if (p.Entidad.Length == 0) throw new InvalidOperationException("Escriba el banco o entidad.");
        if (p.PrimerVencimiento <= p.FechaDesembolso)
            throw new InvalidOperationException("El primer vencimiento debe ser posterior al desembolso.");
        if (decimal.Round(p.Monto, 2) != p.Monto) throw new InvalidOperationException("El monto va con 2 decimales.");

        // The schedule is built first so its validation errors surface before any database work.
        var cronograma = Cronograma(p.Monto, p.Tea, p.NumeroCuotas, p.PrimerVencimiento, p.CargoFijoCuota);
        // The deposit account must exist even when no disbursement movement is recorded.
        if (await db.CuentasFinancieras.AsNoTracking().FirstOrDefaultAsync(c => c.Id == p.CuentaId, ct) is null)
            throw new InvalidOperationException("Elija la cuenta donde se depositó el préstamo.");

        p.NumeroCredito = Limpio(p.NumeroCredito);
        p.Descripcion = Limpio(p.Descripcion);
        p.CreadoPor = usuarioId;
        p.Cuotas = [.. cronograma.Select(c => new CuotaPrestamo
        {
            Numero = c.Numero, Vencimiento = c.Vencimiento, Capital = c.Capital, Interes = c.Interes,
            Cargos = c.Cargos, Cuota = c.Cuota, SaldoCapital = c.SaldoCapital, CreadoPor = usuarioId,
        })];

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The disbursement is recorded as income only when requested, and its id is kept on the
        // loan in the same transaction.
        if (registrarDesembolso)
        {
            var mov = await new ServicioFinanzas(db).RegistrarAsync(p.CuentaId,
                p.FechaDesembolso.ToDateTime(new TimeOnly(12, 0)), "ingreso", CategoriaPrestamoRecibido,
                $"Desembolso {p.Entidad}{(p.NumeroCredito is null ? "" : " N° " + p.NumeroCredito)}",
                p.Monto, p.NumeroCredito, usuarioId, ct);
            p.MovimientoDesembolsoId = mov.Id;
        }
        db.PrestamosBancarios.Add(p);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return p;
    }

    /// <summary>Genera el egreso de la cuota y la marca pagada. Las cuotas se pagan en orden.</summary>
    public async Task PagarCuotaAsync(long cuotaId, long cuentaId, DateOnly fecha, string? referencia,
        long usuarioId, CancellationToken ct = default)
    {
        // Loads the loan with all its installments, tracked, so the order check and the final
        // state change see the whole schedule.
        var cuota = await db.CuotasPrestamo.Include(c => c.Prestamo).ThenInclude(p => p.Cuotas)
            .FirstAsync(c => c.Id == cuotaId, ct);
        var prestamo = cuota.Prestamo;
        if (cuota.Pagada) throw new InvalidOperationException($"La cuota {cuota.Numero} ya está pagada.");
        // Installments must be paid in order; any earlier unpaid installment blocks this payment.
        if (prestamo.Cuotas.Any(c => c.Numero < cuota.Numero && !c.Pagada))
            throw new InvalidOperationException("Pague primero las cuotas anteriores.");

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The expense is the full installment (capital, interest and charges), and its description
        // shows the split between capital and interest.
        var mov = await new ServicioFinanzas(db).RegistrarAsync(cuentaId, fecha.ToDateTime(new TimeOnly(12, 0)),
            "egreso", CategoriaPagoPrestamo,
            $"Cuota {cuota.Numero}/{prestamo.NumeroCuotas} {prestamo.Entidad} (capital {cuota.Capital:0.00}, interés {cuota.Interes:0.00})",
            cuota.Cuota, referencia, usuarioId, ct);
        cuota.FechaPago = fecha;
        cuota.MovimientoPagoId = mov.Id;
        // The loan is marked "cancelado" once every installment reports as paid after this
        // payment.
        if (prestamo.Cuotas.All(c => c.Pagada)) prestamo.Estado = "cancelado";
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Active loans sort first because false orders before true, then by most recent disbursement.
    /// </summary>
    public Task<List<PrestamoBancario>> PrestamosAsync(CancellationToken ct = default)
        => db.PrestamosBancarios.AsNoTracking()
            .Include(p => p.Cuenta).Include(p => p.Cuotas)
            .OrderBy(p => p.Estado == "cancelado").ThenByDescending(p => p.FechaDesembolso)
            .ToListAsync(ct);

    /// <summary>
    /// Counts installments with no payment date that fall due on or before the given date, across
    /// every loan.
    /// </summary>
    public Task<int> CuotasVencidasAsync(DateOnly hasta, CancellationToken ct = default)
        => db.CuotasPrestamo.CountAsync(c => c.FechaPago == null && c.Vencimiento <= hasta, ct);
}
