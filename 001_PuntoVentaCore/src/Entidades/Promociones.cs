namespace PuntoVenta.Core.Entidades;

/// <summary>Descuento por producto o por categoría dentro de un rango de fechas. Si los dos son null es un descuento general sobre todo lo vendido.</summary>
public class PromocionDescuento : EntidadBase
{
    public string Nombre { get; set; } = "";
    public long? ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public long? CategoriaId { get; set; }
    public Categoria? Categoria { get; set; }
    /// <summary>
    /// Percentage off, for example 15 for 15%, not 0.15.
    /// </summary>
    [Decimales(2)] public decimal Porcentaje { get; set; }
    /// <summary>
    /// Desde and Hasta are dates without time; the promotion covers both end days.
    /// </summary>
    public DateOnly Desde { get; set; }
    public DateOnly Hasta { get; set; }

    /// <summary>Si es true la promo sólo aplica cuando hay un cliente real en la venta.</summary>
    public bool SoloClientes { get; set; }
    public bool Activa { get; set; } = true;
}

/// <summary>Bono por producto o categoría: se acredita al vendedor según los puntos por unidad.</summary>
public class ReglaBono : EntidadBase
{
    /// <summary>
    /// As with promotions, a rule can target a product or a category.
    /// </summary>
    public long? ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public long? CategoriaId { get; set; }
    public Categoria? Categoria { get; set; }
    /// <summary>
    /// Decimal points per unit: 0.5 points on 4 units gives 2 points.
    /// </summary>
    [Decimales(2)] public decimal PuntosPorUnidad { get; set; }
    public bool Activa { get; set; } = true;
}

/// <summary>Canje de bonos por plata: el egreso queda ligado a la liquidación.</summary>
public class LiquidacionBono : EntidadBase
{
    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public DateOnly Desde { get; set; }
    public DateOnly Hasta { get; set; }
    /// <summary>
    /// Total points settled for the period; Monto is what was paid out for them.
    /// </summary>
    [Decimales(2)] public decimal Puntos { get; set; }
    [Decimales(2)] public decimal Monto { get; set; }
    public DateTime PagadaEn { get; set; }
    /// <summary>
    /// Null when the settlement was recorded without a treasury movement.
    /// </summary>
    public long? MovimientoFinancieroId { get; set; }
    /// <summary>
    /// Id of the user who registered the settlement, separate from UsuarioId, the seller paid.
    /// </summary>
    public long RegistradaPor { get; set; }
}
