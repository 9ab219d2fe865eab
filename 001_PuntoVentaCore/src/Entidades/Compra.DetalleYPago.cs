namespace PuntoVenta.Core.Entidades;

/// <summary>Línea de una compra: ítem comprado, cantidad y costo.</summary>
public class CompraDetalle : EntidadBase
{
    public long CompraId { get; set; }
    public Compra? Compra { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    /// <summary>
    /// Three decimals allows fractional quantities such as weight; the cost keeps six so that
    /// repeated averaging does not drift, while the line amount is stored to cents.
    /// </summary>
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(6)] public decimal CostoUnitario { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }

    /// <summary>Lote creado por esta línea, si el producto maneja lotes.</summary>
    public long? LoteId { get; set; }
    public Lote? Lote { get; set; }
}

/// <summary>Pago/abono realizado a una compra al crédito.</summary>
public class PagoCompra : EntidadBase
{
    public long CompraId { get; set; }
    public Compra? Compra { get; set; }

    public DateTime Fecha { get; set; }
    [Decimales(2)] public decimal Monto { get; set; }
    /// <summary>Medio de pago (por defecto efectivo).</summary>
    public string Medio { get; set; } = "efectivo";
    /// <summary>Sesión de caja; null si el medio no necesitó caja.</summary>
    public long? CajaSesionId { get; set; }
    public string? Referencia { get; set; }
    public long UsuarioId { get; set; }
}
