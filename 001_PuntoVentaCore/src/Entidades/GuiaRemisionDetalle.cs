/*
 * One line of goods carried on a guía de remisión, tied to its guide by GuiaRemisionId.
 */
namespace PuntoVenta.Core.Entidades;

/// <summary>Bien trasladado en una guía de remisión.</summary>
public class GuiaRemisionDetalle : EntidadBase
{
    public long GuiaRemisionId { get; set; }
    public GuiaRemision? GuiaRemision { get; set; }
    /// <summary>
    /// ProductoId is nullable, so a line can name goods outside the catalog; Codigo and Descripcion
    /// are stored on the line itself.
    /// </summary>
    public long? ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string UnidadMedida { get; set; } = Tributos.UnidadMedida.Unidad;
    [Decimales(3)] public decimal Cantidad { get; set; }
}
