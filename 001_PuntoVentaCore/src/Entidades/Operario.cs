namespace PuntoVenta.Core.Entidades;

/// <summary>Persona de planta que opera máquinas y registra el empaque.</summary>
public class Operario : EntidadBase
{
    public string Nombre { get; set; } = "";
    public string? NumDoc { get; set; }
    public string? Cargo { get; set; }
    public string? Telefono { get; set; }
    /// <summary>
    /// Inactive operators are kept so old production and packing records stay linked.
    /// </summary>
    public bool Activo { get; set; } = true;
}
