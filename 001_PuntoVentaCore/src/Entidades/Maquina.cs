/*
 * Holds the machine states as string codes with their labels, and the machine entity, which stores
 * a state code and gets its readable label from EstadoMaquina.
 */
namespace PuntoVenta.Core.Entidades;

public static class EstadoMaquina
{
    public const string Operativa = "operativa";
    public const string Mantenimiento = "mantenimiento";
    public const string Baja = "baja";

    public static readonly (string Clave, string Etiqueta)[] Todos =
    {
        (Operativa, "Operativa"),
        (Mantenimiento, "En mantenimiento"),
        (Baja, "De baja")
    };

    /// <summary>
    /// An unmatched code yields a default tuple with a null label, so the raw code is returned as
    /// given.
    /// </summary>
    public static string Nombre(string e) =>
        Todos.FirstOrDefault(t => t.Clave == e).Etiqueta ?? e;
}

/// <summary>Máquina o equipo de la planta donde se producen las órdenes.</summary>
public class Maquina : EntidadBase
{
    public string Nombre { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string? Marca { get; set; }
    public string? Serie { get; set; }
    /// <summary>Capacidad/rendimiento nominal.</summary>
    public string? Capacidad { get; set; }
    public string Estado { get; set; } = EstadoMaquina.Operativa;
    public DateOnly? ProximoMantenimiento { get; set; }
    public string? Nota { get; set; }

    /// <summary>
    /// Computed on each read from Estado, so an unrecognised value is shown as itself.
    /// </summary>
    public string EstadoNombre => EstadoMaquina.Nombre(Estado);
}
