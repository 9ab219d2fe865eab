namespace PuntoVenta.Core.Entidades;

/// <summary>Estado de una orden de compra a proveedor.</summary>
public static class EstadoOrdenCompra
{
    public const string Pendiente = "pendiente";
    public const string Recibida = "recibida";
    public const string Anulada = "anulada";

    /// <summary>
    /// Any other stored value is returned as is.
    /// </summary>
    public static string Nombre(string estado) => estado switch
    {
        Pendiente => "Pendiente",
        Recibida => "Recibida",
        Anulada => "Anulada",
        _ => estado
    };
}

/// <summary>
/// Solicitud formal de pedido a un proveedor. No genera movimientos ni
/// kardex: es un documento de intento de compra. Al recibir la mercadería
/// se liga aquí la compra generada.
/// </summary>
public class OrdenCompra : EntidadBase
{
    public long Numero { get; set; }
    public long ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }

    public DateOnly Fecha { get; set; }
    public DateOnly? FechaEntrega { get; set; }
    public string? CondicionPago { get; set; }
    public string? Nota { get; set; }
    /// <summary>
    /// Starts pending; it moves to received once goods arrive and a purchase is linked, or to
    /// cancelled.
    /// </summary>
    public string Estado { get; set; } = EstadoOrdenCompra.Pendiente;
    /// <summary>
    /// Order total in cents; since an order creates no stock movement, this is only the intended
    /// amount.
    /// </summary>
    [Decimales(2)] public decimal Total { get; set; }

    /// <summary>Compra generada al recibir; permite rastrear cierre/trazabilidad.</summary>
    public long? CompraId { get; set; }
    public long UsuarioId { get; set; }

    /// <summary>
    /// Six-digit zero padding, e.g. 7 shows as OC-000007.
    /// </summary>
    public string NumeroTexto => $"OC-{Numero:D6}";
    public List<OrdenCompraDetalle> Detalles { get; set; } = new();
}

public class OrdenCompraDetalle : EntidadBase
{
    public long OrdenCompraId { get; set; }
    public OrdenCompra? OrdenCompra { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    [Decimales(3)] public decimal Cantidad { get; set; }
    /// <summary>
    /// Agreed cost per unit, which may differ from the cost later recorded on the purchase.
    /// </summary>
    [Decimales(6)] public decimal CostoUnitario { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }
    public string Descripcion { get; set; } = "";
}
