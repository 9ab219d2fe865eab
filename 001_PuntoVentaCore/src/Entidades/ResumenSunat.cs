namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Resumen diario de boletas (RC) o comunicación de baja de facturas (RA),
/// generado a partir de los comprobantes pendientes de reportar a SUNAT.
/// El envío es asíncrono: SUNAT entrega un Ticket que se consulta después.
/// </summary>
public class ResumenSunat : EntidadBase
{
    /// <summary>RC = resumen diario de boletas; RA = comunicación de baja.</summary>
    public string Tipo { get; set; } = "RC";

    /// <summary>Fecha de emisión de los comprobantes incluidos.</summary>
    public DateOnly FechaReferencia { get; set; }

    /// <summary>Día en que se generó y envió el resumen.</summary>
    public DateOnly FechaGeneracion { get; set; }

    /// <summary>Correlativo del documento ese día (parte del nombre del archivo).</summary>
    public int Correlativo { get; set; }

    /// <summary>Nombre del archivo según la nomenclatura SUNAT, sin extensión:
    /// {RUC}-{RC|RA}-{yyyymmdd}-{nnn}.</summary>
    public string NombreArchivo { get; set; } = "";

    /// <summary>XML firmado enviado a SUNAT.</summary>
    public string? XmlFirmado { get; set; }

    public string? Hash { get; set; }

    /// <summary>Ticket entregado por SUNAT al recibir el resumen, para consultar su estado.</summary>
    public string? Ticket { get; set; }

    /// <summary>pendiente/aceptado/rechazado/error.</summary>
    public string EstadoSunat { get; set; } = "pendiente";

    public string? CodigoRespuesta { get; set; }
    public string? MensajeRespuesta { get; set; }

    /// <summary>CDR (respuesta) de SUNAT.</summary>
    public byte[]? Cdr { get; set; }

    /// <summary>
    /// Retry counter and the time of the next attempt for failed sends or queries.
    /// </summary>
    public int Intentos { get; set; }
    public DateTime? ProximoIntentoEn { get; set; }
    public DateTime? EnviadoEn { get; set; }

    public List<ResumenSunatDetalle> Detalles { get; set; } = new();
}

/// <summary>Comprobante incluido en un resumen/baja.</summary>
public class ResumenSunatDetalle : EntidadBase
{
    public long ResumenSunatId { get; set; }
    public ResumenSunat? ResumenSunat { get; set; }

    public long ComprobanteId { get; set; }
    public Comprobante? Comprobante { get; set; }

    /// <summary>Código de operación del comprobante en el resumen:
    /// 1 = adicionar, 2 = modificar, 3 = anular.</summary>
    public string Operacion { get; set; } = "1";
}
