/*
 * String values for a session's open or closed state, stored lowercase.
 */
namespace PuntoVenta.Core.Entidades;

public static class EstadoCajaSesion
{
    public const string Abierta = "abierta";
    public const string Cerrada = "cerrada";
}
