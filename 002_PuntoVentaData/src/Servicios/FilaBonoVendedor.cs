/*
 * Carries per-user totals and derives what remains of Monto after Liquidado.
 */
namespace PuntoVenta.Data.Servicios;

public sealed record FilaBonoVendedor(
    long UsuarioId,
    string Vendedor,
    decimal Unidades,
    decimal Puntos,
    decimal Monto,
    decimal Liquidado)
{
    /// <summary>
    /// Clamped at zero, so Monto 100 and Liquidado 120 give 0.
    /// </summary>
    public decimal PorPagar => Math.Max(0m, Monto - Liquidado);
}
