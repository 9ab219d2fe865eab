/*
 * One payment toward a sale; Venta.Pagos holds several, each with its own medium.
 */
namespace PuntoVenta.Core.Entidades;

public class Pago : EntidadBase
{
    public long VentaId { get; set; }
    public Venta? Venta { get; set; }

    /// <summary>
    /// Defaults to MedioPago.Efectivo.
    /// </summary>
    public string Medio { get; set; } = MedioPago.Efectivo;
    [Decimales(2)] public decimal Monto { get; set; }
    public string? Referencia { get; set; }
}
