namespace PuntoVenta.Core.Entidades;

public static class EstadoHabitacion
{
    public const string Disponible = "disponible";
    public const string Ocupada = "ocupada";
    public const string Limpieza = "limpieza";
    public const string Mantenimiento = "mantenimiento";

    /// <summary>
    /// Unknown states are shown as their raw code.
    /// </summary>
    public static string Nombre(string estado) => estado switch
    {
        Disponible => "Disponible",
        Ocupada => "Ocupada",
        Limpieza => "En limpieza",
        Mantenimiento => "Mantenimiento",
        _ => estado,
    };
}

public class Habitacion : EntidadBase
{
    public string Numero { get; set; } = "";
    /// <summary>Tipo de habitación (Simple, Doble, Suite, Familiar, Dormitorio).</summary>
    public string Tipo { get; set; } = "Simple";
    public int Piso { get; set; } = 1;
    public int Capacidad { get; set; } = 1;
    /// <summary>Tarifa de listado; se copia a la estadía al hospedar, que puede acordar otra.</summary>
    [Decimales(2)] public decimal TarifaNoche { get; set; }
    /// <summary>
    /// One of the EstadoHabitacion codes; a new room starts Disponible.
    /// </summary>
    public string Estado { get; set; } = EstadoHabitacion.Disponible;
    public string? Descripcion { get; set; }
    public bool Activa { get; set; } = true;
}
