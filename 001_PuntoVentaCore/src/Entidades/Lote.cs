namespace PuntoVenta.Core.Entidades;

/// <summary>Lote de un producto con su vencimiento y el saldo que queda de él.</summary>
public class Lote : EntidadBase
{
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public string Numero { get; set; } = "";
    public DateOnly Vencimiento { get; set; }
    [Decimales(3)] public decimal Cantidad { get; set; }
}
