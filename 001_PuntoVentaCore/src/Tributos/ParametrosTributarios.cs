namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Tasas vigentes: <see cref="TasaIgv"/> como fracción (0.18 = 18 %) e ICBPER en soles por bolsa.
/// </summary>
public sealed record ParametrosTributarios(decimal TasaIgv, decimal IcbperPorBolsa);
