namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Códigos del catálogo N° 5 de SUNAT (Otros Tributos).
/// </summary>
public static class CodigoTributo
{
    /// <summary>
    /// These codes name the tax scheme in the XML. Exempt and unaffected amounts carry 9997 and
    /// 9998 instead of IGV's 1000.
    /// </summary>
    public const string Igv = "1000";        // IGV General
    public const string Icbper = "7152";     // Impuesto a la bolsa plástica
    public const string Exonerado = "9997";
    public const string Inafecto = "9998";
}
