/*
 * Immutable record of five required values; Porcentaje and Monto are stored as given, not derived
 * from each other.
 */
namespace PuntoVenta.Sunat;

public sealed record DetraccionCpe(
    string CodigoBienServicio,
    decimal Porcentaje,
    decimal Monto,
    string Cuenta,
    string MedioPago);
