namespace PuntoVenta.Core.Entidades;

/// <summary>Usuario que inicia sesión en el sistema.</summary>
public class Usuario : EntidadBase
{
    public string Nombre { get; set; } = "";
    /// <summary>Nombre de acceso; se guarda en la columna "usuario".</summary>
    public string NombreUsuario { get; set; } = "";
    public string HashClave { get; set; } = "";
    /// <summary>Ver RolUsuario.</summary>
    public string Rol { get; set; } = RolUsuario.Cajero;
    public bool Activo { get; set; } = true;
}
