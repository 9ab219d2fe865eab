namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Valores tributarios base de una línea, calculados por <see cref="CalculadoraTributaria"/>.
/// </summary>
public sealed record LineaCalculada(
    decimal PrecioVenta,
    decimal Cantidad,
    string AfectacionIgv,
    decimal ValorUnitario,
    decimal ValorVenta,
    decimal Igv,
    decimal Importe,
    decimal Descuento = 0);
