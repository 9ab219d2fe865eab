/*
 * Immutable sale line; ValorUnitario, ValorVenta and Igv are stored as given rather than computed,
 * so callers keep them consistent.
 */
namespace PuntoVenta.Sunat;

public sealed record LineaCpe(
    int Numero,
    string Codigo,
    string Descripcion,
    string UnidadMedida,
    decimal Cantidad,
    decimal PrecioUnitarioConIgv,
    decimal ValorUnitario,
    decimal ValorVenta,
    decimal Igv,
    string AfectacionIgv,
    int BolsasIcbper);
