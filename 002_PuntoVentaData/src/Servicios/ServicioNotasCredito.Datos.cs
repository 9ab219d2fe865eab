using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>Una línea de la venta original y cuánto se le puede devolver todavía.</summary>
public sealed record LineaDevolvible(
    long VentaDetalleId,
    long ProductoId,
    string Descripcion,
    decimal CantidadVendida,
    decimal CantidadDevuelta,
    decimal PrecioUnitario,
    decimal Importe)
{
    /// <summary>Lo que se le puede seguir devolviendo.</summary>
    public decimal Disponible => CantidadVendida - CantidadDevuelta;
}

/// <summary>Resultado de emitir la nota de crédito.</summary>
public sealed record NotaCreditoEmitida(
    long ComprobanteId,
    string Serie,
    long Correlativo,
    decimal Total,
    bool VentaAnulada,
    decimal EfectivoDevuelto,
    decimal CreditoRevertido)
{
    /// <summary>
    /// The display number is always derived from Serie and Correlativo, so it cannot drift from the
    /// stored values.
    /// </summary>
    public string Numero => GeneradorTicket.NumeroComprobante(Serie, Correlativo);
}
