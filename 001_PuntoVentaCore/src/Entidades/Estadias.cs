namespace PuntoVenta.Core.Entidades;

public static class EstadoEstadia
{
    /// <summary>Reservada: el huésped aún no ingresa.</summary>
    public const string Reservada = "reservada";
    /// <summary>El huésped ya está adentro.</summary>
    public const string Activa = "activa";
    /// <summary>Se fue y se cobró. Fin de la estadía.</summary>
    public const string Cerrada = "cerrada";
    /// <summary>Nunca vino o se arrepintió.</summary>
    public const string Cancelada = "cancelada";

    /// <summary>
    /// The Activa state is shown as "Hospedado", not "Activa".
    /// </summary>
    public static string Nombre(string estado) => estado switch
    {
        Reservada => "Reservada",
        Activa => "Hospedado",
        Cerrada => "Cerrada",
        Cancelada => "Cancelada",
        _ => estado,
    };
}

/// <summary>
/// Estadía de un huésped en una habitación, con sus consumos; al cerrarla se cobra el alojamiento y lo consumido.
/// </summary>
public class Estadia : EntidadBase
{
    /// <summary>
    /// Running number of the stay; NumeroTexto prints it as "HSP-000007" for 7.
    /// </summary>
    public long Numero { get; set; }
    public long HabitacionId { get; set; }
    public Habitacion? Habitacion { get; set; }
    /// <summary>
    /// Document type code of the guest, "1" by default.
    /// </summary>
    public string HuespedTipoDoc { get; set; } = "1";
    public string HuespedNumDoc { get; set; } = "";
    public string HuespedNombre { get; set; } = "";
    public string? Telefono { get; set; }
    public string? Procedencia { get; set; }
    public int Personas { get; set; } = 1;
    /// <summary>
    /// Planned dates only; IngresoEn and SalidaEn keep the real date and time.
    /// </summary>
    public DateOnly FechaIngresoPrevista { get; set; }
    public DateOnly FechaSalidaPrevista { get; set; }
    /// <summary>
    /// Null until the guest checks in.
    /// </summary>
    public DateTime? IngresoEn { get; set; }
    /// <summary>La fecha/hora real con que se cerró.</summary>
    public DateTime? SalidaEn { get; set; }
    /// <summary>Se copia de la habitación al hospedar y se fija aparte.</summary>
    [Decimales(2)] public decimal TarifaNoche { get; set; }
    public string? Observacion { get; set; }
    public string Estado { get; set; } = EstadoEstadia.Reservada;

    /// <summary>Noches cobradas al cerrar.</summary>
    public int NochesCobradas { get; set; }
    public bool SalidaAlCobrar { get; set; }
    public long UsuarioId { get; set; }

    /// <summary>Consumos mientras se hospeda, todavía sin vender; pasan a ser líneas de la venta al cerrar.</summary>
    public List<EstadiaConsumo> Consumos { get; set; } = [];

    public string NumeroTexto => $"HSP-{Numero:D6}";
}

/// <summary>Consumo cargado a una estadía; al cerrarla pasa a ser una línea de su venta.</summary>
public class EstadiaConsumo : EntidadBase
{
    public long EstadiaId { get; set; }
    public Estadia? Estadia { get; set; }
    public long ProductoId { get; set; }
    public string Descripcion { get; set; } = "";
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(2)] public decimal PrecioUnitario { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }
    /// <summary>
    /// Time the item was charged to the stay, not the time it was billed.
    /// </summary>
    public DateTime Fecha { get; set; }
    /// <summary>Null = aún no se cobra. Queda llena cuando la estadía se factura y este consumo pasa a ser una línea de su venta.</summary>
    public long? VentaId { get; set; }
}
