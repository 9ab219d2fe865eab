using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Detalle con montos NORMALIZADOS y congelados (vienen de VentaDetalle, que ya aplica
/// redondeo estándar). Es lo que usan el generador XML y el PDF.
/// </summary>
public class ComprobanteDetalle : EntidadBase
{
    public long ComprobanteId { get; set; }
    public Comprobante? Comprobante { get; set; }

    /// <summary>
    /// These links are nullable. The frozen description and amounts below are what the XML and PDF
    /// use, so the line stays usable even without them.
    /// </summary>
    public long? VentaDetalleId { get; set; }
    public VentaDetalle? VentaDetalle { get; set; }

    public long? ProductoId { get; set; }
    public Producto? Producto { get; set; }

    public string Descripcion { get; set; } = "";
    public string UnidadMedida { get; set; } = Tributos.UnidadMedida.Unidad;

    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(2)] public decimal PrecioUnitario { get; set; }
    /// <summary>
    /// Same 10-decimal scale as VentaDetalle.ValorUnitario, so copying the value loses no digits.
    /// </summary>
    [Decimales(10)] public decimal ValorUnitario { get; set; }
    [Decimales(2)] public decimal ValorVenta { get; set; }
    [Decimales(2)] public decimal Igv { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }

    public string AfectacionIgv { get; set; } = "10";

    // Factor de conversión a unidad base que rigió en la venta (ver comentario en VentaDetalle).
    // Lo consume el XML y la impresión, y es lo que hace posible reconstruir o auditar el
    // comprobante sin depender de si la presentación sigue existiendo o cambió desde entonces.
    [Decimales(3)] public decimal Factor { get; set; } = 1m;
}
