/*
 * Holds one electronic receipt as an immutable record whose totals arrive precomputed; currency
 * and operation type take defaults unless set in an initializer, and the printed number and file
 * name are derived from series and correlative.
 */
namespace PuntoVenta.Sunat;

// Comprobante electrónico (factura, boleta, nota de crédito/débito).
public sealed record DocumentoCpe(
    EmisorCpe Emisor,
    string TipoDocumento,
    string Serie,
    long Correlativo,
    DateTime FechaHoraEmision,
    ClienteCpe Cliente,
    IReadOnlyList<LineaCpe> Lineas,
    decimal TotalGravado,
    decimal TotalExonerado,
    decimal TotalInafecto,
    decimal TotalIgv,
    decimal TotalIcbper,
    decimal Total,
    decimal TasaIgv,
    decimal IcbperPorBolsa,
    string MontoEnLetras)
{
    public string Moneda { get; init; } = "PEN";
    public ReferenciaCpe? Referencia { get; init; }
    public DetraccionCpe? Detraccion { get; init; }
    public string TipoOperacion { get; init; } = "0101";
    /// <summary>
    /// The correlative is printed without padding, so series F001 with correlative 42 gives
    /// "F001-42".
    /// </summary>
    public string NumeroCompleto => $"{Serie}-{Correlativo}";

    /// <summary>
    /// Recomputed on each read from the issuer's RUC, document type, series and correlative.
    /// </summary>
    public string NombreArchivo => NombreArchivoSunat.Comprobante(Emisor.Ruc, TipoDocumento, Serie, Correlativo);
}
