namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Pedido de precios a varios proveedores por una lista de productos. Al adjudicarse a una oferta
/// nace la orden de compra.
/// </summary>
public class SolicitudCotizacionCompra : EntidadBase
{
    public long Numero { get; set; }
    public DateOnly Fecha { get; set; }
    /// <summary>Fecha hasta la que se esperan ofertas.</summary>
    public DateOnly? FechaLimite { get; set; }
    public string? Nota { get; set; }
    /// <summary>Ver EstadoSolicitudCotizacion.</summary>
    public string Estado { get; set; } = EstadoSolicitudCotizacion.Abierta;
    public long? OrdenCompraId { get; set; }
    public OrdenCompra? OrdenCompra { get; set; }
    public long UsuarioId { get; set; }

    public List<SolicitudCotizacionDetalle> Detalles { get; set; } = [];
    public List<OfertaProveedor> Ofertas { get; set; } = [];

    public string NumeroTexto => $"SC-{Numero:D6}";
}

public class SolicitudCotizacionDetalle : EntidadBase
{
    public long SolicitudId { get; set; }
    public SolicitudCotizacionCompra? Solicitud { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public string Descripcion { get; set; } = "";
    [Decimales(3)] public decimal Cantidad { get; set; }
}

/// <summary>Respuesta de un proveedor a una solicitud: un precio por cada línea pedida.</summary>
public class OfertaProveedor : EntidadBase
{
    public long SolicitudId { get; set; }
    public SolicitudCotizacionCompra? Solicitud { get; set; }
    public long ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }
    public int DiasEntrega { get; set; }
    public string? CondicionPago { get; set; }
    public string? Nota { get; set; }
    [Decimales(2)] public decimal Total { get; set; }
    /// <summary>La oferta a la que se adjudicó la solicitud.</summary>
    public bool Elegida { get; set; }

    public List<OfertaProveedorDetalle> Detalles { get; set; } = [];
}

public class OfertaProveedorDetalle : EntidadBase
{
    public long OfertaId { get; set; }
    public OfertaProveedor? Oferta { get; set; }
    public long SolicitudDetalleId { get; set; }
    /// <summary>Precio unitario final (con IGV); 0 = no cotizado.</summary>
    [Decimales(6)] public decimal CostoUnitario { get; set; }
}

public static class EstadoSolicitudCotizacion
{
    public const string Abierta = "abierta";
    public const string Adjudicada = "adjudicada";
    public const string Anulada = "anulada";

    public static string Nombre(string estado) => estado switch
    {
        Abierta => "Abierta",
        Adjudicada => "Adjudicada",
        Anulada => "Anulada",
        _ => estado,
    };
}
