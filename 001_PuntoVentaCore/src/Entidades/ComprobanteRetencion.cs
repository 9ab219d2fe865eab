namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Comprobante de Retención o de Percepción IGV. Se modela aparte de los
/// comprobantes de venta: una retención no vende nada.
/// </summary>
public class ComprobanteRetencion : EntidadBase
{
    /// <summary>Códigos de tipo de comprobante. 20 = retención, 40 = percepción.</summary>
    public const string Retencion = "20";
    public const string Percepcion = "40";

    /// <summary>20 = retención (el agente retiene al proveedor), 40 = percepción (el agente recauda del cliente).</summary>
    public string Tipo { get; set; } = Retencion;
    public string Serie { get; set; } = "";
    /// <summary>Secuencia correlativa entera dentro de la serie.</summary>
    public long Correlativo { get; set; }
    public DateOnly FechaEmision { get; set; }
    /// <summary>
    /// Regime code sent as text; the default is "01".
    /// </summary>
    public string Regimen { get; set; } = "01";

    /// <summary>Contraparte: proveedor si es retención, cliente si es percepción.</summary>
    public long? ProveedorId { get; set; }
    public long? ClienteId { get; set; }
    /// <summary>Congelado para que el comprobante no cambie si después se edita la contraparte.</summary>
    public string ParteTipoDoc { get; set; } = "";
    public string ParteNumDoc { get; set; } = "";
    public string ParteNombre { get; set; } = "";
    public string? ParteDireccion { get; set; }

    /// <summary>Porcentaje aplicado (igual para todo el comprobante).</summary>
    [Decimales(2)] public decimal Tasa { get; set; }
    [Decimales(2)] public decimal TotalImpuesto { get; set; }
    [Decimales(2)] public decimal TotalNeto { get; set; }
    public string? Observacion { get; set; }

    public string? XmlFirmado { get; set; }
    public string? Hash { get; set; }
    /// <summary>
    /// Intentos and ProximoIntentoEn support resending on failure; EnviadoEn stays null until the
    /// first send.
    /// </summary>
    public string EstadoSunat { get; set; } = "pendiente"; // pendiente/enviado/aceptado/rechazado/error
    public string? CodigoRespuesta { get; set; }
    public string? MensajeRespuesta { get; set; }
    /// <summary>
    /// Raw reply returned by the tax authority, stored as received.
    /// </summary>
    public byte[]? Cdr { get; set; }
    public int Intentos { get; set; }
    public DateTime? ProximoIntentoEn { get; set; }
    public DateTime? EnviadoEn { get; set; }

    public long UsuarioId { get; set; }

    public List<ComprobanteRetencionDetalle> Detalles { get; set; } = new();

    /// <summary>
    /// Eight-digit correlative: serie R001 and number 15 give R001-00000015.
    /// </summary>
    public string NumeroTexto => $"{Serie}-{Correlativo:D8}";
    /// <summary>
    /// Any code other than 40 shows as a withholding.
    /// </summary>
    public string NombreTipo => Tipo == Percepcion ? "Percepción" : "Retención";
}

/// <summary>
/// Detalle de lo retenido/percibido: cada fila es un pago del documento
/// (factura) al que se le aplica el %. Guarda tanto el total del documento
/// como el importe del pago puntual.
/// </summary>
public class ComprobanteRetencionDetalle : EntidadBase
{
    public long ComprobanteRetencionId { get; set; }
    public ComprobanteRetencion? ComprobanteRetencion { get; set; }

    /// <summary>Correlativo interno de la línea (1, 2, 3...), independiente del del comprobante.</summary>
    public long Correlativo { get; set; }
    /// <summary>01 = factura, 03 = boleta.</summary>
    public string TipoDocumento { get; set; } = "01";
    public string Serie { get; set; } = "";
    public DateOnly FechaEmisionDocumento { get; set; }
    [Decimales(2)] public decimal TotalDocumento { get; set; }

    public DateOnly FechaPago { get; set; }
    /// <summary>
    /// A single invoice paid in parts gives one line per payment, numbered 1, 2 and so on, each
    /// with its own amount.
    /// </summary>
    public int NumeroPago { get; set; } = 1;
    [Decimales(2)] public decimal ImportePago { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }       // lo retenido/percibido de este pago
    /// <summary>
    /// For a payment of 1000.00 with 30.00 withheld, the net is 970.00.
    /// </summary>
    [Decimales(2)] public decimal Neto { get; set; }          // lo que efectivamente se le pagó al proveedor
    /// <summary>Compra que originó esta línea (null si es una percepción de venta).</summary>
    public long? CompraId { get; set; }
    /// <summary>Comprobante de venta al que se le aplicó la percepción (null si es una retención de compra).</summary>
    public long? ComprobanteId { get; set; }
}
