namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Catálogo N° 6 de SUNAT (Documento de identidad).
/// </summary>
public static class TipoDocumentoIdentidad
{
    /// <summary>
    /// Codes are strings, not numbers. "0" means no document and is the default on Comprobante.
    /// </summary>
    public const string SinDocumento = "0";     // sin documento
    public const string Dni = "1";
    public const string CarneExtranjeria = "4";
    public const string Ruc = "6";
    public const string Pasaporte = "7";
}
