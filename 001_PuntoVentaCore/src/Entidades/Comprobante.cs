using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Boleta (03), factura (01), nota de venta (N), nota de crédito (07)
/// o débito (08). Guarda TODOS los datos necesarios para regenerar el XML.
/// </summary>
public class Comprobante : EntidadBase
{
    public long VentaId { get; set; }
    public Venta? Venta { get; set; }

    /// <summary>
    /// With Serie and Correlativo this identifies the document, e.g. type 03, series B001, number
    /// 15.
    /// </summary>
    public string Tipo { get; set; } = "03";   // 03 | 01 | N | 07
    public string Serie { get; set; } = "";
    public long Correlativo { get; set; }

    public DateTime FechaEmision { get; set; }

    // Datos del cliente congelados al emitir (no se reemplazan por los del maestro).
    public string ClienteTipoDoc { get; set; } = TipoDocumentoIdentidad.SinDocumento;
    public string? ClienteNumDoc { get; set; }
    public string? ClienteNombre { get; set; }
    public string? ClienteDireccion { get; set; }

    [Decimales(2)] public decimal? SubtotalGravado { get; set; }
    [Decimales(2)] public decimal? SubtotalExonerado { get; set; }
    [Decimales(2)] public decimal? SubtotalInafecto { get; set; }
    [Decimales(2)] public decimal? Igv { get; set; }
    [Decimales(2)] public decimal? Icbper { get; set; }
    [Decimales(2)] public decimal? Total { get; set; }

    // --- Campos para Nota de Crédito / Débito (null en boleta y factura normales) ---
    // Comprobante que se corrige o anula (la boleta o factura original).
    public long? ComprobanteReferenciaId { get; set; }

    // Motivo de la nota, con su código de catálogo SUNAT (01 anulación, 06 devolución total, etc.).
    public string? MotivoCodigo { get; set; }
    public string? MotivoDescripcion { get; set; }

    // Estado de la baja en Resumen Diario (RA). Aplica a las notas de crédito de anulación sobre
    // boletas: una boleta no se anula de forma individual, se comunica con un RA. Ver EstadoAnulacion.
    public string? EstadoAnulacion { get; set; }
    public string? MotivoAnulacion { get; set; }
    public DateTime? AnulacionSolicitadaEn { get; set; }

    // Archivos generados y respuesta de SUNAT.
    public string? XmlFirmado { get; set; }
    public string? Hash { get; set; }
    public string EstadoSunat { get; set; } = Entidades.EstadoSunat.Pendiente;
    public string? CodigoRespuesta { get; set; }          // "0" = aceptado
    public string? MensajeRespuesta { get; set; }
    public byte[]? Cdr { get; set; }                      // Constancia ZIP que devuelve SUNAT
    /// <summary>
    /// Retry bookkeeping for sends that end in EstadoSunat.Error, the state marked retryable.
    /// </summary>
    public int Intentos { get; set; }
    public DateTime? ProximoIntentoEn { get; set; }
    public DateTime? EnviadoEn { get; set; }

    // Recibir el ticket NO equivale a recibir el CDR: son fases distintas con latencias
    // independientes. Se guardan por separado para poder reanudar cada fase, sobre todo tras un
    // reinicio a mitad de espera.
    /// <summary>Ticket de la última operación asíncrona enviada a SUNAT.</summary>
    public string? Ticket { get; set; }

    /// <summary>
    /// Frozen copy of the lines. Regenerating the XML reads these, not Venta.Detalles, so later
    /// edits to the sale cannot change an issued document.
    /// </summary>
    public List<ComprobanteDetalle> Detalles { get; set; } = new();
}

public static class MotivoNotaCredito
{
    public const string Anulacion = "01";
    public const string DevolucionTotal = "06";
    public const string DevolucionPorItem = "07";

    public static readonly (string Codigo, string Nombre)[] Todos =
    [
        (Anulacion, "01 Anulación de la operación"),
        (DevolucionTotal, "06 Devolución total"),
        (DevolucionPorItem, "07 Devolución por ítem")
    ];
}

/// <summary>
/// Debit-note reasons. The codes overlap numerically with MotivoNotaCredito but mean different
/// things.
/// </summary>
public static class MotivoNotaDebito
{
    public const string InteresesMora = "01";
    public const string AumentoValor = "02";
    public const string Penalidades = "03";

    public static readonly (string Codigo, string Nombre)[] Todos =
    [
        (InteresesMora, "01 Intereses por mora"),
        (AumentoValor, "02 Aumento en el valor"),
        (Penalidades, "03 Penalidades / otros conceptos")
    ];
}

/// <summary>
/// Estados de la anulación de un comprobante ya aceptado por SUNAT. Para boletas la única vía es
/// la comunicación de baja del Resumen Diario (RA); para facturas también existe la comunicación
/// de baja (RC), pero el camino estándar actual es la nota de crédito.
/// </summary>
public static class EstadoAnulacion
{
    public const string Pendiente = "pendiente";
    public const string Enviada = "enviada";
    public const string Aceptada = "aceptada";
    public const string Rechazada = "rechazada";

    /// <summary>
    /// Null means no voiding under way and yields an empty label. Unknown values show as stored.
    /// </summary>
    public static string Nombre(string? estado) => estado switch
    {
        Pendiente => "Baja pendiente de envío",
        Enviada => "Baja enviada",
        Aceptada => "ANULADO ante SUNAT",
        Rechazada => "Baja rechazada: emita nota de crédito",
        _ => estado ?? ""
    };
}
