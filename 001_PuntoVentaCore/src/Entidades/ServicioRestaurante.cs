/*
 * Models restaurant service. String code sets with display labels cover the service type, the
 * order state and each dish's kitchen state, alongside tables, orders and order lines. An order
 * (Comanda) optionally points to a table and holds its lines. Each line carries its round and its
 * own kitchen state, separate from the order's state. The order's Lugar text shows the table's
 * name, or the service-type label from TipoServicioRestaurante when there is no table.
 */
namespace PuntoVenta.Core.Entidades;

public static class TipoServicioRestaurante
{
    public const string Mesa = "mesa";
    public const string Llevar = "llevar";
    public const string Delivery = "delivery";

    /// <summary>
    /// Codes outside the three constants fall to the discard arm and come back as given, the same
    /// pattern the other Nombre switches below follow.
    /// </summary>
    public static string Nombre(string tipo) => tipo switch
    {
        Mesa => "Mesa",
        Llevar => "Para llevar",
        Delivery => "Delivery",
        _ => tipo
    };
}

public static class EstadoComanda
{
    public const string Abierta = "abierta";
    public const string Precuenta = "precuenta";
    public const string Cobrada = "cobrada";
    public const string Anulada = "anulada";

    public static string Nombre(string estado) => estado switch
    {
        Abierta => "Abierta",
        Precuenta => "Precuenta",
        Cobrada => "Cobrada",
        Anulada => "Anulada",
        _ => estado
    };
}

public static class EstadoPlato
{
    public const string Pendiente = "pendiente";
    public const string EnCocina = "en_cocina";
    public const string Listo = "listo";
    public const string Servido = "servido";
    public const string Anulado = "anulado";

    /// <summary>
    /// Pendiente is shown as "Por enviar", naming a line not yet sent to the kitchen rather than
    /// echoing the code.
    /// </summary>
    public static string Nombre(string estado) => estado switch
    {
        Pendiente => "Por enviar",
        EnCocina => "En cocina",
        Listo => "Listo",
        Servido => "Servido",
        Anulado => "Anulado",
        _ => estado
    };
}

/// <summary>Mesa física del local, ordenada en planos por área.</summary>
public class MesaRestaurante : EntidadBase
{
    public string Nombre { get; set; } = "";
    public string Area { get; set; } = "Salón";
    public int Capacidad { get; set; } = 4;
    public int Orden { get; set; }
    public bool Activa { get; set; } = true;
}

/// <summary>
/// Cuenta abierta de un salón: mesa con consumo, llevar o delivery.
/// Cada plato (<see cref="ComandaDetalle"/>) lleva su ronda y su estado de cocina.
/// </summary>
public class Comanda : EntidadBase
{
    public long Numero { get; set; }
    /// <summary>
    /// Nullable so an order can exist without a table. Lugar branches on this value, not on the
    /// Mesa navigation property.
    /// </summary>
    public long? MesaId { get; set; }
    public MesaRestaurante? Mesa { get; set; }
    /// <summary>
    /// Defaults to mesa. Lugar uses this label only when MesaId is null.
    /// </summary>
    public string TipoServicio { get; set; } = TipoServicioRestaurante.Mesa;
    public string Estado { get; set; } = EstadoComanda.Abierta;
    public int Personas { get; set; } = 1;
    public DateTime AbiertaEn { get; set; }
    public DateTime? CerradaEn { get; set; }
    public long MozoId { get; set; }
    public Usuario? Mozo { get; set; }

    /// <summary>Para llevar/delivery: quién y a dónde.</summary>
    public string? ClienteNombre { get; set; }
    public string? Telefono { get; set; }
    public string? Direccion { get; set; }
    public string? Observacion { get; set; }

    [Decimales(2)] public decimal Total { get; set; }
    /// <summary>Venta emitida al cobrar.</summary>
    public long? VentaId { get; set; }
    public string? MotivoAnulacion { get; set; }

    public List<ComandaDetalle> Detalles { get; set; } = new();

    /// <summary>
    /// Numero is zero-padded to six digits, so 42 renders as CMD-000042.
    /// </summary>
    public string NumeroTexto => $"CMD-{Numero:D6}";

    /// <summary>Línea corta para grillas/bandejas: mesa o tipo de servicio + nombre.</summary>
    public string Lugar => MesaId.HasValue ? (Mesa?.Nombre ?? "Mesa")
        : TipoServicioRestaurante.Nombre(TipoServicio) +
          (string.IsNullOrWhiteSpace(ClienteNombre) ? "" : " · " + ClienteNombre);
}

public class ComandaDetalle : EntidadBase
{
    public long ComandaId { get; set; }
    public Comanda? Comanda { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    /// <summary>Nombre al momento del pedido (el producto puede cambiar de nombre).</summary>
    public string Descripcion { get; set; } = "";
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(2)] public decimal PrecioUnitario { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }
    public string? Nota { get; set; }

    /// <summary>Ronda en que se pidió el plato (1 = primer pedido).</summary>
    public int Ronda { get; set; }
    /// <summary>
    /// Tracked per line, apart from Comanda.Estado, and starts at Pendiente for each new line.
    /// </summary>
    public string Estado { get; set; } = EstadoPlato.Pendiente;
    public DateTime? EnviadoEn { get; set; }
    public DateTime? ListoEn { get; set; }
    public string? MotivoAnulacion { get; set; }
}
