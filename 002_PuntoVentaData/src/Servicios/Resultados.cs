namespace PuntoVenta.Data.Servicios;

/// <summary>Fila del listado de series de un producto.</summary>
public sealed record FilaSerie(
    long Id, long ProductoId, string Producto, string Numero, string Estado,
    DateOnly FechaIngreso, string? Venta, DateTime? FechaVenta, string? Nota);

/// <summary>
/// Una línea de devolución a proveedor: producto, cantidad y opcionalmente el costo
/// unitario original y el lote de origen.
/// </summary>
public sealed record LineaDevolucionProveedor(
    long ProductoId,
    decimal Cantidad,
    decimal? CostoUnitario = null,
    long? LoteId = null);

// ═══════ Kardex valorizado ═══════

/// <summary>
/// Una fila del kardex valorizado: producto, saldo inicial (cantidad + importe),
/// entradas (cantidad + importe), salidas (cantidad + importe), y saldo final
/// (cantidad + importe). El costo promedio se obtiene del saldo final.
/// </summary>
public sealed record FilaKardexValorizado(
    long ProductoId, string Codigo, string Producto, string Unidad,
    decimal InicialCantidad, decimal InicialValor,
    decimal EntradasCantidad, decimal EntradasValor,
    decimal SalidasCantidad, decimal SalidasValor,
    decimal FinalCantidad, decimal FinalValor)
{
    /// <summary>
    /// Zero closing quantity yields 0 rather than dividing by zero. Otherwise the average is
    /// closing value over closing quantity, rounded to four decimals with banker's rounding (the
    /// Math.Round default): 100.00 / 3 gives 33.3333. A negative closing balance still divides, so
    /// the sign carries through.
    /// </summary>
    public decimal CostoPromedio => FinalCantidad == 0 ? 0 : Math.Round(FinalValor / FinalCantidad, 4);
}
