namespace PuntoVenta.Core.Entidades;

/// <summary>Producto que forma parte de un kit, con la cantidad que lleva cada kit.</summary>
public class KitComponente : EntidadBase
{
    public long KitId { get; set; }
    public Producto? Kit { get; set; }
    public long ComponenteId { get; set; }
    public Producto? Componente { get; set; }
    [Decimales(3)] public decimal Cantidad { get; set; }
}
