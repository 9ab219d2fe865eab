/*
 * Holds one purchase invoice or receipt from a supplier: its header amounts, its payment terms,
 * and the lists of detail lines and payments. The class only carries data and computes nothing
 * from its members.
 */
namespace PuntoVenta.Core.Entidades;

/// <summary>Factura o boleta de compra a un proveedor.</summary>
public class Compra : EntidadBase
{
    public long ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }
    /// <summary>01 factura / 03 boleta.</summary>
    public string TipoComprobante { get; set; } = "01";
    public string Serie { get; set; } = "";
    public string Numero { get; set; } = "";
    public DateOnly Fecha { get; set; }
    [Decimales(2)] public decimal Subtotal { get; set; }
    [Decimales(2)] public decimal Igv { get; set; }
    [Decimales(2)] public decimal Total { get; set; }
    /// <summary>
    /// MontoPagado, Pagos and EstadoPago are separate values, and nothing in this class derives any
    /// one of them from the others.
    /// </summary>
    [Decimales(2)] public decimal MontoPagado { get; set; }
    /// <summary>Null = al contado.</summary>
    public DateOnly? FechaVencimiento { get; set; }
    /// <summary>
    /// Starts as "pendiente". It is a free string with no constant class of its own.
    /// </summary>
    public string EstadoPago { get; set; } = "pendiente";
    public string? Nota { get; set; }

    public List<CompraDetalle> Detalles { get; set; } = [];
    public List<PagoCompra> Pagos { get; set; } = [];
}
