namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Totales de un comprobante, calculados por <see cref="CalculadoraTributaria"/>.
/// </summary>
public sealed record TotalesComprobante(
    decimal SubtotalGravado,
    decimal SubtotalExonerado,
    decimal SubtotalInafecto,
    decimal Igv,
    decimal Icbper,
    int CantidadBolsas,
    decimal Total,
    decimal Descuento = 0,
    decimal DescuentoConIgv = 0);
