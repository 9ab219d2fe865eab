namespace PuntoVenta.Core.Entidades;

/// <summary>Estados de una unidad con número de serie/IMEI.</summary>
public static class EstadoSerie
{
    public const string Disponible = "disponible";
    public const string Vendida = "vendida";
    public const string Devuelta = "devuelta";

    /// <summary>
    /// Unknown states fall through unchanged, so an unexpected stored value still shows instead of
    /// failing.
    /// </summary>
    public static string Nombre(string e) => e switch
    {
        Disponible => "Disponible",
        Vendida => "Vendida",
        Devuelta => "Devuelta al proveedor",
        _ => e
    };
}

/// <summary>
/// Una unidad física identificada por su serie/IMEI, con su ingreso y,
/// si ya se vendió, la venta que la retiró.
/// </summary>
public class ProductoSerie : EntidadBase
{
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    /// <summary>
    /// The serial or IMEI text that identifies the unit.
    /// </summary>
    public string Numero { get; set; } = "";
    public DateOnly FechaIngreso { get; set; }
    /// <summary>Compra de entrada; nula si la unidad se registró por otra vía.</summary>
    public long? CompraId { get; set; }

    /// <summary>
    /// VentaId, VentaDetalleId and FechaVenta describe the sale that took the unit out and are only
    /// expected while the state is sold.
    /// </summary>
    public string Estado { get; set; } = EstadoSerie.Disponible;
    public long? VentaId { get; set; }
    public long? VentaDetalleId { get; set; }
    public DateTime? FechaVenta { get; set; }

    /// <summary>Devolución al proveedor que la retiró, si fue devuelta.</summary>
    public long? DevolucionProveedorId { get; set; }
    public string? Nota { get; set; }
}
