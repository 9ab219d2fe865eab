namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Devolución de mercadería al proveedor. Descarga el stock y se valoriza
/// al costo promedio ponderado, igual que una venta. Ligada opcionalmente
/// a la compra que la origina, para trazabilidad.
/// </summary>
public class DevolucionProveedor : EntidadBase
{
    public long Numero { get; set; }
    public long ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }
    public long? CompraId { get; set; }
    public Compra? Compra { get; set; }
    public DateTime Fecha { get; set; }

    public string Motivo { get; set; } = "";
    /// <summary>NC que el proveedor emitió a cambio, si la tomó.</summary>
    public string? NotaCreditoProveedor { get; set; }
    /// <summary>
    /// Sum of the line amounts, valued at weighted average cost, not the original purchase price.
    /// </summary>
    [Decimales(2)] public decimal Total { get; set; }
    public long UsuarioId { get; set; }

    /// <summary>
    /// Zero-padded to six digits: number 42 shows as DP-000042; numbers beyond six digits are shown
    /// in full.
    /// </summary>
    public string NumeroTexto => $"DP-{Numero:D6}";
    public List<DevolucionProveedorDetalle> Detalles { get; set; } = new();
}

public class DevolucionProveedorDetalle : EntidadBase
{
    public long DevolucionProveedorId { get; set; }
    public DevolucionProveedor? DevolucionProveedor { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    [Decimales(3)] public decimal Cantidad { get; set; }
    /// <summary>
    /// Average cost at the moment of the return, kept so the value does not change when later
    /// movements move the average.
    /// </summary>
    [Decimales(6)] public decimal CostoUnitario { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }
    public long? LoteId { get; set; }
    public Lote? Lote { get; set; }
    /// <summary>
    /// Item name copied onto the line so the document keeps the text it was issued with.
    /// </summary>
    public string Descripcion { get; set; } = "";
}
