namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Regla de comisión por producto para el vendedor.
/// Admite porcentaje (% sobre el importe), monto por unidad (S/ fijo por cada U del producto),
/// o ambos. Si la regla tiene UsuarioId, sólo aplica a ese vendedor.
/// </summary>
public class ReglaComision : EntidadBase
{
    /// <summary>
    /// Null means the rule applies to every seller.
    /// </summary>
    public long? UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    /// <summary>
    /// A rule can target a product, a category or neither; Especificidad says which one wins when
    /// several match.
    /// </summary>
    public long? ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public long? CategoriaId { get; set; }
    public Categoria? Categoria { get; set; }
    /// <summary>
    /// Porcentaje and MontoPorUnidad can both be non-zero; a value of zero leaves that part of the
    /// commission out.
    /// </summary>
    [Decimales(2)] public decimal Porcentaje { get; set; }
    [Decimales(2)] public decimal MontoPorUnidad { get; set; }
    public bool Activa { get; set; } = true;

    /// <summary>
    /// How concrete the rule is: a product outweighs a category, which outweighs a seller, so among
    /// matching rules the highest value rules the line.
    /// </summary>
    public int Especificidad => (ProductoId is null ? 0 : 4) + (CategoriaId is null ? 0 : 2) + (UsuarioId is null ? 0 : 1);
}

/// <summary>Pago al vendedor por su comisión sobre un rango de fechas. El egreso de plata queda ligado por <see cref="MovimientoFinancieroId"/>.</summary>
public class LiquidacionComision : EntidadBase
{
    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public DateOnly Desde { get; set; }
    public DateOnly Hasta { get; set; }
    /// <summary>
    /// Sales amount over Desde..Hasta on which Comision was worked out.
    /// </summary>
    [Decimales(2)] public decimal BaseVentas { get; set; }
    [Decimales(2)] public decimal Comision { get; set; }
    [Decimales(2)] public decimal PorcentajeAplicado { get; set; }
    public DateTime PagadaEn { get; set; }
    /// <summary>El egreso en tesorería. Null si solo se registró sin movimiento de plata.</summary>
    public long? MovimientoFinancieroId { get; set; }
    /// <summary>
    /// A voided settlement keeps its row and its MovimientoFinancieroId.
    /// </summary>
    public bool Anulada { get; set; }
    /// <summary>
    /// Id of the user who registered the payment, which can differ from UsuarioId, the seller being
    /// paid.
    /// </summary>
    public long RegistradaPor { get; set; }
}
