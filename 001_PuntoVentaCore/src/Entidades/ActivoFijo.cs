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
