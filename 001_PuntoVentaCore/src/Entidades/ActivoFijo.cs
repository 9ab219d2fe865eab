namespace PuntoVenta.Core.Entidades;

/// <summary>Catálogo SUNAT de categorías de activo fijo (tablas T10/T11 + costumbre para las tasas).</summary>
public static class CategoriaActivoFijo
{
    /// <summary>
    /// Entries are matched by exact Categoria text, so renaming one changes which rate TasaSugerida
    /// finds for rows already saved under the old name.
    /// </summary>
    public static readonly (string Categoria, decimal TasaAnual)[] Todas =
    [
        ("Edificios y construcciones", 5m),
        ("Vehículos de transporte terrestre", 20m),
        ("Maquinaria y equipo", 10m),
        ("Equipos de procesamiento de datos (cómputo)", 25m),
        ("Muebles y enseres", 10m),
        ("Otros bienes del activo fijo", 10m),
    ];

    public static decimal TasaSugerida(string categoria)
    {
        // If nothing matches, FirstOrDefault returns the default tuple, whose TasaAnual is 0.
        var tasa = Todas.FirstOrDefault(c => c.Categoria == categoria).TasaAnual;
        // An unknown category, or one listed with rate 0, falls back to 10 (percent per year).
        return tasa > 0 ? tasa : 10m;
    }
}

public static class EstadoActivoFijo
{
    public const string EnUso = "en_uso";
    public const string DadoDeBaja = "baja";

    /// <summary>
    /// Any value other than DadoDeBaja, including null or an unknown code, is shown as "En uso".
    /// </summary>
    public static string Nombre(string e) => e == DadoDeBaja ? "Dado de baja" : "En uso";
}

/// <summary>
/// Bien del activo fijo que se deprecia en línea recta desde el mes siguiente a FechaInicioUso.
/// </summary>
public class ActivoFijo : EntidadBase
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    /// <summary>Una de CategoriaActivoFijo.Todas, o texto libre.</summary>
    public string Categoria { get; set; } = "";
    public string? Marca { get; set; }
    public string? Modelo { get; set; }
    public string? Serie { get; set; }
    public DateOnly FechaAdquisicion { get; set; }
    public DateOnly FechaInicioUso { get; set; }
    /// <summary>Costo sin IGV.</summary>
    [Decimales(2)] public decimal Costo { get; set; }
    /// <summary>Porcentaje anual.</summary>
    [Decimales(2)] public decimal TasaDepreciacion { get; set; }
    public long? ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }
    public string? Comprobante { get; set; }
    /// <summary>Egreso de tesorería con que se pagó, si se registró.</summary>
    public long? MovimientoFinancieroId { get; set; }
    public string? Ubicacion { get; set; }
    public string? Responsable { get; set; }
    /// <summary>Ver EstadoActivoFijo.</summary>
    public string Estado { get; set; } = EstadoActivoFijo.EnUso;
    public DateOnly? FechaBaja { get; set; }
    public string? MotivoBaja { get; set; }
}
