namespace PuntoVenta.Core.Entidades;

/// <summary>Movimiento de puntos del cliente en el programa de lealtad.</summary>
public class MovimientoPuntos : EntidadBase
{
    public long ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public DateTime Fecha { get; set; }

    /// <summary>+ en compras con el programa activo; − al canjear saldo (o ajuste manual).</summary>
    public int Puntos { get; set; }

    /// <summary>compra | canje | ajuste.</summary>
    public string Tipo { get; set; } = "compra";
    /// <summary>
    /// Set only when the movement comes from a sale.
    /// </summary>
    public long? VentaId { get; set; }
    public string? Detalle { get; set; }
    public long UsuarioId { get; set; }
}

/// <summary>Movimiento de plata del monedero digital del cliente: + al recargar o cargar por compra; − al canjear.</summary>
public class MovimientoMonedero : EntidadBase
{
    public long ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public DateTime Fecha { get; set; }

    /// <summary>+ en recarga o carga por compra; − cuando descuenta en soles.</summary>
    [Decimales(2)] public decimal Monto { get; set; }

    /// <summary>recarga | compra | canje | ajuste.</summary>
    public string Tipo { get; set; } = "recarga";
    public long? VentaId { get; set; }
    public string? Referencia { get; set; }
    public long UsuarioId { get; set; }
}

/// <summary>Tarjeta de regalo con código único. Caduca si tiene <see cref="Vence"/>.</summary>
public class TarjetaRegalo : EntidadBase
{
    /// <summary>
    /// Code the card is redeemed with; it must be unique.
    /// </summary>
    public string Codigo { get; set; } = "";
    [Decimales(2)] public decimal Monto { get; set; }
    /// <summary>Medio de pago con que se cobró la tarjeta.</summary>
    public string MedioPago { get; set; } = "efectivo";
    /// <summary>
    /// Null means the card never expires.
    /// </summary>
    public DateOnly? Vence { get; set; }
    public DateTime EmitidaEn { get; set; }
    public long UsuarioId { get; set; }
    /// <summary>Cliente que la canjeó; null si no se ha usado todavía.</summary>
    public long? CanjeadaPorClienteId { get; set; }
    /// <summary>
    /// Set together with CanjeadaPorClienteId when the card is redeemed.
    /// </summary>
    public DateTime? CanjeadaEn { get; set; }
    /// <summary>Tarjeta anulada: ya no es canjeable.</summary>
    public bool Anulada { get; set; }
}
