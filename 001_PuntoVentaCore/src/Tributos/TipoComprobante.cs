namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Catálogo N° 1 de SUNAT (Tipo de documento) más la nota de venta interna "NV".
/// </summary>
public static class TipoComprobante
{
    public const string Factura = "01";
    public const string Boleta = "03";
    public const string NotaDeCredito = "07";
    public const string NotaDeDebito = "08";
    public const string NotaVenta = "NV";

    /// <summary>Los que se envían a SUNAT; la nota de venta no.</summary>
    public static bool EsElectronico(string tipo) => tipo is Factura or Boleta or NotaDeCredito or NotaDeDebito;

    public static string Nombre(string tipo) => tipo switch
    {
        Factura => "Factura electrónica",
        Boleta => "Boleta de venta electrónica",
        NotaDeCredito => "Nota de crédito electrónica",
        NotaDeDebito => "Nota de débito electrónica",
        NotaVenta => "Nota de venta",
        _ => tipo,
    };
}
