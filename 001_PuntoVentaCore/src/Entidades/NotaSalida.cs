namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Cotización o pedido. No toca inventario ni caja: cuando el cliente compra, la convierten en venta.
/// Numeración por tipo (cotización y pedido tienen correlativos separados).
/// </summary>
public static class TipoCotizacion
{
    public const string Cotizacion = "cotizacion";
    public const string Pedido = "pedido";

    /// <summary>
    /// Any value other than Pedido, including an unknown one, is treated as a quote.
    /// </summary>
    public static string Nombre(string tipo) => tipo == Pedido ? "Pedido" : "Cotización";

    /// <summary>
    /// The prefix follows the same rule, so an unknown type is numbered as "COT".
    /// </summary>
    public static string Prefijo(string tipo) => tipo == Pedido ? "PED" : "COT";
}

public static class EstadoCotizacion
{
    public const string Abierta = "abierta";
    public const string Vendida = "vendida";
    public const string Anulada = "anulada";

    /// <summary>
    /// Unknown states are shown as their raw code.
    /// </summary>
    public static string Nombre(string estado) => estado switch
    {
        Abierta => "Abierta",
        Vendida => "Vendida",
        Anulada => "Anulada",
        _ => estado,
    };
}

/// <summary>Cotización o pedido. No toca inventario ni caja hasta que se convierte en venta.</summary>
public class Cotizacion : EntidadBase
{
    public string Tipo { get; set; } = TipoCotizacion.Cotizacion;
    /// <summary>
    /// Numbering runs separately per Tipo, so a quote and an order can share the same Numero.
    /// </summary>
    public long Numero { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Null means the quote has no expiry date.
    /// </summary>
    public DateOnly? ValidaHasta { get; set; }
    /// <summary>Entrega planificada. Null si no aplica.</summary>
    public DateTime? FechaEntrega { get; set; }
    public long? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    /// <summary>
    /// The customer's details are copied onto the document, so they still print if ClienteId is
    /// null or the customer changes later.
    /// </summary>
    public string? ClienteNumDoc { get; set; }
    public string? ClienteNombre { get; set; }
    public string? ClienteTelefono { get; set; }
    public string? ClienteDireccion { get; set; }
    [Decimales(2)] public decimal Total { get; set; }
    public string? Nota { get; set; }

    /// <summary>Venta a la que terminó convirtiéndose. Null si no se convirtió.</summary>
    public long? VentaId { get; set; }
    public Venta? Venta { get; set; }

    /// <summary>Tipo de comprobante que se emitirá al convertir: 03 (boleta) o 01 (factura). Pedido/cotización NO emiten comprobante.</summary>
    public string TipoComprobante { get; set; } = "03";
    /// <summary>
    /// Document type code of the customer, copied together with the other customer fields.
    /// </summary>
    public string ClienteTipoDoc { get; set; } = "0";

    public string Estado { get; set; } = EstadoCotizacion.Abierta;
    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }

    /// <summary>
    /// Example: a Pedido with Numero 42 gives "PED-000042"; numbers longer than six digits are
    /// printed whole, not cut.
    /// </summary>
    public string NumeroTexto => $"{TipoCotizacion.Prefijo(Tipo)}-{Numero:000000}";

    public List<CotizacionDetalle> Detalles { get; set; } = [];
}

/// <summary>Ítem de cotización/pedido; se calca del detalle de venta al convertir.</summary>
public class CotizacionDetalle : EntidadBase
{
    public long CotizacionId { get; set; }
    public Cotizacion? Cotizacion { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public string Descripcion { get; set; } = "";
    /// <summary>
    /// Quantity allows three decimals, for goods sold by weight or measure.
    /// </summary>
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(2)] public decimal PrecioUnitario { get; set; }
    /// <summary>
    /// Line amount, normally Cantidad × PrecioUnitario: 2.5 × 4.00 = 10.00.
    /// </summary>
    [Decimales(2)] public decimal Importe { get; set; }
    public string UnidadMedida { get; set; } = "NIU";
}
