namespace PuntoVenta.Core.Entidades;

/// <summary>Fila del catálogo oficial de productos farmacéuticos de DIGEMID, importado del Excel.</summary>
public class CatalogoDigemid : EntidadBase
{
    public string Codigo { get; set; } = "";
    public string NombreComercial { get; set; } = "";
    public string? PrincipioActivo { get; set; }
    public string? Concentracion { get; set; }
    public string? FormaFarmaceutica { get; set; }
    public string? Laboratorio { get; set; }
    public string? Presentacion { get; set; }
    public string? RegistroSanitario { get; set; }
    /// <summary>Situación del registro, p. ej. "Vigente".</summary>
    public string? Estado { get; set; }
    public bool Generico { get; set; }
    public bool RequiereReceta { get; set; }
    public bool SustanciaControlada { get; set; }
    public bool Psicotropico { get; set; }
    public bool CadenaFrio { get; set; }
    public string? Descripcion { get; set; }
    /// <summary>Nombre, principio activo y demás, normalizados para la búsqueda.</summary>
    public string? TextoBusqueda { get; set; }
}

/// <summary>Condición de venta de un producto farmacéutico.</summary>
public static class CondicionVenta
{
    public const string Libre = "libre";
    public const string Receta = "receta";
    public const string RecetaRetenida = "receta_retenida";

    public static readonly (string, string)[] Todas =
    [
        (Libre, "Venta libre"),
        (Receta, "Con receta médica"),
        (RecetaRetenida, "Con receta retenida"),
    ];

    public static string Nombre(string condicion) =>
        Todas.FirstOrDefault(c => c.Item1 == condicion).Item2 ?? condicion;
}
