/*
 * Immutable row records for lot and product listings, deriving days to expiry, lot cost value and
 * stock not assigned to any lot.
 */
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

public sealed record FilaLote(long LoteId, long ProductoId, string Codigo, string Producto,
    string Laboratorio, string Lote, DateOnly Vencimiento, decimal Cantidad, decimal Costo)
{
    /// <summary>
    /// Negative once the expiry date has passed; zero on the expiry day itself.
    /// </summary>
    public int DiasParaVencer(DateOnly hoy) => Vencimiento.DayNumber - hoy.DayNumber;
    public decimal ValorCosto => Math.Round(Cantidad * Costo, 2);
}

public sealed record FilaAlternativa(long ProductoId, string Codigo, string Producto, string PrincipioActivo,
    string Concentracion, string Forma, string Laboratorio, string Condicion, decimal Precio, decimal Stock);

public sealed record ResumenLotesProducto(Producto Producto, List<Lote> Lotes)
{
    /// <summary>
    /// Clamped to zero when lot quantities add up to more than the product's stock.
    /// </summary>
    public decimal SinLote => Math.Max(0, Producto.Stock - Lotes.Sum(l => l.Cantidad));
}
