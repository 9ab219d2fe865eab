namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Producto en memoria para armar una venta.
/// PrecioVenta, AfectacionIgv y UnidadMedida se CONGELAN al momento de agregar al carrito:
/// — AfectacionIgv guarda el código del catálogo 07 de SUNAT ("10" gravado, "20" exonerado, "30" inafecto).
/// — Stock es el snapshot del stock al momento de agregar. No confiar en este valor como definitivo.
/// Este record INMUTABLE con `with`-expressions refleja "no mutar por stock" en la UI.
/// </summary>
public sealed record ProductoVenta(
    long Id,
    string Codigo,
    string Nombre,
    string UnidadMedida,      // congelada: "NIU"/"KGM"
    string AfectacionIgv,     // congelada: "10"/"20"/"30"
    decimal PrecioVenta,      // congelado
    bool EsPesable,           // congelado
    decimal Stock,            // snapshot
    bool EsBolsaIcbper = false)
{
    /// <summary>Precio de mayoreo; null si el producto no tiene mayoreo configurado.</summary>
    public decimal? PrecioMayoreo { get; init; }

    /// <summary>Cantidad mínima para aplicar precio de mayoreo; null si no hay mayoreo.</summary>
    public decimal? CantidadMayoreo { get; init; }

    /// <summary>false para productos generales/servicios que no controlan inventario.</summary>
    public bool ControlaStock { get; init; } = true;

    /// <summary>Producto especial "varios": línea libre sin stock.</summary>
    public bool EsVarios { get; init; }

    /// <summary>Costo promedio congelado en el snapshot del carrito.</summary>
    public decimal? CostoPromedio { get; init; }

    /// <summary>true si el producto se vende por lote.</summary>
    public bool UsaLote { get; init; }

    /// <summary>Condición de venta; "libre" no requiere receta.</summary>
    public string CondicionVenta { get; init; } = "libre";

    /// <summary>
    /// Only the exact lowercase "libre" counts as free sale; any other value, including null or
    /// "Libre", requires a prescription.
    /// </summary>
    public bool RequiereReceta => CondicionVenta != "libre";

    /// <summary>Factor de la presentación respecto a la unidad base.</summary>
    public decimal Factor { get; init; } = 1m;

    /// <summary>
    /// The numbered properties from here on carry no default, so they stay null, false or zero
    /// unless set with an initializer or `with`.
    /// </summary>
    public long? PresentacionId { get; init; }

    public long? CategoriaId { get; init; }

    /// <summary>
    /// Free text; null means no promotion is attached.
    /// </summary>
    public string? Promocion { get; init; }

    public long? SerieId { get; init; }

    public bool SujetoDetraccion { get; init; }

    public string? DetraccionCodigo { get; init; }

    /// <summary>
    /// Defaults to 0 when not set, even when SujetoDetraccion is true.
    /// </summary>
    public decimal DetraccionTasa { get; init; }
}
