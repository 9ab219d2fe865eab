namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Movimiento del kardex valorizado. Cantidad positiva ingresa stock,
/// negativa lo descuenta. El sistema valoriza cada movimiento al costo
/// promedio ponderado y deja el saldo resultante en SaldoCantidad/SaldoCosto.
/// </summary>
public class Kardex : EntidadBase
{
    // Tipos de movimiento manual de almacén (MovimientoAlmacen.Tipo) y el tipo con que el kardex
    // asienta esos movimientos.
    public const string Ingreso = "ingreso";
    public const string Salida = "salida";
    public const string Ajuste = "ajuste";

    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    public DateTime Fecha { get; set; }
    /// <summary>compra | venta | ajuste | inicial | devolucion_compra |
    /// devolucion_cliente | compra_anulada | venta_anulada | nc_compra | nc_venta</summary>
    public string Tipo { get; set; } = "ajuste";

    /// <summary>
    /// The sign carries the direction: 5 adds five units, -5 removes five. No separate in/out flag
    /// exists.
    /// </summary>
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(6)] public decimal CostoUnitario { get; set; }
    /// <summary>
    /// These are running balances after this movement, so movements for a product must be applied
    /// in date order for them to stay consistent.
    /// </summary>
    [Decimales(3)] public decimal SaldoCantidad { get; set; }
    [Decimales(6)] public decimal SaldoCosto { get; set; }

    /// <summary>Comprobante u otro documento origen del movimiento.</summary>
    public string? ReferenciaTipo { get; set; }
    public long? ReferenciaId { get; set; }
}
