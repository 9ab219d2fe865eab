/*
 * Supplier identified by RUC, with contact data and credit terms; Gasto refers to it through
 * ProveedorId.
 */
namespace PuntoVenta.Core.Entidades;

public class Proveedor : EntidadBase
{
    public string Ruc { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? Contacto { get; set; }
    /// <summary>0 = al contado.</summary>
    public int DiasCredito { get; set; }
    /// <summary>
    /// New suppliers start active.
    /// </summary>
    public bool Activo { get; set; } = true;
}
