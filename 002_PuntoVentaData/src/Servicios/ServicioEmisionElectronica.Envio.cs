using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Texto;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Sunat;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Envío de los comprobantes electrónicos a SUNAT. Facturas y sus notas van una por una
/// (sendBill); boletas y sus notas, en el resumen diario del día siguiente (sendSummary y luego
/// getStatus con el ticket). Las bajas van en la comunicación de baja (facturas) o en el resumen
/// con operación 3 (boletas). Cada respuesta queda en el comprobante; lo que no llegó a SUNAT se
/// reintenta según <see cref="Esperas"/>.
/// </summary>
public sealed partial class ServicioEmisionElectronica
{
    private readonly PuntoVentaDbContext _db;
    private readonly ConfiguracionSistema _cfg;

    public ServicioEmisionElectronica(PuntoVentaDbContext db, ConfiguracionSistema cfg)
    {
        _db = db;
        _cfg = cfg;
    }

    public EmisorCpe Emisor => new(_cfg.Ruc, _cfg.RazonSocial, _cfg.NombreComercial, _cfg.Direccion,
        _cfg.Ubigeo, _cfg.Departamento, _cfg.Provincia, _cfg.Distrito, _cfg.Urbanizacion, _cfg.CodigoEstablecimiento);

    /// <summary>La URL personalizada (un OSE) si está configurada; si no, la oficial según el ambiente.</summary>
    public string UrlServicio => string.IsNullOrWhiteSpace(_cfg.UrlEnvioPersonalizada)
        ? (_cfg.EsProduccion ? EndpointsSunat.ProduccionFactura : EndpointsSunat.BetaFactura)
        : _cfg.UrlEnvioPersonalizada.Trim();

    public X509Certificate2 CargarCertificado() =>
        FirmadorXml.CargarCertificado(_cfg.RutaCertificado, _cfg.ClaveCertificado);

    public IClienteSunat CrearCliente(HttpClient http) => new ClienteSunat(
        http, UrlServicio, new CredencialesSunat(_cfg.Ruc, _cfg.UsuarioSol, _cfg.ClaveSol));

    // ── Firma ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Genera y firma el XML del comprobante y guarda XML y hash; devuelve el hash. Un comprobante
    /// ya firmado devuelve su hash sin firmar de nuevo; una nota de venta devuelve null.
    /// </summary>
    public async Task<string?> FirmarAsync(long comprobanteId, X509Certificate2 certificado, CancellationToken ct = default)
    {
        var c = await _db.Comprobantes
            .Include(x => x.Detalles).ThenInclude(d => d.Producto)
            .Include(x => x.Venta).ThenInclude(v => v!.Detalles).ThenInclude(d => d.Producto)
            .FirstAsync(x => x.Id == comprobanteId, ct);
        if (!TipoComprobante.EsElectronico(c.Tipo)) return null;
        if (c.XmlFirmado is not null) return c.Hash;

        var firmado = FirmadorXml.Firmar(GeneradorXmlUbl.Comprobante(await ConstruirAsync(c, ct)), certificado);
        c.XmlFirmado = firmado.Xml;
        c.Hash = firmado.Hash;
        await _db.SaveChangesAsync(ct);
        return firmado.Hash;
    }

    /// <summary>
    /// El documento UBL del comprobante. Las notas llevan sus propias líneas y totales; la boleta
    /// o factura de una venta toma los de la venta.
    /// </summary>
    private async Task<DocumentoCpe> ConstruirAsync(Comprobante c, CancellationToken ct)
    {
        var venta = c.Venta!;
        var lineas = c.Detalles.Count > 0
            ? c.Detalles.OrderBy(d => d.Id).Select((d, i) => Linea(i + 1, d.Producto, d.Descripcion, d.UnidadMedida,
                d.Cantidad, d.PrecioUnitario, d.ValorUnitario, d.ValorVenta, d.Igv, d.AfectacionIgv)).ToList()
            : venta.Detalles.OrderBy(d => d.Id).Select((d, i) => Linea(i + 1, d.Producto, d.Descripcion, d.UnidadMedida,
                d.Cantidad, d.PrecioUnitario, d.ValorUnitario, d.ValorVenta, d.Igv, d.AfectacionIgv)).ToList();

        var referencia = c.ComprobanteReferenciaId is { } id
            ? await Referencia(id, c, ct) : null;
        // La detracción va solo en la factura, con la cuenta del Banco de la Nación configurada.
        var detraccion = c.Tipo == TipoComprobante.Factura && venta.DetraccionCodigo is { } codigo && venta.DetraccionMonto > 0
            ? new DetraccionCpe(codigo, venta.DetraccionPorcentaje, venta.DetraccionMonto, _cfg.CuentaDetraccion, _cfg.MedioPagoDetraccion)
            : null;
        var total = c.Total ?? venta.Total;

        return new DocumentoCpe(Emisor, c.Tipo, c.Serie, c.Correlativo, c.FechaEmision, Cliente(c), lineas,
            c.SubtotalGravado ?? venta.SubtotalGravado, c.SubtotalExonerado ?? venta.SubtotalExonerado,
            c.SubtotalInafecto ?? venta.SubtotalInafecto, c.Igv ?? venta.Igv, c.Icbper ?? venta.Icbper,
            total, _cfg.TasaIgv, _cfg.IcbperPorBolsa, ImporteEnLetras.Convertir(total, "SOLES"))
        {
            Referencia = referencia,
            Detraccion = detraccion,
            // 1001: operación sujeta a detracción.
            TipoOperacion = detraccion is null ? "0101" : "1001",
        };
    }

    private static LineaCpe Linea(int numero, Producto? producto, string descripcion, string unidad, decimal cantidad,
        decimal precio, decimal valorUnitario, decimal valorVenta, decimal igv, string afectacion) =>
        new(numero, producto?.CodigoBarras ?? producto?.CodigoInterno ?? "", descripcion, unidad, cantidad,
            precio, valorUnitario, valorVenta, igv, afectacion,
            producto is { EsBolsaIcbper: true } ? (int)cantidad : 0);

    private static ClienteCpe Cliente(Comprobante c) =>
        new(c.ClienteTipoDoc, c.ClienteNumDoc ?? "", c.ClienteNombre ?? "", c.ClienteDireccion);

    private async Task<ReferenciaCpe> Referencia(long comprobanteId, Comprobante nota, CancellationToken ct)
    {
        var o = await _db.Comprobantes.AsNoTracking().FirstAsync(x => x.Id == comprobanteId, ct);
        return new ReferenciaCpe(o.Tipo, o.Serie, o.Correlativo, nota.MotivoCodigo ?? "", nota.MotivoDescripcion ?? "");
    }

    // ── Cola ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Una pasada de la cola: facturas y sus notas pendientes; resúmenes y bajas en curso;
    /// resúmenes nuevos de las boletas de días anteriores y de las bajas pedidas.
    /// </summary>
    public async Task<string> ProcesarAsync(IClienteSunat cliente, X509Certificate2 certificado, CancellationToken ct = default)
    {
        var ahora = ConfiguracionRegional.AhoraLima();
        var hechos = new List<string>();

        // Hasta 50 por pasada, los más antiguos primero; ProximoIntentoEn null = enseguida.
        var individuales = await _db.Comprobantes
            .Where(c => (c.Tipo == "01" || ((c.Tipo == "07" || c.Tipo == "08") && c.Serie.StartsWith("F")))
                && c.EstadoSunat == EstadoSunat.Pendiente
                && (c.ProximoIntentoEn == null || c.ProximoIntentoEn <= ahora))
            .OrderBy(c => c.Id)
            .Take(50)
            .ToListAsync(ct);
        foreach (var c in individuales)
        {
            ct.ThrowIfCancellationRequested();
            await EnviarAsync(c, cliente, certificado, ct);
            hechos.Add($"{c.Serie}-{c.Correlativo}: {EstadoSunat.Nombre(c.EstadoSunat)}");
        }

        // Resúmenes ya generados: sin ticket se reenvían, con ticket se consultan.
        var enCurso = await _db.ResumenesSunat
            .Where(r => (r.EstadoSunat == EstadoSunat.Pendiente || r.EstadoSunat == EstadoSunat.Enviado)
                && (r.ProximoIntentoEn == null || r.ProximoIntentoEn <= ahora))
            .OrderBy(r => r.Id)
            .ToListAsync(ct);
        foreach (var r in enCurso)
        {
            ct.ThrowIfCancellationRequested();
            await AvanzarResumenAsync(r, cliente, ct);
            hechos.Add($"{r.Tipo}-{r.FechaGeneracion:yyyyMMdd}-{r.Correlativo}: {EstadoSunat.Nombre(r.EstadoSunat)}");
        }

        foreach (var (r, error) in await GenerarResumenesAsync(certificado, ahora, ct))
        {
            ct.ThrowIfCancellationRequested();
            if (r is null)
            {
                hechos.Add(error!);
                continue;
            }
            await AvanzarResumenAsync(r, cliente, ct);
            hechos.Add($"{r.Tipo}-{r.FechaGeneracion:yyyyMMdd}-{r.Correlativo}: {EstadoSunat.Nombre(r.EstadoSunat)}");
        }

        return hechos.Count == 0 ? "Nada pendiente." : string.Join(" · ", hechos);
    }

    /// <summary>Firma si hace falta, envía con sendBill y guarda la respuesta.</summary>
    private async Task EnviarAsync(Comprobante c, IClienteSunat cliente, X509Certificate2 certificado, CancellationToken ct)
    {
        try
        {
            if (c.XmlFirmado is null)
                await FirmarAsync(c.Id, certificado, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un fallo local (certificado, datos) queda como error, sin reintento automático.
            c.EstadoSunat = EstadoSunat.Error;
            c.MensajeRespuesta = Recortar("No se pudo generar o firmar el XML: " + ex.Message);
            c.ProximoIntentoEn = null;
            await _db.SaveChangesAsync(ct);
            return;
        }

        var r = await cliente.EnviarComprobanteAsync(
            NombreArchivoSunat.Comprobante(_cfg.Ruc, c.Tipo, c.Serie, c.Correlativo), c.XmlFirmado!, ct);
        c.Intentos++;
        c.EnviadoEn = ConfiguracionRegional.AhoraLima();
        if (r.CdrZip is not null) c.Cdr = r.CdrZip;
        c.CodigoRespuesta = r.Codigo;
        c.MensajeRespuesta = Mensaje(r);
        c.EstadoSunat = Estado(r.Resultado, false);
        c.ProximoIntentoEn = Proximo(c.EstadoSunat, r.Resultado, c.Intentos);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Boletas y sus notas de días anteriores (un resumen por día de emisión, hasta 500 líneas),
    /// bajas de boletas (resumen con operación 3) y bajas de facturas (comunicación de baja). Cada
    /// uno queda firmado y guardado; un fallo al generarlo o firmarlo vuelve como texto.
    /// </summary>
    private async Task<List<(ResumenSunat? Resumen, string? Error)>> GenerarResumenesAsync(
        X509Certificate2 certificado, DateTime ahora, CancellationToken ct)
    {
        var hoy = ahora.Date;
        var boletas = await _db.Comprobantes.Include(c => c.Venta)
            .Where(c => (c.Tipo == "03" || ((c.Tipo == "07" || c.Tipo == "08") && c.Serie.StartsWith("B")))
                && c.EstadoSunat == EstadoSunat.Pendiente
                && c.FechaEmision < hoy)
            .OrderBy(c => c.Id)
            .ToListAsync(ct);
        var bajas = await _db.Comprobantes.Include(c => c.Venta)
            .Where(c => c.EstadoAnulacion == EstadoAnulacion.Pendiente
                && (c.Tipo == "01" || c.Tipo == "03" || c.Tipo == "07" || c.Tipo == "08"))
            .OrderBy(c => c.Id)
            .ToListAsync(ct);

        var grupos = new List<(string Tipo, string Operacion, DateOnly Fecha, Comprobante[] Lista)>();
        foreach (var g in boletas.GroupBy(c => DateOnly.FromDateTime(c.FechaEmision)))
            grupos.AddRange(g.Chunk(ResumenDiarioCpe.MaximoLineas).Select(l => ("RC", "1", g.Key, l)));
        foreach (var g in bajas.GroupBy(c => (Resumen: VaEnResumen(c), Fecha: DateOnly.FromDateTime(c.FechaEmision))))
            grupos.AddRange(g.Chunk(500).Select(l => (g.Key.Resumen ? "RC" : "RA", "3", g.Key.Fecha, l)));

        var hechos = new List<(ResumenSunat?, string?)>();
        foreach (var (tipo, operacion, fecha, lista) in grupos)
        {
            try
            {
                hechos.Add((await CrearResumenAsync(tipo, operacion, fecha, lista, certificado, ahora, ct), null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not DbUpdateException)
            {
                hechos.Add((null, $"{(tipo == "RA" ? "Comunicación de baja" : "Resumen")} del {fecha:dd/MM/yyyy}: no se pudo generar o firmar: {ex.Message}"));
            }
        }
        return hechos;
    }

    private async Task<ResumenSunat> CrearResumenAsync(string tipo, string operacion, DateOnly fechaReferencia,
        Comprobante[] lista, X509Certificate2 certificado, DateTime ahora, CancellationToken ct)
    {
        var generacion = DateOnly.FromDateTime(ahora);
        var correlativo = (await _db.ResumenesSunat
            .Where(r => r.Tipo == tipo && r.FechaGeneracion == generacion)
            .MaxAsync(r => (int?)r.Correlativo, ct) ?? 0) + 1;

        string nombre;
        XmlDocument xml;
        if (tipo == "RA")
        {
            var baja = new ComunicacionBajaCpe(Emisor, fechaReferencia, generacion, correlativo,
                lista.Select((c, i) => new LineaBajaCpe(i + 1, c.Tipo, c.Serie, c.Correlativo, c.MotivoAnulacion ?? "")).ToList());
            (nombre, xml) = (baja.NombreArchivo, GeneradorXmlUbl.ComunicacionBaja(baja));
        }
        else
        {
            var lineas = new List<LineaResumenCpe>();
            foreach (var c in lista)
            {
                var v = c.Venta!;
                lineas.Add(new LineaResumenCpe(lineas.Count + 1, c.Tipo, c.Serie, c.Correlativo, Cliente(c), operacion,
                    c.Total ?? v.Total, c.SubtotalGravado ?? v.SubtotalGravado, c.SubtotalExonerado ?? v.SubtotalExonerado,
                    c.SubtotalInafecto ?? v.SubtotalInafecto, c.Igv ?? v.Igv, c.Icbper ?? v.Icbper)
                {
                    Referencia = c.ComprobanteReferenciaId is { } id ? await Referencia(id, c, ct) : null,
                });
            }
            var resumen = new ResumenDiarioCpe(Emisor, fechaReferencia, generacion, correlativo, _cfg.TasaIgv, lineas);
            (nombre, xml) = (resumen.NombreArchivo, GeneradorXmlUbl.ResumenDiario(resumen));
        }
        var firmado = FirmadorXml.Firmar(xml, certificado);

        var r = new ResumenSunat
        {
            Tipo = tipo,
            FechaReferencia = fechaReferencia,
            FechaGeneracion = generacion,
            Correlativo = correlativo,
            NombreArchivo = nombre,
            XmlFirmado = firmado.Xml,
            Hash = firmado.Hash,
            EstadoSunat = EstadoSunat.Pendiente,
            Detalles = lista.Select(c => new ResumenSunatDetalle { ComprobanteId = c.Id, Operacion = operacion }).ToList(),
        };
        _db.ResumenesSunat.Add(r);
        // Desde aquí cada comprobante sigue la suerte de su resumen.
        foreach (var c in lista)
        {
            if (operacion == "3")
                c.EstadoAnulacion = EstadoAnulacion.Enviada;
            else
            {
                c.EstadoSunat = EstadoSunat.Enviado;
                c.EnviadoEn = ahora;
            }
        }
        await _db.SaveChangesAsync(ct);
        return r;
    }

    /// <summary>
    /// Sin ticket: envía el resumen y, si SUNAT entrega el ticket, lo consulta enseguida. Con
    /// ticket: lo consulta. Aplica la respuesta al resumen y a sus comprobantes.
    /// </summary>
    private async Task AvanzarResumenAsync(ResumenSunat r, IClienteSunat cliente, CancellationToken ct)
    {
        RespuestaSunat respuesta;
        if (r.Ticket is null)
        {
            respuesta = await cliente.EnviarResumenAsync(r.NombreArchivo, r.XmlFirmado!, ct);
            r.Intentos++;
            r.EnviadoEn = ConfiguracionRegional.AhoraLima();
            if (respuesta.Resultado == ResultadoEnvio.TicketRecibido)
            {
                r.Ticket = respuesta.Ticket;
                await _db.SaveChangesAsync(ct);
                respuesta = await cliente.ConsultarTicketAsync(r.Ticket!, ct);
            }
        }
        else
        {
            respuesta = await cliente.ConsultarTicketAsync(r.Ticket, ct);
        }

        r.CodigoRespuesta = respuesta.Codigo;
        r.MensajeRespuesta = Mensaje(respuesta);
        if (respuesta.CdrZip is not null) r.Cdr = respuesta.CdrZip;
        r.EstadoSunat = Estado(respuesta.Resultado, r.Ticket is not null);
        r.ProximoIntentoEn = Proximo(r.EstadoSunat, respuesta.Resultado, r.Intentos);

        if (r.EstadoSunat is not (EstadoSunat.Pendiente or EstadoSunat.Enviado))
        {
            var detalles = await _db.ResumenSunatDetalles.Include(d => d.Comprobante)
                .Where(d => d.ResumenSunatId == r.Id)
                .ToListAsync(ct);
            var conforme = r.EstadoSunat is EstadoSunat.Aceptado or EstadoSunat.Observado;
            var identificador = $"{r.Tipo}-{r.FechaGeneracion:yyyyMMdd}-{r.Correlativo}";
            foreach (var d in detalles)
            {
                var c = d.Comprobante!;
                if (d.Operacion == "3")
                {
                    c.EstadoAnulacion = conforme ? EstadoAnulacion.Aceptada : EstadoAnulacion.Rechazada;
                    continue;
                }
                c.EstadoSunat = r.EstadoSunat;
                c.CodigoRespuesta = respuesta.Codigo;
                c.MensajeRespuesta = Recortar(identificador + ": " + r.MensajeRespuesta);
                c.ProximoIntentoEn = null;
            }
        }
        await _db.SaveChangesAsync(ct);
    }

    // ── Estado y reintento ────────────────────────────────────────────────

    /// <summary>Cifras del indicador SUNAT: enviados hoy, pendientes, rechazados o con error.</summary>
    public async Task<EstadoSunatResumen> EstadoAsync(CancellationToken ct = default)
    {
        var ahora = ConfiguracionRegional.AhoraLima();
        var hoy = ahora.Date;
        var hace24 = ahora.AddHours(-24);
        var enviadosHoy = await _db.Comprobantes.CountAsync(c => c.EnviadoEn >= hoy, ct);
        var pendientes = await _db.Comprobantes.CountAsync(c =>
            c.EstadoSunat == EstadoSunat.Pendiente || c.EstadoSunat == EstadoSunat.Enviado, ct);
        var antiguos = await _db.Comprobantes.CountAsync(c =>
            (c.EstadoSunat == EstadoSunat.Pendiente || c.EstadoSunat == EstadoSunat.Enviado) && c.FechaEmision < hace24, ct);
        var rechazados = await _db.Comprobantes.CountAsync(c =>
            c.EstadoSunat == EstadoSunat.Rechazado || c.EstadoSunat == EstadoSunat.Error, ct);
        var resumenes = await _db.ResumenesSunat.CountAsync(r =>
            r.EstadoSunat == EstadoSunat.Pendiente || r.EstadoSunat == EstadoSunat.Enviado, ct);
        return new EstadoSunatResumen(enviadosHoy, pendientes, rechazados, antiguos, resumenes);
    }

    /// <summary>
    /// Vuelve a poner el comprobante en la cola, sin espera, y descarta su XML para firmarlo de
    /// nuevo con los datos y el certificado vigentes.
    /// </summary>
    public async Task ReintentarAsync(long comprobanteId, long usuarioId, CancellationToken ct = default)
    {
        var c = await _db.Comprobantes.FirstAsync(x => x.Id == comprobanteId, ct);
        if (!TipoComprobante.EsElectronico(c.Tipo))
            throw new InvalidOperationException("Este documento no se envía a SUNAT.");
        if (c.EstadoSunat is EstadoSunat.Aceptado or EstadoSunat.Observado)
            throw new InvalidOperationException("El comprobante ya fue aceptado por SUNAT.");
        if (c.EstadoSunat == EstadoSunat.Enviado)
            throw new InvalidOperationException("El comprobante va en un resumen que espera la respuesta de SUNAT.");
        // Una factura rechazada queda registrada así en SUNAT; una boleta rechazada con su resumen
        // puede ir en otro.
        if (c.EstadoSunat == EstadoSunat.Rechazado && !VaEnResumen(c))
            throw new InvalidOperationException("SUNAT rechazó el comprobante: corríjalo con una nota o emita otro.");

        c.XmlFirmado = null;
        c.Hash = null;
        c.EstadoSunat = EstadoSunat.Pendiente;
        c.ProximoIntentoEn = null;
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId,
            Accion = "sunat_reintento",
            Tabla = "comprobante",
            RegistroId = c.Id,
            ValorNuevo = $"{c.Serie}-{c.Correlativo}",
            Fecha = ConfiguracionRegional.AhoraLima(),
        });
        await _db.SaveChangesAsync(ct);
    }

    // ── Comunes (también los usa ServicioRetenciones) ─────────────────────

    /// <summary>Boletas y notas de serie B: van en el resumen diario.</summary>
    private static bool VaEnResumen(Comprobante c) => c.Tipo == "03" || c.Serie.StartsWith('B');

    /// <summary>
    /// Estado tras una respuesta. Sin respuesta final, "enviado" si hay ticket que consultar y
    /// "pendiente" si hay que enviar de nuevo.
    /// </summary>
    internal static string Estado(ResultadoEnvio resultado, bool conTicket) => resultado switch
    {
        ResultadoEnvio.Aceptado => EstadoSunat.Aceptado,
        ResultadoEnvio.Observado => EstadoSunat.Observado,
        ResultadoEnvio.Rechazado => EstadoSunat.Rechazado,
        ResultadoEnvio.ErrorContenido => EstadoSunat.Error,
        ResultadoEnvio.EnProceso or ResultadoEnvio.TicketRecibido => EstadoSunat.Enviado,
        _ => conTicket ? EstadoSunat.Enviado : EstadoSunat.Pendiente,
    };

    /// <summary>
    /// Próximo intento: un ticket en proceso se consulta en 20 s; un envío que no llegó espera
    /// Esperas[intentos − 1] (la última se repite). Los estados finales no vuelven a la cola.
    /// </summary>
    internal static DateTime? Proximo(string estado, ResultadoEnvio resultado, int intentos) => estado switch
    {
        EstadoSunat.Enviado when resultado is ResultadoEnvio.EnProceso or ResultadoEnvio.TicketRecibido
            => ConfiguracionRegional.AhoraLima().AddSeconds(20),
        EstadoSunat.Enviado or EstadoSunat.Pendiente
            => ConfiguracionRegional.AhoraLima() + Esperas[Math.Clamp(intentos - 1, 0, Esperas.Length - 1)],
        _ => null,
    };

    internal static string Mensaje(RespuestaSunat r) =>
        Recortar(r.Mensaje + (r.Observaciones.Count > 0 ? " Obs.: " + string.Join(" | ", r.Observaciones) : ""));

    private static string Recortar(string texto) => texto.Length > 1000 ? texto[..1000] : texto;
}
