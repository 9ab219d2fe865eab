namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Catálogo N° 7 de SUNAT (Tipo de afectación del IGV): los códigos que usa la venta.
/// </summary>
public static class AfectacionIgv
{
    public const string Gravado = "10";
    public const string Exonerado = "20";
    public const string Inafecto = "30";

    public static bool EsValida(string? codigo) => codigo is Gravado or Exonerado or Inafecto;
}
