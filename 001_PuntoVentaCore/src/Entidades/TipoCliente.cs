namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Segmento de clientes (Mayorista, Minorista, VIP).
/// </summary>
public class TipoCliente : EntidadBase
{
    /// <summary>
    /// Display name of the segment.
    /// </summary>
    public string Nombre { get; set; } = "";
    public string? Descripcion { get; set; }
    /// <summary>
    /// Inactive segments are kept rather than deleted, so existing references still resolve.
    /// </summary>
    public bool Activo { get; set; } = true;
}
