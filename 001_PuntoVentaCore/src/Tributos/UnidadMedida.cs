namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Catálogo N° 3 de SUNAT (Unidad de Medida Comercial — el código "alfabético" del UBL).
/// </summary>
public static class UnidadMedida
{
    /// <summary>
    /// These are UBL codes, not display names. "NIU" is the default unit on sale and receipt lines.
    /// </summary>
    public const string Unidad = "NIU";        // Unidad (bienes)
    public const string Kilogramo = "KGM";
    public const string Litro = "LTR";
    public const string Metro = "MTR";
    public const string Caja = "BX";
    public const string Paquete = "PK";
}
