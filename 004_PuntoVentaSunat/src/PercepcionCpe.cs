/*
 * Describes a type 40 perception document whose totals are summed from its affected documents on
 * every read. NombreArchivo is built through NombreArchivoSunat, so an invalid serie or
 * correlative throws only when that property is read.
 */
namespace PuntoVenta.Sunat;

public sealed record PercepcionCpe(
    EmisorCpe Emisor, string Serie, long Correlativo, DateOnly FechaEmision,
    ParteCpe Cliente,
    string Regimen,
    IReadOnlyList<DocumentoAfectadoCpe> Documentos,
    string? Observacion = null)
{
    public const string TipoDocumento = "40";

    public decimal Tasa => RegimenPercepcion.Tasa(Regimen);

    public decimal TotalPercibido => Documentos.Sum(d => d.ImporteRetenido);

    public decimal TotalCobrado => Documentos.Sum(d => d.ImporteNeto);

    public string NumeroCompleto => $"{Serie}-{Correlativo}";

    public string NombreArchivo =>
        NombreArchivoSunat.Comprobante(Emisor.Ruc, TipoDocumento, Serie, Correlativo);
}
