/*
 * Catalog entry for a product or service, holding its sale prices, stock, SUNAT tax codes,
 * pharmacy data and detraction settings. Every decimal carries a Decimales attribute that fixes
 * its stored scale, which the DbContext requires. Alternate barcodes, sale presentations and kit
 * components are child lists hung off the product.
 */
namespace PuntoVenta.Core.Entidades;

/// <summary>Producto o servicio del catálogo.</summary>
public class Producto : EntidadBase
{
    public string? CodigoBarras { get; set; }
    public string? CodigoInterno { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>Nombre en minúsculas y sin tildes, para la búsqueda.</summary>
    public string NombreNormalizado { get; set; } = "";
    public string? Descripcion { get; set; }
    public string? Imagen { get; set; }
    public long? CategoriaId { get; set; }
    public Categoria? Categoria { get; set; }
    public string? Marca { get; set; }

    /// <summary>Catálogo 03 de la SUNAT: NIU unidad, KGM kilogramo, ZZ servicio.</summary>
    public string UnidadMedida { get; set; } = Tributos.UnidadMedida.Unidad;
    /// <summary>Catálogo 07: "10" gravado, "20" exonerado, "30" inafecto.</summary>
    public string AfectacionIgv { get; set; } = "10";

    [Decimales(2)] public decimal PrecioVenta { get; set; }       // con IGV incluido
    /// <summary>
    /// Both wholesale fields are nullable, so a product can have no wholesale price at all rather
    /// than a zero one.
    /// </summary>
    [Decimales(2)] public decimal? PrecioMayoreo { get; set; }
    [Decimales(3)] public decimal? CantidadMayoreo { get; set; }
    /// <summary>
    /// Six decimals against the two of the prices, so a unit cost such as 0.333333 is stored
    /// without rounding to 0.33.
    /// </summary>
    [Decimales(6)] public decimal CostoPromedio { get; set; }
    /// <summary>
    /// Three decimals allow weighed quantities such as 1.250 kg. This is the total; the main
    /// store's share is Stock minus the StockAlmacen rows for this product.
    /// </summary>
    [Decimales(3)] public decimal Stock { get; set; }
    [Decimales(3)] public decimal StockMinimo { get; set; }

    public bool ControlaStock { get; set; } = true;
    public bool EsPesable { get; set; }
    public bool EsVarios { get; set; }
    public bool EsBolsaIcbper { get; set; }
    public bool EsKit { get; set; }
    public bool Activo { get; set; } = true;

    // Farmacia
    public bool UsaLote { get; set; }
    /// <summary>"lote" cuando UsaLote, si no "cantidad".</summary>
    public string Seguimiento { get; set; } = "cantidad";
    /// <summary>
    /// These fields carry the same names as the CatalogoDigemid columns, so an imported catalog row
    /// can fill them.
    /// </summary>
    public string? CodigoDigemid { get; set; }
    public string? PrincipioActivo { get; set; }
    public string? Concentracion { get; set; }
    public string? FormaFarmaceutica { get; set; }
    public string? Presentacion { get; set; }
    public string? Laboratorio { get; set; }
    public string? RegistroSanitario { get; set; }
    public DateOnly? VencimientoRegistroSanitario { get; set; }
    public string? TitularRegistro { get; set; }
    public string? PaisFabricacion { get; set; }
    public string? EmpresaVinculada { get; set; }
    public string? CodigoOppf { get; set; }
    public string? MedicamentoDigemid { get; set; }
    public DateTime? ActualizadoDigemidEn { get; set; }
    /// <summary>libre | receta | receta_retenida (ver CondicionVenta).</summary>
    public string CondicionVenta { get; set; } = "libre";
    public bool EsMedicamento { get; set; }
    public bool EsGenerico { get; set; }
    public bool EsPsicotropico { get; set; }
    public bool SustanciaControlada { get; set; }
    /// <summary>
    /// Milligrams with three decimals, for example 0.125.
    /// </summary>
    [Decimales(3)] public decimal SustanciaFiscalizadaMg { get; set; }
    public bool ReportarDigemid { get; set; }
    public bool RequiereCadenaFrio { get; set; }
    /// <summary>
    /// Nullable, so a product with no cold-chain limits stores no temperature instead of 0.00.
    /// </summary>
    [Decimales(2)] public decimal? TemperaturaMinima { get; set; }
    [Decimales(2)] public decimal? TemperaturaMaxima { get; set; }
    public string? PartidaArancelaria { get; set; }

    // Detracciones (SPOT)
    public bool SujetoDetraccion { get; set; }
    public string? DetraccionCodigo { get; set; }
    /// <summary>Porcentaje, p. ej. 12.00.</summary>
    [Decimales(2)] public decimal DetraccionTasa { get; set; }

    /// <summary>
    /// A Codigos entry with Factor 6 scans as six units; a Presentaciones entry with Factor 10 is
    /// priced as ten base units.
    /// </summary>
    public List<ProductoCodigo> Codigos { get; set; } = [];
    public List<ProductoPresentacion> Presentaciones { get; set; } = [];
    /// <summary>Componentes cuando el producto es un kit.</summary>
    public List<KitComponente> Componentes { get; set; } = [];
}
