/*
 * Immutable record carrying everything needed to issue one electronic dispatch guide: the issuer,
 * the numbering, the recipient, the transfer reason, the weight, the dates, the departure and
 * arrival addresses and the goods lines, plus optional transport, driver and related-document data
 * set through init properties. Tipo defaults to TipoDocumento, and EsTransportista is true only
 * when it equals TipoTransportista. NombreArchivo passes the issuer's RUC and Tipo to
 * NombreArchivoSunat.Comprobante, so changing Tipo also changes the file name.
 */
using System.Xml.Schema;
using PuntoVenta.Core;

namespace PuntoVenta.Sunat;

public sealed record GuiaRemisionCpe(
    EmisorCpe Emisor,
    string Serie,
    long Correlativo,
    DateTime FechaHoraEmision,
    ClienteCpe Destinatario,
    string Motivo,
    string DescripcionMotivo,
    decimal PesoBrutoKg,
    string Modalidad,
    DateOnly FechaInicioTraslado,
    DireccionGre Partida,
    DireccionGre Llegada,
    IReadOnlyList<LineaGre> Lineas)
{
    public string? Observacion { get; init; }
    public int? Bultos { get; init; }
    public TransportistaGre? Transportista { get; init; }
    public bool VehiculoM1oL { get; init; }
    public string? Placa { get; init; }
    public ConductorGre? Conductor { get; init; }
    public IReadOnlyList<DocumentoRelacionadoGre> Relacionados { get; init; } = [];

    public const string TipoDocumento = "09";
    public const string TipoTransportista = "31";

    public string Tipo { get; init; } = TipoDocumento;
    public bool EsTransportista => Tipo == TipoTransportista;
    public string? RegistroMtcEmisor { get; init; }

    public ClienteCpe? Remitente { get; init; }
    public string? PagadorFlete { get; init; }
    public ClienteCpe? Pagador { get; init; }
    public string? Tuc { get; init; }
    public string? PlacaSecundaria { get; init; }

    /// <summary>
    /// No zero padding is applied: Serie "T001" with Correlativo 25 gives "T001-25".
    /// </summary>
    public string NumeroCompleto => $"{Serie}-{Correlativo}";
    public string NombreArchivo => NombreArchivoSunat.Comprobante(Emisor.Ruc, Tipo, Serie, Correlativo);
}
