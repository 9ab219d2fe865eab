using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Repositorios;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// El gran momento de la pyme: una venta, completa, en una transacción. Si algo falla, no queda
/// nada a medias (ni la venta sin el comprobante, ni el stock descontado sin la venta).
/// </summary>
/// <remarks>
/// QUÉ HACE: convierte el carrito de la pantalla en una Venta con sus detalles y pagos, le
/// reserva su correlativo a la serie, descuenta el stock y anota los movimientos de caja y de
/// kardex, todo en una sola transacción.
/// </remarks>
public sealed class ServicioVentas
{
    private readonly PuntoVentaDbContext _db;

    /// <summary>
    /// Recibe el contexto de base de datos que comparten los servicios de una misma operación;
    /// eso es lo que hace posible que la venta se guarde toda o nada.
    /// </summary>
    public ServicioVentas(PuntoVentaDbContext db)
    {
    _db = db;
    }

    /// <summary>La sesión de caja abierta del usuario; si no tiene una, la abre con fondo cero.</summary>
    public async Task<CajaSesion> SesionAbiertaAsync(long usuarioId, CancellationToken ct = default)
    {
        CajaSesion? abierta = await _db.CajaSesiones
        .FirstOrDefaultAsync(s => s.UsuarioId == usuarioId && s.Estado == "abierta", ct);
        // A user with no open session gets one opened with a starting float of 0, so a sale always
        // has a session to hang on.
        return abierta
        ?? await new ServicioCaja(_db).AbrirAsync(usuarioId, 0, ct);
    }

    /// <summary>Cobra una venta completa, atómicamente.</summary>
    public async Task<VentaRegistrada> RegistrarAsync(
    CarritoVenta carrito,
    IReadOnlyCollection<PagoIngresado> pagosIngresados,
    long cajaSesionId,
    long usuarioId,
    string serie,
    CancellationToken ct = default)
    {
    // An empty cart is rejected before any calculation or database access.
    if (carrito.Lineas.Count == 0) throw new InvalidOperationException("La venta no tiene productos.");

    Core.Tributos.TotalesComprobante totales = carrito.Totales;
    string? validacion = ReglasComprobante.Validar(carrito.TipoComprobante, carrito.Cliente, totales.Total);
    if (validacion is not null) throw new InvalidOperationException(validacion);

    // The sale only continues when the payments cover the total. The message uses the calculator's
    // own error, or else the amount still missing.
    ResultadoCobro cobro = CalculadoraCobro.Evaluar(totales.Total, pagosIngresados);
    if (!cobro.PuedeConfirmar)
    {
        throw new InvalidOperationException(cobro.Error
        ?? $"Falta cobrar {ConfiguracionRegional.FormatearMonto(cobro.Falta)}");
    }

    // Lo que se registra son los pagos netos, sin el vuelto.
    IReadOnlyList<PagoIngresado> pagosNetos = CalculadoraCobro.PagosNetos(totales.Total, pagosIngresados);
    decimal enCredito = pagosNetos.Where(p => p.Medio == "credito").Sum(p => p.Monto);
    decimal deMonedero = pagosNetos.Where(p => p.Medio == "monedero").Sum(p => p.Monto);
    if (deMonedero > 0)
    {
        ClienteVenta? cliente = carrito.Cliente;
        if (cliente is null || cliente.Id <= 0)
        throw new InvalidOperationException("Para pagar con monedero asigne el cliente (F4).");
        decimal saldo = await _db.Clientes.AsNoTracking()
            .Where(c => c.Id == carrito.Cliente!.Id)
            .Select(c => c.SaldoMonedero)
            .FirstAsync(ct);
        if (saldo < deMonedero)
        throw new InvalidOperationException(
            $"El monedero del cliente tiene {ConfiguracionRegional.FormatearMonto(saldo)}.");
    }

    DateTime ahoraVenta = ConfiguracionRegional.AhoraLima();

    // `await using` disposes the transaction when the method leaves. Any exception before
    // CommitAsync therefore rolls back the sale, the number reserved for the series, the stock and
    // the cash together.
    await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx =
            await _db.Database.BeginTransactionAsync(ct);

        long correlativo = await new RepositorioCorrelativo(_db)
            .ReservarSiguienteAsync(carrito.TipoComprobante, serie, ct);
    // The internal number comes after the highest existing one. It is 1 when there are no sales
    // yet, because the nullable cast makes MaxAsync return null on an empty table.
    long numeroInterno = (await _db.Ventas.MaxAsync(v => (long?)v.NumeroInterno, ct) ?? 0) + 1;

    Cliente? clienteCredito = null;
    if (enCredito > 0)
    {
        ClienteVenta? c = carrito.Cliente;
        if (c is null || c.Id <= 0)
        throw new InvalidOperationException(
            "Para vender al fiado asigne un cliente registrado (F2 Clientes o el botón Cliente).");
        clienteCredito = await _db.Clientes.FirstAsync(x => x.Id == c.Id, ct);
        if (clienteCredito.LimiteCredito <= 0)
        throw new InvalidOperationException(
            $"{clienteCredito.NombreRazonSocial} no tiene crédito autorizado. Asigne un límite en Clientes.");
        // The new charge is added to the current debt before it is compared. With a debt of 80, a
        // limit of 100 and 30 on credit, the total is 110, which is over the limit, so the sale is
        // rejected.
        if (clienteCredito.SaldoActual + enCredito > clienteCredito.LimiteCredito)
        throw new InvalidOperationException(
            $"El fiado supera el límite de {clienteCredito.NombreRazonSocial}: debe "
            + $"{ConfiguracionRegional.FormatearMonto(clienteCredito.SaldoActual)}, "
            + $"límite {ConfiguracionRegional.FormatearMonto(clienteCredito.LimiteCredito)}, "
            + $"disponible {ConfiguracionRegional.FormatearMonto(clienteCredito.LimiteCredito - clienteCredito.SaldoActual)}.");
    }

    // La detracción solo aplica a la factura.
    (string Codigo, decimal Porcentaje)? detraccion =
        carrito.TipoComprobante == "01" ? carrito.DetraccionEfectiva() : null;
    // The deduction amount is only calculated when the deduction applies, which is only for
    // receipt type "01". Otherwise it is 0.
    decimal montoDetraccion = detraccion.HasValue
        ? Detraccion.Monto(totales.Total, detraccion.Value.Porcentaje)
        : 0;

    Venta venta = new()
    {
        NumeroInterno = numeroInterno,
        CajaSesionId = cajaSesionId,
        UsuarioId = usuarioId,
        ClienteId = carrito.Cliente is { Id: > 0 } ? carrito.Cliente.Id : null,
        FechaHora = ahoraVenta,
        CreadoPor = usuarioId,
        SubtotalGravado = totales.SubtotalGravado,
        SubtotalExonerado = totales.SubtotalExonerado,
        SubtotalInafecto = totales.SubtotalInafecto,
        Igv = totales.Igv,
        Icbper = totales.Icbper,
        DescuentoTotal = totales.Descuento,
        Total = totales.Total,
        DetraccionCodigo = detraccion?.Codigo,
        DetraccionPorcentaje = detraccion?.Porcentaje ?? 0,
        DetraccionMonto = montoDetraccion,

        Detalles = carrito.Lineas.Select(l => new VentaDetalle
        {
        ProductoId = l.Producto.Id,
        Descripcion = l.Producto.Nombre,
        UnidadMedida = l.Producto.UnidadMedida,
        Cantidad = l.Calculo.Cantidad,
        PrecioUnitario = l.Calculo.PrecioVenta,
        ValorUnitario = l.Calculo.ValorUnitario,
        AfectacionIgv = l.Calculo.AfectacionIgv,
        ValorVenta = l.Calculo.ValorVenta,
        Igv = l.Calculo.Igv,
        Descuento = l.Calculo.Descuento,
        Importe = l.Calculo.Importe,
        Factor = l.Producto.Factor,
        PresentacionId = l.Producto.PresentacionId,
        CreadoPor = usuarioId
        }).ToList(),

        Pagos = pagosNetos.Select(p => new Pago
        {
        Medio = p.Medio,
        Monto = p.Monto,
        CreadoPor = usuarioId
        }).ToList()
    };

    _db.Ventas.Add(venta);
    // Saving here gives the sale and each of its details their database ids. The receipt, the lot
    // consumption (venta.Detalles[i].Id), the kardex, the cash movement and the credit charge
    // below all reference those ids. The outer transaction still keeps everything all-or-nothing.
    await _db.SaveChangesAsync(ct);

        Comprobante comprobante = new()
        {
        VentaId = venta.Id,
        Tipo = carrito.TipoComprobante,
        Serie = serie,
        Correlativo = correlativo,
        FechaEmision = ahoraVenta,
        ClienteTipoDoc = carrito.Cliente?.TipoDoc ?? "0",
        ClienteNumDoc = carrito.Cliente?.NumDoc,
        ClienteNombre = carrito.Cliente?.Nombre,
        ClienteDireccion = carrito.Cliente?.Direccion,

        // La boleta o la factura son para mandarse a la SUNAT. La nota de venta no.
        EstadoSunat = TipoComprobante.EsElectronico(carrito.TipoComprobante)
        ? "pendiente"
        : "no_aplica",
        CreadoPor = usuarioId
    };

        _db.Comprobantes.Add(comprobante);

        // Un solo viaje a la base por todos los productos, no uno por línea.
        var ids = carrito.Lineas.Select(l => l.Producto.Id).Distinct().ToList();
        Dictionary<long, Producto> productos = await _db.Productos
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        for (int i = 0; i < carrito.Lineas.Count; i++)
        {
            LineaCarrito linea = carrito.Lineas[i];
            // Each cart product must exist in the loaded dictionary. Otherwise the indexer throws
            // and the whole sale rolls back.
            Producto producto = productos[linea.Producto.Id];

            if (producto.ControlaStock)
            {
                // The stock is kept in base units. Two lines of a presentation with Factor 12 take
                // 24 units off the stock and write -24 to the kardex.
                decimal unidades = linea.Calculo.Cantidad * linea.Producto.Factor;
                producto.Stock -= unidades;

                if (producto.UsaLote)
                    await Lotes.ConsumirAsync(_db, producto.Id, venta.Detalles[i].Id, unidades, usuarioId, ct);

                _db.Kardex.Add(new Core.Entidades.Kardex
                {
                ProductoId = producto.Id,
                Fecha = ahoraVenta,
                Tipo = "venta",
                Cantidad = -unidades,
                CostoUnitario = producto.CostoPromedio,
                SaldoCantidad = producto.Stock,
                SaldoCosto = Math.Round(producto.CostoPromedio * producto.Stock, 6),
                ReferenciaTipo = "venta",
                ReferenciaId = venta.Id,
                CreadoPor = usuarioId
                });
            }
        }

        // El rastro de los productos con número de serie: cuál se vendió y en qué venta.
        if (carrito.Lineas.Any(l => l.Producto.SerieId is not null))
            await ServicioInventarioAvanzado.AlVenderAsync(_db, venta, carrito.Lineas.Select((l, i) =>
                (l.Producto.SerieId, l.Producto.Id, i)).ToList(), ct);

        // Los componentes de los KITS: el kit no se descuenta a sí mismo, sale lo que trae por
        // dentro.
        var enKits = carrito.Lineas
            .Where(l => productos[l.Producto.Id].EsKit)
            .Select(l => (l.Producto.Id, l.Calculo.Cantidad * l.Producto.Factor))
            .ToList();
        if (enKits.Count > 0)
            await ServicioCatalogoAvanzado.MoverComponentesAsync(_db, enKits, -1,
                "venta", "venta (kit)", venta.Id, usuarioId, ct);

    // Only cash goes into the cash session. Card, credit and wallet payments are recorded as Pago
    // but do not move the drawer.
    decimal efectivoQueQueda = pagosNetos
        .Where(p => p.Medio == "efectivo").Sum(p => p.Monto);
    if (efectivoQueQueda > 0)
    {
        _db.MovimientosCaja.Add(new MovimientoCaja
        {
        CajaSesionId = cajaSesionId,
        Tipo = "venta",
        Monto = efectivoQueQueda,
        UsuarioId = usuarioId,
        ReferenciaId = venta.Id,
        Concepto = $"Venta {GeneradorTicket.NumeroComprobante(serie, correlativo)}",
        CreadoPor = usuarioId
        });
    }

    // Lo fiado entra a la cuenta corriente: el cargo y el saldo suben juntos en la misma operación,
    // como el kardex para el inventario — el saldo del cliente nunca se recalcula desde cero.
    if (clienteCredito is not null)
    {
        clienteCredito.SaldoActual += enCredito;
        _db.CreditoMovimientos.Add(new CreditoMovimiento
        {
        ClienteId = clienteCredito.Id,
        Tipo = "cargo",
        Monto = enCredito,
        VentaId = venta.Id,
        SaldoResultante = clienteCredito.SaldoActual,
        Fecha = ahoraVenta,
        UsuarioId = usuarioId,
        CreadoPor = usuarioId
        });
    }

    // Cerrar el ciclo: la venta que salió de una cotización la deja como vendida.
    if (carrito.CotizacionId is { } cotizacionId)
    {
        Cotizacion? cotizacion = await _db.Cotizaciones.FirstOrDefaultAsync(c => c.Id == cotizacionId, ct);
        // Only an open quotation is closed. A missing quotation, or one already sold, does not
        // stop the sale.
        if (cotizacion is not null && cotizacion.Estado == "abierta")
        {
        cotizacion.Estado = "vendida";
        cotizacion.VentaId = venta.Id;
        }
    }

    // Lo mismo con la comanda: se cobró y queda cerrada.
    if (carrito.ComandaId is { } comandaId)
    {
        Comanda? comanda = await _db.Comandas.FirstOrDefaultAsync(c => c.Id == comandaId, ct);
        // The order is closed only while it is open or has a pre-bill. A different state is left
        // as it was.
        if (comanda is not null &&
            (comanda.Estado == "abierta" || comanda.Estado == "precuenta"))
        {
            comanda.Estado = "cobrada";
            comanda.VentaId = venta.Id;
            comanda.CerradaEn = ahoraVenta;
        }
    }

    // Los puntos del cliente y lo pagado con monedero se registran en la misma transacción.
    decimal enMonedero = pagosNetos
        .Where(p => p.Medio == "monedero").Sum(p => p.Monto);
    // Points are only recorded when there is a registered client. Wallet use is passed as well so
    // that the balance drops in the same transaction.
    if (venta.ClienteId is not null || enMonedero > 0)
        await ServicioFidelizacion.AlVenderAsync(_db, venta, enMonedero, usuarioId, ct);

    // Si la venta cobra una estadía, una suscripción o un servicio técnico, el módulo que
    // corresponde lo da por cobrado.
    if (carrito.VinculoId is { } servicioId)
    {
        // Pending changes are saved first, so the linked module (hotel, subscription or technical
        // service) sees the sale and its related rows already written inside the same transaction.
        // An unknown VinculoTipo matches no case and is ignored.
        await _db.SaveChangesAsync(ct);
        switch (carrito.VinculoTipo)
        {
        case "estadia":
            await ServicioHotel.AlCobrarAsync(_db, servicioId, venta, ct);
            break;
        case "suscripcion":
            await ServicioSuscripciones.AlCobrarAsync(_db, servicioId, venta, ct);
            break;
        case "servicio_tecnico":
            await ServicioTecnico.AlCobrarAsync(_db, servicioId, venta, ct);
            break;
        }
    }

    await _db.SaveChangesAsync(ct);
    await tx.CommitAsync(ct);

    return new VentaRegistrada(venta.Id, comprobante.Id, carrito.TipoComprobante, serie,
        correlativo, ahoraVenta, totales, pagosNetos, cobro.Vuelto);
    }

    /// <summary>Para el reporte del día.</summary>
    public async Task<List<VentaDelDia>> VentasDelDiaAsync(DateOnly dia, CancellationToken ct = default)
    {
        // El reporte se busca por los comprobantes emitidos en el día.
        DateTime desde = dia.ToDateTime(TimeOnly.MinValue);
        // The range is half-open [day, next day), so a receipt at exactly midnight belongs to the
        // new day only.
        DateTime hasta = desde.AddDays(1);

        List<Comprobante> comprobantes = await _db.Comprobantes.AsNoTracking()
        .Where(c => c.FechaEmision >= desde && c.FechaEmision < hasta)
        .Include(c => c.Venta).ThenInclude(v => v.Pagos)
        .Include(c => c.Venta).ThenInclude(v => v.Usuario)
        .OrderByDescending(c => c.Id)
        .ToListAsync(ct);

        return comprobantes.Select(c =>
        {
        // Types 07 and 08 are the credit and debit notes. They carry their own total and reason
        // instead of the sale's.
        bool esNota = c.Tipo is "07" or "08";
        string estado = c.EstadoAnulacion switch
        {
            // La aceptada por SUNAT: el comprobante NO existe fiscalmente, y la columna lo dice.
            "aceptada" => "ANULADA ANTE SUNAT",
            // En curso o rechazada: el estado muestra el paso de la baja.
            string a => $"BAJA {EstadoAnulacion.Nombre(a).ToUpperInvariant()}",
            null => esNota
                ? (c.Tipo == "07" ? "NOTA DE CRÉDITO" : "NOTA DE DÉBITO")
                : c.Venta.Estado == "anulada" ? "ANULADA" : "Completada",
        };

        return new VentaDelDia(
            VentaId: c.VentaId,
            ComprobanteId: c.Id,
            Hora: c.FechaEmision,
            Documento: TipoComprobante.Nombre(c.Tipo).Replace(" electrónica", ""),
            Numero: GeneradorTicket.NumeroComprobante(c.Serie, c.Correlativo),
            Cliente: c.ClienteNombre ?? "Público general",
            // La nota de crédito resta de las ventas; la de débito suma su propio cargo.
            Total: c.Tipo == "07" ? -(c.Total ?? 0)
                 : esNota ? (c.Total ?? 0)
                 : c.Venta.Total,
            // Las notas muestran su motivo, no un medio de pago.
            Medios: esNota ? (c.MotivoDescripcion ?? "")
                            : string.Join(", ", c.Venta.Pagos.Select(p => GeneradorTicket.NombreMedio(p.Medio))),
            Estado: estado,
            EstadoSunat: EstadoSunat.Nombre(c.EstadoSunat),
            Cajero: c.Venta.Usuario?.Nombre ?? "")
        { Tipo = c.Tipo };
        }).ToList();
    }

    /// <summary>
    /// Anula una nota de venta: repone el stock y devuelve el efectivo en la sesión de caja.
    /// </summary>
    public async Task AnularAsync(long ventaId, string motivo, long cajaSesionId, long usuarioId, CancellationToken ct = default)
    {
    if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo de la devolución.");

    Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(ct);
    try
    {
        // FirstAsync throws when the sale has no original receipt. The notes are excluded so that
        // the receipt checked is the one from the sale itself.
        Comprobante comprobanteOriginal = await _db.Comprobantes
        .FirstAsync(c => c.VentaId == ventaId
                      && c.Tipo != "07" && c.Tipo != "08", ct);
        // Solo la nota de venta, que no es un comprobante fiscal, se anula acá; la boleta y la
        // factura se anulan ante SUNAT o con nota de crédito.
        if (comprobanteOriginal.Tipo != "NV")
            throw new InvalidOperationException(
                "Las boletas y facturas se anulan ante SUNAT (comunicación de baja o resumen diario) o con nota de crédito.");

        await RevertirVentaAsync(ventaId, motivo, $"Devolución {comprobanteOriginal.Serie}-{comprobanteOriginal.Correlativo}",
                                 reponerStock: true, devolverDinero: true, cajaSesionId, usuarioId, ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
    finally
    {
        // Disposing a transaction that was never committed rolls it back. This covers the
        // rejection of non-NV receipts and any failure in RevertirVentaAsync.
        if (tx is not null) await tx.DisposeAsync();
    }
    }

    /// <summary>
    /// Lo que comparten la anulación de la venta y la nota de crédito: fidelización, stock, caja,
    /// fiado y la auditoría del motivo.
    /// </summary>
    /// <param name="reponerStock">Si se devuelve al stock lo que se vendió.</param>
    /// <param name="devolverDinero">Si se saca de la caja el efectivo cobrado.</param>
    internal async Task RevertirVentaAsync(long ventaId, string motivo, string concepto,
        bool reponerStock, bool devolverDinero, long cajaSesionId, long usuarioId, CancellationToken ct)
    {
    Venta venta = await _db.Ventas.Include(v => v.Detalles).Include(v => v.Pagos)
        .FirstAsync(v => v.Id == ventaId, ct);
    // A sale that is already cancelled cannot be reversed again. A second reversal would put stock
    // and money back twice.
    if (venta.Estado == "anulada") throw new InvalidOperationException("La venta ya está anulada.");

    DateTime ahora = ConfiguracionRegional.AhoraLima();
    venta.Estado = "anulada";
    venta.MotivoAnulacion = motivo.Trim();

    // Loyalty points and serial numbers are reversed even when stock is not returned, because they
    // belong to the sale and not to the merchandise.
    await ServicioFidelizacion.RevertirVentaAsync(_db, venta, usuarioId, ct);
    await ServicioInventarioAvanzado.RevertirVentaAsync(_db, venta.Id, ct);

    if (reponerStock)
    {
        // Un solo viaje a la base por todos los productos, no uno por línea.
        var ids = venta.Detalles.Select(d => d.ProductoId).Distinct().ToList();
        Dictionary<long, Producto> productos = await _db.Productos
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // Los kits que se venden se descuentan de sus componentes: lo que vuelve es lo que salió.
        var kitsDevueltos = venta.Detalles
            .Where(d => productos[d.ProductoId].EsKit)
            .Select(d => (d.ProductoId, d.Cantidad * d.Factor))
            .ToList();
        if (kitsDevueltos.Count > 0)
            await ServicioCatalogoAvanzado.MoverComponentesAsync(_db, kitsDevueltos, 1,
                "devolucion", "devolucion (kit)", venta.Id, usuarioId, ct);

        foreach (VentaDetalle detalle in venta.Detalles)
        {
        Producto producto = productos[detalle.ProductoId];
        // Products that do not track stock get no stock change and no kardex entry, just as when
        // they were sold.
        if (!producto.ControlaStock) continue;
        // Quantity times Factor rebuilds the same base units that were taken off when the product
        // was sold.
        decimal unidades = detalle.Cantidad * detalle.Factor;
        producto.Stock += unidades;

        if (producto.UsaLote)
            await Lotes.DevolverAsync(_db, detalle.Id, unidades, ct);

        _db.Kardex.Add(new Core.Entidades.Kardex
        {
            ProductoId = producto.Id,
            Fecha = ahora,
            Tipo = "devolucion",
            Cantidad = unidades,
            CostoUnitario = producto.CostoPromedio,
            SaldoCantidad = producto.Stock,
            SaldoCosto = Math.Round(producto.CostoPromedio * producto.Stock, 6),
            ReferenciaTipo = "devolucion",
            ReferenciaId = venta.Id,
            CreadoPor = usuarioId
        });
        }
    }

    decimal efectivo = devolverDinero
        ? venta.Pagos.Where(p => p.Medio == "efectivo").Sum(p => p.Monto)
        : 0;
    // Cash is only returned from the drawer when there was a cash payment and the caller asks for
    // it. That movement is charged to the session passed in, which may not be the one where the
    // sale was made.
    if (efectivo > 0)
    {
        _db.MovimientosCaja.Add(new MovimientoCaja
        {
        CajaSesionId = cajaSesionId,
        Tipo = "devolucion",
        Monto = efectivo,
        UsuarioId = usuarioId,
        ReferenciaId = venta.Id,
        Concepto = concepto,
        CreadoPor = usuarioId
        });
    }

    // Lo que se fió vuelve de la cuenta corriente: un abono a favor del cliente, hasta donde quede
    // algo que cobrarle — si ya lo abonó, no se le devuelve nada.
    decimal credito = venta.Pagos.Where(p => p.Medio == "credito").Sum(p => p.Monto);
    if (credito > 0 && venta.ClienteId is { } clienteId)
    {
        List<decimal> yaAbonado = await _db.CreditoMovimientos
            .Where(m => m.VentaId == venta.Id && m.Tipo == "abono")
            .Select(m => m.Monto)
            .ToListAsync(ct);
        decimal devuelto = yaAbonado.Sum();
        Cliente cliente = await _db.Clientes.FirstAsync(c => c.Id == clienteId, ct);
        // The credit is returned only as far as the sale still owes and never below zero on the
        // client. For example, 100 on credit, 30 already paid off and a balance of 50 gives
        // min(70, 50) = 50 back.
        decimal abono = Math.Min(credito - devuelto, cliente.SaldoActual);
        if (abono > 0)
        {
            cliente.SaldoActual -= abono;
            _db.CreditoMovimientos.Add(new CreditoMovimiento
            {
            ClienteId = clienteId,
            Tipo = "abono",
            Monto = abono,
            VentaId = venta.Id,
            SaldoResultante = cliente.SaldoActual,
            Fecha = ahora,
            UsuarioId = usuarioId,
            CreadoPor = usuarioId
            });
        }
    }

    // The reason is recorded together with the concept, for example "Devolución B001-15: reason".
    // The caller saves this along with the rest of the reversal.
    _db.Auditorias.Add(new Auditoria
    {
        UsuarioId = usuarioId,
        Accion = "anulacion_venta",
        Tabla = "venta",
        RegistroId = venta.Id,
        ValorNuevo = $"{concepto}: {motivo}",
        Fecha = ahora
    });
    }

    /// <summary>
    /// Abrir el cajón es un movimiento manual y por eso se deja rastro.
    /// </summary>
    public async Task AuditarAperturaCajonAsync(long usuarioId, string motivo, CancellationToken ct = default)
    {
    _db.Auditorias.Add(new Auditoria
    {
        UsuarioId = usuarioId,
        Accion = "apertura_cajon_sin_venta",
        ValorNuevo = motivo,
        Fecha = ConfiguracionRegional.AhoraLima()
    });
    // This saves immediately and on its own, apart from any sale, because the only thing recorded
    // is the opening of the drawer.
    await _db.SaveChangesAsync(ct);
    }
}
