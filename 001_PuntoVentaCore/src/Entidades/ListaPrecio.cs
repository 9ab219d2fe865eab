namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Lista de precios especiales que se asigna a clientes: un precio propio por producto y un
/// descuento general (%) para los productos que no están en la lista.
/// </summary>
public class ListaPrecio : EntidadBase
{
    public string Nombre { get; set; } = "";
    [Decimales(2)] public decimal DescuentoGeneral { get; set; }
    public bool Activa { get; set; } = true;

    public List<ListaPrecioItem> Items { get; set; } = [];
}

public class ListaPrecioItem : EntidadBase
{
    public long ListaPrecioId { get; set; }
    public ListaPrecio? ListaPrecio { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    [Decimales(2)] public decimal Precio { get; set; }     // con IGV incluido
}
