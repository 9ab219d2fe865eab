/*
 * Defines immutable report row records: inventory rows that derive stock value at cost and at sale
 * price, and stock movement rows.
 */
using Microsoft.EntityFrameworkCore;

namespace PuntoVenta.Data.Servicios;

public sealed record FilaInventario(
    long Id,
    string Codigo,
    string Nombre,
    string Departamento,
    decimal Stock,
    decimal StockMinimo,
    decimal Costo,
    decimal PrecioVenta)
{
    /// <summary>
    /// Rounds to two decimals with midpoint-to-even, so 3 × 1.235 = 3.705 becomes 3.70.
    /// </summary>
    public decimal ValorCosto => Math.Round(Stock * Costo, 2);
    public decimal ValorVenta => Math.Round(Stock * PrecioVenta, 2);
}

public sealed record FilaMovimiento(
    DateTime Fecha,
    string Producto,
    string Tipo,
    decimal Cantidad,
    decimal Saldo,
    string? Referencia,
    string Usuario);
