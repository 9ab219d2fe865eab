/*
 * Category that a Producto can point to through CategoriaId; it has a name, an optional color and
 * an Orden number.
 */
namespace PuntoVenta.Core.Entidades;

public class Categoria : EntidadBase
{
    public string Nombre { get; set; } = "";
    public string? Color { get; set; }
    public int Orden { get; set; }
}
