/*
 * User role names as lowercase strings: cashier, supervisor and administrator.
 */
namespace PuntoVenta.Core.Entidades;

public static class RolUsuario
{
    public const string Cajero = "cajero";
    public const string Supervisor = "supervisor";
    public const string Administrador = "administrador";
}
