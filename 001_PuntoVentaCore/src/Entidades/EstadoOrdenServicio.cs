/*
 * Defines the string codes for each phase of a technical service order and maps each code to its
 * display label through one lookup table.
 */
namespace PuntoVenta.Core.Entidades;

/// <summary>Fases posibles de una orden de servicio técnico.</summary>
public static class EstadoOrdenServicio
{
    public const string Recibido = "recibido";
    public const string Diagnostico = "diagnostico";
    public const string EnReparacion = "en_reparacion";
    public const string EsperaRepuesto = "espera_repuesto";
    public const string Listo = "listo";
    public const string Entregado = "entregado";
    public const string Anulado = "anulado";

    public static readonly (string Clave, string Nombre)[] Todos =
    {
        (Recibido, "Recibido"),
        (Diagnostico, "En diagnóstico"),
        (EnReparacion, "En reparación"),
        (EsperaRepuesto, "Espera de repuesto"),
        (Listo, "Listo para entregar"),
        (Entregado, "Entregado"),
        (Anulado, "Anulado"),
    };

    /// <summary>
    /// When no key matches, FirstOrDefault returns a default tuple whose Nombre is null, so an
    /// unknown code comes back unchanged.
    /// </summary>
    public static string Nombre(string estado) =>
        Todos.FirstOrDefault(e => e.Clave == estado).Nombre ?? estado;
}
