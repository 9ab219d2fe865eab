namespace PuntoVenta.Core.Entidades;

/// <summary>Consumo concreto de insumos hecho al terminar una orden (snapshot).</summary>
public class OrdenProduccionInsumo : EntidadBase
{
    public long OrdenProduccionId { get; set; }
    public OrdenProduccion? OrdenProduccion { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    /// <summary>Nombre del insumo al momento (histórico).</summary>
    public string Descripcion { get; set; } = "";
    [Decimales(3)] public decimal Cantidad { get; set; }
    /// <summary>Costo unitario promedio con el que se valorizó el consumo.</summary>
    [Decimales(6)] public decimal CostoUnitario { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }
}
