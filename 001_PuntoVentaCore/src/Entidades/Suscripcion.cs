namespace PuntoVenta.Core.Entidades;

/// <summary>Plan de cobro recurrente (mensualidad, pensión, membresía).</summary>
public class PlanSuscripcion : EntidadBase
{
    public string Nombre { get; set; } = "";
    public string? Descripcion { get; set; }
    /// <summary>Ver PeriodicidadSuscripcion.</summary>
    public string Periodicidad { get; set; } = PeriodicidadSuscripcion.Mensual;
    [Decimales(2)] public decimal Precio { get; set; }
    public bool Activo { get; set; } = true;
}

/// <summary>
/// Un plan contratado por un cliente. ProximoCobro es el vencimiento del próximo periodo por
/// cobrar.
/// </summary>
public class Suscripcion : EntidadBase
{
    public long ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public long PlanId { get; set; }
    public PlanSuscripcion? Plan { get; set; }
    public DateOnly FechaInicio { get; set; }
    public DateOnly ProximoCobro { get; set; }
    /// <summary>Precio acordado por periodo; por defecto el del plan.</summary>
    [Decimales(2)] public decimal Precio { get; set; }
    /// <summary>Para quién o qué es (alumno, vehículo…), si el cliente tiene varias.</summary>
    public string? Referencia { get; set; }
    public string? Nota { get; set; }
    /// <summary>Grado y sección del alumno, en mayúsculas.</summary>
    public string? Grado { get; set; }
    public string? Seccion { get; set; }
    /// <summary>Ver EstadoSuscripcion.</summary>
    public string Estado { get; set; } = EstadoSuscripcion.Activa;
    public long UsuarioId { get; set; }

    public List<SuscripcionCobro> Cobros { get; set; } = [];
}

/// <summary>Periodo cobrado de una suscripción y la venta que lo cobró.</summary>
public class SuscripcionCobro : EntidadBase
{
    public long SuscripcionId { get; set; }
    public Suscripcion? Suscripcion { get; set; }
    public DateOnly PeriodoDesde { get; set; }
    public DateOnly PeriodoHasta { get; set; }
    [Decimales(2)] public decimal Monto { get; set; }
    public long? VentaId { get; set; }
    public DateTime Fecha { get; set; }
}

public static class EstadoSuscripcion
{
    public const string Activa = "activa";
    public const string Pausada = "pausada";
    public const string Cancelada = "cancelada";

    public static string Nombre(string estado) => estado switch
    {
        Activa => "Activa",
        Pausada => "Pausada",
        Cancelada => "Cancelada",
        _ => estado,
    };
}

public static class PeriodicidadSuscripcion
{
    public const string Mensual = "mensual";
    public const string Bimestral = "bimestral";
    public const string Trimestral = "trimestral";
    public const string Semestral = "semestral";
    public const string Anual = "anual";

    public static readonly (string Codigo, string Nombre, int Meses)[] Todas =
    [
        (Mensual, "Mensual", 1),
        (Bimestral, "Bimestral", 2),
        (Trimestral, "Trimestral", 3),
        (Semestral, "Semestral", 6),
        (Anual, "Anual", 12),
    ];

    /// <summary>Meses que abarca un periodo; un código desconocido cuenta como mensual.</summary>
    public static int Meses(string periodicidad)
    {
        var meses = Todas.FirstOrDefault(x => x.Codigo == periodicidad).Meses;
        return meses > 0 ? meses : 1;
    }

    public static string Nombre(string periodicidad) =>
        Todas.FirstOrDefault(x => x.Codigo == periodicidad).Nombre ?? periodicidad;
}
