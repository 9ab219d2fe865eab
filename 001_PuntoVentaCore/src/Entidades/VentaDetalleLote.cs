namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Cuánto de una línea de venta salió de cada lote. Devuelto es lo que volvió a ese lote por notas
/// de crédito.
/// </summary>
public class VentaDetalleLote : EntidadBase
{
    public long VentaDetalleId { get; set; }
    public VentaDetalle? VentaDetalle { get; set; }
    public long LoteId { get; set; }
    public Lote? Lote { get; set; }
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(3)] public decimal Devuelto { get; set; }
}
