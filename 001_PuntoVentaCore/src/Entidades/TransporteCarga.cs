namespace PuntoVenta.Core.Entidades;

public static class TipoGuiaRemision
{
    /// <summary>Remitente: la casa envía su mercadería.</summary>
    public const string Remitente = "09";

    /// <summary>Transportista: lleva mercadería de otro.</summary>
    public const string Transportista = "31";

    /// <summary>
    /// Any code other than "31" is named as a sender's guide.
    /// </summary>
    public static string Nombre(string tipo) => tipo == Transportista
        ? "Guía de remisión transportista"
        : "Guía de remisión remitente";
}

/// <summary>Vehículo de transporte registrado para las guías de remisión.</summary>
public class Vehiculo : EntidadBase
{
    /// <summary>
    /// Plate of the main vehicle; it can be copied into GuiaRemision.Placa when a guide is issued.
    /// </summary>
    public string Placa { get; set; } = "";
    public string? Marca { get; set; }
    public string? Modelo { get; set; }
    /// <summary>
    /// Tarjeta Única de Circulación of the vehicle, copied to the guide like the plate.
    /// </summary>
    public string? Tuc { get; set; }
    public string? PlacaSecundaria { get; set; }
    public bool Activo { get; set; } = true;
}

/// <summary>
/// Datos de una guía de remisión. Puede nacer de una venta ya creada (por eso <see cref="ComprobanteId"/> es nullable)
/// o ser independiente (guía libre).
/// </summary>
public class GuiaRemision : EntidadBase
{
    /// <summary>09 (remitente) o 31 (transportista).</summary>
    public string Tipo { get; set; } = TipoGuiaRemision.Remitente;
    /// <summary>
    /// Serie and Correlativo together identify the guide, and NumeroTexto is built from them.
    /// </summary>
    public string Serie { get; set; } = "";
    public long Correlativo { get; set; }
    public DateTime FechaEmision { get; set; }

    /// <summary>Referencia opcional al comprobante de origen del que salió esta guía. Null en guía libre.</summary>
    public long? ComprobanteId { get; set; }
    public Comprobante? Comprobante { get; set; }

    /// <summary>Datos del destinatario, denormalizados (la guía sobrevive a cambios/borrado del cliente).</summary>
    public string DestinatarioTipoDoc { get; set; } = "";
    public string DestinatarioNumDoc { get; set; } = "";
    public string DestinatarioNombre { get; set; } = "";

    /// <summary>RUC y razón social del transportista.</summary>
    public string? TransportistaRuc { get; set; }
    public string? TransportistaRazonSocial { get; set; }
    /// <summary>Número de registro MTC del transportista.</summary>
    public string? TransportistaRegistroMtc { get; set; }

    /// <summary>Motivo de traslado. Catálogo 20 SUNAT (ej. 01=venta, 02=compra, 04=traslado entre establecimientos).</summary>
    public string Motivo { get; set; } = "01";
    /// <summary>Texto libre complementario al motivo.</summary>
    public string? DescripcionMotivo { get; set; }

    /// <summary>01 = Transporte público; 02 = Transporte privado.</summary>
    public string Modalidad { get; set; } = "02";

    /// <summary>Fecha en que empieza el traslado (puede ser distinta de la emisión).</summary>
    public DateOnly FechaInicioTraslado { get; set; }

    /// <summary>Peso bruto total de la mercadería en kilogramos.</summary>
    [Decimales(3)] public decimal PesoBrutoKg { get; set; }
    /// <summary>Número de bultos. Opcional.</summary>
    public int? Bultos { get; set; }

    /// <summary>
    /// Ubigeo location code of the departure point; LlegadaUbigeo is the same for the arrival
    /// point.
    /// </summary>
    public string PartidaUbigeo { get; set; } = "";
    public string PartidaDireccion { get; set; } = "";
    public string LlegadaUbigeo { get; set; } = "";
    public string LlegadaDireccion { get; set; } = "";

    /// <summary>Documento relacionado (tipo y número). Opcional.</summary>
    public string? RelacionadoTipo { get; set; }
    public string? RelacionadoNumero { get; set; }
    /// <summary>RUC del emisor del documento relacionado. Opcional.</summary>
    public string? RelacionadoRuc { get; set; }

    /// <summary>
    /// Flags a small vehicle, category M1 or L.
    /// </summary>
    public bool VehiculoM1oL { get; set; }
    public string? Placa { get; set; }
    /// <summary>TUC: Tarjeta Única de Circulación (MTC) del vehículo.</summary>
    public string? Tuc { get; set; }
    /// <summary>Placa secundaria del vehículo. Opcional.</summary>
    public string? PlacaSecundaria { get; set; }

    /// <summary>Datos del conductor.</summary>
    public string? ConductorTipoDoc { get; set; }
    public string? ConductorNumDoc { get; set; }
    public string? ConductorNombres { get; set; }
    public string? ConductorApellidos { get; set; }
    public string? ConductorLicencia { get; set; }

    /// <summary>Nota libre de esta guía.</summary>
    public string? Observacion { get; set; }

    /// <summary>Datos del remitente.</summary>
    public string? RemitenteTipoDoc { get; set; }
    public string? RemitenteNumDoc { get; set; }
    public string? RemitenteNombre { get; set; }
    /// <summary>Pagador del flete (opcional). Null = no figura en el XML.</summary>
    public string? PagadorFlete { get; set; }
    /// <summary>Datos del pagador del flete.</summary>
    public string? PagadorTipoDoc { get; set; }
    public string? PagadorNumDoc { get; set; }
    public string? PagadorNombre { get; set; }

    /// <summary>
    /// True only for code "31"; any other Tipo counts as a sender's guide.
    /// </summary>
    public bool EsTransportista => Tipo == TipoGuiaRemision.Transportista;

    /// <summary>
    /// Submission status to SUNAT; it starts as "pendiente".
    /// </summary>
    public string EstadoSunat { get; set; } = "pendiente";

    /// <summary>XML UBL firmado de la guía. Null hasta que se firma.</summary>
    public string? XmlFirmado { get; set; }
    /// <summary>
    /// Hash of the signed XML, stored next to XmlFirmado.
    /// </summary>
    public string? Hash { get; set; }
    /// <summary>
    /// Ticket returned when the guide is submitted, kept to fetch the answer later.
    /// </summary>
    public string? Ticket { get; set; }
    public string? CodigoRespuesta { get; set; }
    public string? MensajeRespuesta { get; set; }
    /// <summary>
    /// Response file from SUNAT, stored as raw bytes.
    /// </summary>
    public byte[]? Cdr { get; set; }
    public string? UrlConsulta { get; set; }

    /// <summary>Intentos de envío automático.</summary>
    public int Intentos { get; set; }
    /// <summary>
    /// When the next automatic submission may run; it is used together with Intentos.
    /// </summary>
    public DateTime? ProximoIntentoEn { get; set; }
    public DateTime? EnviadoEn { get; set; }

    public long UsuarioId { get; set; }

    /// <summary>
    /// Example: Serie "T001" with Correlativo 123 gives "T001-00000123", with eight digits and
    /// zero-padding.
    /// </summary>
    public string NumeroTexto => $"{Serie}-{Correlativo:D8}";

    public List<GuiaRemisionDetalle> Detalles { get; set; } = [];
}
