namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Código de barras alternativo de un producto. Factor es la cantidad que representa: un código de
/// pack de 6 tiene Factor 6.
/// </summary>
public class ProductoCodigo : EntidadBase
{
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public string Codigo { get; set; } = "";
    [Decimales(3)] public decimal Factor { get; set; } = 1m;
}
