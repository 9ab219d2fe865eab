/*
 * Issues and records retention vouchers (type 20) and perception vouchers (type 40), rebuilds
 * their UBL XML, and lists them. The two Emitir methods check the request against stored purchases
 * or sales. They compute each line with CalculoRetencionPercepcion and pass the lines to
 * RegistrarAsync. RegistrarAsync checks the series and date, reserves the next number inside a
 * transaction, and saves the voucher together with an audit row. Every method reads the same
 * DbContext and configuration given to the constructor. Vouchers whose SUNAT state is "rechazado"
 * are left out of every already-retained or already-perceived lookup, so their amounts become
 * available again.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data.Repositorios;
using PuntoVenta.Sunat;
using System.Xml;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Retenciones (tipo 20) y percepciones (tipo 40). Retención: el agente retiene
/// sobre los pagos a sus proveedores. Percepción: el agente la cobra al cliente
/// sobre sus ventas.
/// </summary>
public sealed partial class ServicioRetenciones
{
    private readonly PuntoVentaDbContext _db;
    private readonly ConfiguracionSistema _cfg;

    /// <summary>Monto mínimo de la compra para poder retener (S/ 700).</summary>
    public const decimal MontoMinimoRetencion = 700m;

    /// <summary>
    /// Both dependencies are stored as given and are read by every member below, including the
    /// computed properties.
    /// </summary>
    public ServicioRetenciones(PuntoVentaDbContext db, ConfiguracionSistema cfg)
    {
        _db = db;
        _cfg = cfg;
    }

    /// <summary>La URL personalizada de envío, si está configurada, vale también aquí.</summary>
    public string UrlServicio => !string.IsNullOrWhiteSpace(_cfg.UrlEnvioPersonalizada)
        ? _cfg.UrlEnvioPersonalizada.Trim()
        : _cfg.EsProduccion
        ? "https://e-factura.sunat.gob.pe/ol-ti-itemision-otroscpe-gem/billService"
        : "https://e-beta.sunat.gob.pe/ol-ti-itemision-otroscpe-gem-beta/billService";

    /// <summary>Agente de retención o percepción configurado.</summary>
    public bool Habilitado => _cfg.AgenteRetencion || _cfg.AgentePercepcion;

    /// <summary>
    /// The SOL credentials and RUC come from configuration, and the endpoint is UrlServicio, so a
    /// custom URL replaces the production and beta choice here as well.
    /// </summary>
    public IClienteSunat CrearCliente(HttpClient http) => new ClienteSunat(
        http, UrlServicio, new CredencialesSunat(_cfg.Ruc, _cfg.UsuarioSol, _cfg.ClaveSol));

    /// <summary>
    /// Rebuilt from configuration on each access; only Xml uses it.
    /// </summary>
    private EmisorCpe Emisor => new(
        _cfg.Ruc, _cfg.RazonSocial, _cfg.NombreComercial, _cfg.Direccion,
        _cfg.Ubigeo, _cfg.Departamento, _cfg.Provincia, _cfg.Distrito,
        _cfg.Urbanizacion, _cfg.CodigoEstablecimiento);

    // ── EMISIÓN ──────────────────────────────────────────────────────

    /// <summary>
    /// Emite una retención tipo 20 sobre los pagos indicados. Cada pago
    /// apunta a una compra del MISMO proveedor; cada línea se calcula sobre
    /// el importe de su pago, no sobre el total de la factura.
    /// </summary>
    public async Task<ComprobanteRetencion> EmitirRetencionAsync(
        long proveedorId,
        IReadOnlyCollection<PagoRetenido> pagos,
        DateOnly fechaPago, string? observacion, long usuarioId, CancellationToken ct = default)
    {
        // Checks run in this order before any database work: agent flag, then empty list.
        if (!_cfg.AgenteRetencion)
            throw new InvalidOperationException(
                "La empresa no está configurada como agente de retención (Configuración → Comprobantes).");
        if (pagos.Count == 0)
            throw new InvalidOperationException("Elija al menos una factura del proveedor.");

        // FirstAsync throws if no supplier has this id, so an unknown supplier ends the call
        // before any purchase is read.
        var proveedor = await _db.Proveedores.AsNoTracking().FirstAsync(p => p.Id == proveedorId, ct);
        if (!ValidadorDocumento.EsRucValido(proveedor.Ruc))
            throw new InvalidOperationException("El proveedor debe tener un RUC válido.");

        // Repeated purchase ids are harmless here because the dictionary below is keyed by
        // purchase id.
        var ids = pagos.Select(p => p.CompraId).ToList();
        var compras = await _db.Compras.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        // Lo ya retenido por compra, con una sola consulta. Excluye las
        // retenciones rechazadas por SUNAT: un comprobante que la Sunat no
        // aceptó no cuenta.
        var yaRetenido = await _db.ComprobantesRetencion.AsNoTracking()
            .Where(r => r.Tipo == "20" && r.EstadoSunat != "rechazado")
            .SelectMany(r => r.Detalles)
            .Where(d => d.CompraId != null && ids.Contains(d.CompraId.Value))
            .Select(d => new { d.CompraId, d.ImportePago })
            .ToListAsync(ct);

        // The rate for regime "01" applies to every line of a retention.
        var tasa = RegimenRetencion.Tasa("01");
        var detalles = new List<ComprobanteRetencionDetalle>();

        foreach (var pago in pagos)
        {
            // An id that matches no stored purchase and a purchase of another supplier produce the
            // same message.
            if (!compras.TryGetValue(pago.CompraId, out var compra) || compra.ProveedorId != proveedorId)
                throw new InvalidOperationException("Hay compras que no son de este proveedor.");
            if (compra.TipoComprobante != "01")
                throw new InvalidOperationException(
                    $"{compra.Serie}-{compra.Numero}: solo se retiene sobre facturas.");
            if (compra.EstadoPago == "anulada")
                throw new InvalidOperationException($"{compra.Serie}-{compra.Numero} está anulada.");
            // The comparison is strict: a total of exactly 700.00 is rejected, while 700.01 is
            // accepted.
            if (compra.Total <= MontoMinimoRetencion)
                throw new InvalidOperationException(
                    $"{compra.Serie}-{compra.Numero}: la retención aplica a operaciones mayores a S/ {MontoMinimoRetencion:0}.");
            // The number is read from its ASCII digits only. "00123" gives 123 and "12-3" gives
            // 123. "ABC" leaves an empty string, so the parse fails, and a result of 0 is rejected
            // too.
            if (!long.TryParse(new string(compra.Numero.Where(char.IsAsciiDigit).ToArray()),
                out var correlativo) || correlativo <= 0)
                throw new InvalidOperationException(
                    $"{compra.Serie}-{compra.Numero}: el número de la factura no es válido.");

            // Stored lines and lines already built in this same call are both counted. Example:
            // total 1000, 400 stored and 500 earlier in this request leaves 100, so a payment of
            // 200 is rejected and the message shows 100.
            var yaR = yaRetenido.Where(r => r.CompraId == compra.Id).Sum(r => r.ImportePago)
                + detalles.Where(d => d.CompraId == compra.Id).Sum(d => d.ImportePago);
            // A payment equal to the remaining balance is accepted; zero or negative payments are
            // not.
            if (pago.ImportePago <= 0 || pago.ImportePago + yaR > compra.Total)
                throw new InvalidOperationException(
                    $"{compra.Serie}-{compra.Numero}: el pago debe ser mayor a cero y no superar el saldo sujeto a retención " +
                    $"({ConfiguracionRegional.FormatearMonto(compra.Total - yaR)}).");

            // The retention is worked out on this payment's amount, not on the invoice total.
            var (importe, neto) = CalculoRetencionPercepcion.Retencion(pago.ImportePago, tasa);
            // NumeroPago is one more than the count of earlier non-rejected lines for this
            // purchase plus lines already added in this call. Example: two stored lines and one
            // earlier line in the batch give 4.
            detalles.Add(new ComprobanteRetencionDetalle
            {
                TipoDocumento = "01", Serie = compra.Serie, Correlativo = correlativo,
                FechaEmisionDocumento = compra.Fecha, TotalDocumento = compra.Total,
                // La fecha y el monto por los que se hace este pago, no "el
                // total y el día en que se hace la retención" por cada línea.
                FechaPago = fechaPago,
                NumeroPago = yaRetenido.Count(r => r.CompraId == compra.Id)
                    + detalles.Count(d => d.CompraId == compra.Id) + 1,
                ImportePago = pago.ImportePago,
                Importe = importe, Neto = neto, CompraId = compra.Id,
                CreadoPor = usuarioId
            });
        }

        // The party document type is "6" (RUC), matching the RUC check above, and the regime is
        // "01".
        return await RegistrarAsync("20", _cfg.SerieRetencion,
            fechaPago, proveedorId, null, "6", proveedor.Ruc, proveedor.RazonSocial,
            proveedor.Direccion, "01", tasa, detalles,
            observacion, usuarioId, ct);
    }

    /// <summary>
    /// Emite una percepción tipo 40 sobre los comprobantes indicados. Todos
    /// del mismo cliente; el mismo comprobante no se percibe dos veces.
    /// </summary>
    public async Task<ComprobanteRetencion> EmitirPercepcionAsync(
        IReadOnlyCollection<long> comprobanteIds,
        DateOnly fechaCobro, string? observacion, long usuarioId, CancellationToken ct = default)
    {
        // Same guard order as the retention path: agent flag, then empty selection.
        if (!_cfg.AgentePercepcion)
            throw new InvalidOperationException(
                "La empresa no está configurada como agente de percepción (Configuración → Comprobantes).");
        if (comprobanteIds.Count == 0)
            throw new InvalidOperationException("Elija al menos un comprobante cobrado.");

        // The sale is loaded because its state, total and client id feed the checks and lines
        // below. Ids with no matching voucher are simply absent from the result.
        var comprobantes = await _db.Comprobantes.AsNoTracking()
            .Include(c => c.Venta)
            .Where(c => comprobanteIds.Contains(c.Id))
            .ToListAsync(ct);

        // The client is compared by the pair of document type and number, so the same number under
        // a different type counts as a different client.
        if (comprobantes.Select(c => (c.ClienteTipoDoc, c.ClienteNumDoc)).Distinct().Count() > 1)
            throw new InvalidOperationException("Todos los comprobantes deben ser del mismo cliente.");
        var primero = comprobantes[0];
        // A client with a blank number or document type "0" cannot receive a perception.
        if (string.IsNullOrWhiteSpace(primero.ClienteNumDoc) || primero.ClienteTipoDoc == "0")
            throw new InvalidOperationException("La percepción necesita un cliente identificado (DNI o RUC).");

        // Comprobantes ya incluidos en percepciones no rechazadas.
        var yaPercibidas = await _db.ComprobantesRetencion.AsNoTracking()
            .Where(r => r.Tipo == "40" && r.EstadoSunat != "rechazado")
            .SelectMany(r => r.Detalles)
            .Where(d => d.ComprobanteId != null && comprobanteIds.Contains(d.ComprobanteId.Value))
            .Select(d => d.ComprobanteId!.Value)
            .ToListAsync(ct);

        // A single configured regime, and so a single rate, applies to every line.
        var regimen = _cfg.RegimenPercepcion;
        var tasa = RegimenPercepcion.Tasa(regimen);
        var detalles = new List<ComprobanteRetencionDetalle>();

        foreach (var comp in comprobantes)
        {
            if (comp.Tipo is not ("01" or "03"))
                throw new InvalidOperationException($"{comp.Serie}-{comp.Correlativo}: solo facturas y boletas.");
            // A voucher counts as voided if its sale is marked "anulada" or it has any annulment
            // state set.
            if (comp.Venta.Estado == "anulada" || comp.EstadoAnulacion != null)
                throw new InvalidOperationException($"{comp.Serie}-{comp.Correlativo} está anulado.");
            // A voucher appears in at most one non-rejected perception, which is why each line
            // below uses NumeroPago 1 and the full sale total as the payment.
            if (yaPercibidas.Contains(comp.Id))
                throw new InvalidOperationException($"{comp.Serie}-{comp.Correlativo} ya tiene comprobante de percepción.");

            // The perception is calculated on the whole sale total.
            var (importe, neto) = CalculoRetencionPercepcion.Percepcion(comp.Venta.Total, tasa);
            detalles.Add(new ComprobanteRetencionDetalle
            {
                TipoDocumento = comp.Tipo, Serie = comp.Serie, Correlativo = comp.Correlativo,
                FechaEmisionDocumento = DateOnly.FromDateTime(comp.FechaEmision), TotalDocumento = comp.Venta.Total,
                FechaPago = fechaCobro, NumeroPago = 1, ImportePago = comp.Venta.Total,
                Importe = importe, Neto = neto, ComprobanteId = comp.Id, CreadoPor = usuarioId
            });
        }

        // Party data comes from the first voucher, which the earlier check shows matches all the
        // others. The supplier id is null and a missing name becomes empty.
        return await RegistrarAsync("40", _cfg.SeriePercepcion,
            fechaCobro, null, primero.Venta.ClienteId, primero.ClienteTipoDoc, primero.ClienteNumDoc,
            primero.ClienteNombre ?? "", primero.ClienteDireccion, regimen, tasa, detalles,
            observacion, usuarioId, ct);
    }

    private async Task<ComprobanteRetencion> RegistrarAsync(
        string tipo, string serie, DateOnly fecha,
        long? proveedorId, long? clienteId, string tipoDoc, string numDoc, string nombre, string? direccion,
        string regimen, decimal tasa, List<ComprobanteRetencionDetalle> detalles,
        string? observacion, long usuarioId, CancellationToken ct)
    {
        // The series is normalized before checking: " r001 " becomes "R001". Type "20" needs a
        // leading R; any other type needs P.
        serie = serie.Trim().ToUpperInvariant();
        if (serie.Length != 4 || serie[0] != (tipo == "20" ? 'R' : 'P'))
            throw new InvalidOperationException(
                (tipo == "20" ? "La serie de retención debe empezar con R" : "La serie de percepción debe empezar con P") +
                " y tener 4 caracteres.");
        // The date is compared with the current date in Lima, so today is allowed and tomorrow is
        // not.
        if (fecha > DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()))
            throw new InvalidOperationException("La fecha no puede ser futura.");

        // Series creation, number reservation and the insert share this transaction. Disposing it
        // without the commit below rolls all of them back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Crea la serie si todavía no existe.
        if (!await _db.Correlativos.AnyAsync(c => c.Tipo == tipo && c.Serie == serie, ct))
        {
            // The series is saved right away so that the reservation on the next line finds its
            // row.
            _db.Correlativos.Add(new Correlativo { Tipo = tipo, Serie = serie });
            await _db.SaveChangesAsync(ct);
        }
        // The reservation runs inside the open transaction, so a later failure also discards the
        // reserved number.
        var correlativo = await new RepositorioCorrelativo(_db).ReservarSiguienteAsync(tipo, serie, ct);

        // The voucher totals are the sums of its lines: TotalImpuesto adds the line Importe values
        // and TotalNeto adds the Neto values.
        var r = new ComprobanteRetencion
        {
            Tipo = tipo, Serie = serie, Correlativo = correlativo, FechaEmision = fecha,
            ProveedorId = proveedorId, ClienteId = clienteId,
            ParteTipoDoc = tipoDoc, ParteNumDoc = numDoc, ParteNombre = nombre.Trim(),
            ParteDireccion = string.IsNullOrWhiteSpace(direccion) ? null : direccion.Trim(),
            Regimen = regimen, Tasa = tasa,
            TotalImpuesto = detalles.Sum(d => d.Importe), TotalNeto = detalles.Sum(d => d.Neto),
            Observacion = string.IsNullOrWhiteSpace(observacion) ? null : observacion.Trim(),
            UsuarioId = usuarioId, CreadoPor = usuarioId, Detalles = detalles
        };
        _db.ComprobantesRetencion.Add(r);
        // ValorNuevo records series, number, party name and tax total, for example "R001-5 Name
        // 12.30".
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId,
            Accion = tipo == "20" ? "retencion_emitida" : "percepcion_emitida",
            Tabla = "comprobante_retencion",
            ValorNuevo = $"{serie}-{correlativo} {nombre} {r.TotalImpuesto:0.00}",
            Fecha = ConfiguracionRegional.AhoraLima()
        });
        // One save inserts the voucher, its lines and the audit row; the commit then makes them
        // permanent together.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return r;
    }

    // ── XML ──────────────────────────────────────────────────────────

    public XmlDocument Xml(ComprobanteRetencion r)
    {
        // The party is built from the stored copy of its data, not from the current supplier or
        // client record.
        var parte = new ParteCpe(r.ParteTipoDoc, r.ParteNumDoc, r.ParteNombre, r.ParteDireccion, null);
        // Ordering by Id keeps the lines in the order they were inserted. Detalles must already be
        // loaded, as ListarAsync does; otherwise the document gets no lines.
        var docs = r.Detalles.OrderBy(d => d.Id).Select(d => new DocumentoAfectadoCpe(
            d.TipoDocumento, d.Serie, d.Correlativo, d.FechaEmisionDocumento, d.TotalDocumento,
            d.FechaPago, d.NumeroPago, d.ImportePago, d.Importe, d.Neto)).ToList();

        // Any type other than "20" is generated as a perception.
        return r.Tipo == "20"
            ? GeneradorXmlUbl.Retencion(new RetencionCpe(Emisor, r.Serie, r.Correlativo, r.FechaEmision, parte, r.Regimen, docs, r.Observacion))
            : GeneradorXmlUbl.Percepcion(new PercepcionCpe(Emisor, r.Serie, r.Correlativo, r.FechaEmision, parte, r.Regimen, docs, r.Observacion));
    }

    /// <summary>
    /// Both bounds are inclusive, the newest id comes first, and Detalles are included so each
    /// result can be passed to Xml.
    /// </summary>
    public Task<List<ComprobanteRetencion>> ListarAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
        => _db.ComprobantesRetencion.AsNoTracking()
            .Include(r => r.Detalles)
            .Where(r => r.FechaEmision >= desde && r.FechaEmision <= hasta)
            .OrderByDescending(r => r.Id).ToListAsync(ct);

    /// <summary>
    /// Facturas del proveedor sujetas a retención y lo que falta retener
    /// de cada una (el saldo pendiente, no el total a secas). Excluye lo ya
    /// retenido y lo no retenible.
    /// </summary>
    public async Task<List<(Compra Compra, decimal Pendiente)>> FacturasRetenibles(long proveedorId, CancellationToken ct = default)
    {
        // Only the 200 most recent invoices by date are considered, so older open invoices are not
        // offered.
        var compras = await _db.Compras.AsNoTracking()
            .Where(c => c.ProveedorId == proveedorId
                        && c.TipoComprobante == "01"
                        && c.EstadoPago != "anulada")
            .OrderByDescending(c => c.Fecha).Take(200)
            .ToListAsync(ct);

        var ids = compras.Select(c => c.Id).ToList();
        // This mirrors the retention query in EmitirRetencionAsync, so the balances shown here
        // match the checks applied there.
        var filas = await _db.ComprobantesRetencion.AsNoTracking()
            .Where(r => r.Tipo == "20"
                        && r.EstadoSunat != "rechazado")
            .SelectMany(r => r.Detalles)
            .Where(d => d.CompraId != null && ids.Contains(d.CompraId.Value))
            .Select(d => new { d.CompraId, d.ImportePago })
            .ToListAsync(ct);
        // Adds up the retained payments for each purchase; purchases with no lines are missing and
        // count as 0 below.
        var retenido = filas
            .GroupBy(d => d.CompraId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.ImportePago));

        // Applies the same above-700 rule as emission and drops fully retained invoices. Example:
        // total 1500 with 1000 retained leaves 500 pending, and 1500 retained leaves 0, so that
        // invoice is dropped.
        return compras
            .Where(c => c.Total > MontoMinimoRetencion)
            .Select(c => (c, Pendiente: c.Total - retenido.GetValueOrDefault(c.Id)))
            .Where(x => x.Pendiente > 0)
            .ToList();
    }
}
