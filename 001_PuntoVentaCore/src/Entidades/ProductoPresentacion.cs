namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Presentación de venta de un producto (Unidad, Blíster, Caja) con su precio propio. Factor son
/// las unidades base que contiene.
/// </summary>
public class ProductoPresentacion : EntidadBase
{
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public string Nombre { get; set; } = "";
    [Decimales(3)] public decimal Factor { get; set; } = 1m;
    [Decimales(2)] public decimal Precio { get; set; }
    public string? CodigoBarras { get; set; }
    public string UnidadMedida { get; set; } = Tributos.UnidadMedida.Unidad;
    /// <summary>0 para la presentación más pequeña.</summary>
    public int Orden { get; set; }
}
