namespace PuntoVenta.Core.Entidades;

/// <summary>Estados del contrato; "Por vencer" y "Vencido" se calculan con la fecha de fin.</summary>
public static class EstadoContrato
{
    public const string Vigente = "vigente";
    public const string Resuelto = "resuelto";

    /// <summary>Resuelto / Vencido / Por vencer / Vigente, según el estado y la fecha de fin.</summary>
    public static string Mostrar(Contrato c, DateOnly hoy)
    {
        // A resolved contract shows as resolved whatever its dates, so this check has to stay
        // first.
        if (c.Estado == Resuelto) return "Resuelto";
        // With no end date the comparisons are false, so an open-ended contract always shows as in
        // force.
        if (c.FechaFin < hoy) return "Vencido";
        // With DiasAviso 30 and today 1 March, an end date up to 31 March shows as about to
        // expire; the end date itself counts.
        if (c.FechaFin <= hoy.AddDays(c.DiasAviso)) return "Por vencer";
        return "Vigente";
    }
}

/// <summary>Periodicidad de los pagos pactados en el contrato.</summary>
public static class PeriodicidadContrato
{
    /// <summary>
    /// Months between payments; a single payment uses 0, meaning no repetition.
    /// </summary>
    public static readonly (string Codigo, string Texto, int Meses)[] Todas =
    {
        ("unico", "Pago único", 0),
        ("mensual", "Mensual", 1),
        ("bimestral", "Bimestral", 2),
        ("trimestral", "Trimestral", 3),
        ("semestral", "Semestral", 6),
        ("anual", "Anual", 12)
    };

    /// <summary>
    /// An unknown key returns itself, because the default tuple has a null name.
    /// </summary>
    public static string Nombre(string p) =>
        Todas.FirstOrDefault(t => t.Codigo == p).Texto ?? p;
}

/// <summary>
/// Contrato con un cliente/empresa: plazo, monto pactado y periodicidad de
/// pago, para avisar de renovaciones antes de que venzan.
/// </summary>
public class Contrato : EntidadBase
{
    public long Numero { get; set; }

    /// <summary>Cliente del sistema (si lo está). Si no, va el nombre libre.</summary>
    public long? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public string? ClienteNumDoc { get; set; }
    /// <summary>Congelado para que se conserve aunque cambie el cliente.</summary>
    public string ClienteNombre { get; set; } = "";

    public string Objeto { get; set; } = "";
    public DateOnly FechaFirma { get; set; }
    public DateOnly FechaInicio { get; set; }
    /// <summary>
    /// Null means no fixed term: it never shows as expired or as about to expire.
    /// </summary>
    public DateOnly? FechaFin { get; set; }

    [Decimales(2)] public decimal Monto { get; set; }
    public string Periodicidad { get; set; } = "mensual";
    public string? Condiciones { get; set; }
    public string? Garantia { get; set; }

    /// <summary>Hasta cuántos días antes de vencer se avisa para renovar.</summary>
    public int DiasAviso { get; set; } = 30;
    public bool RenovacionAutomatica { get; set; }
    public string? RutaArchivo { get; set; }

    public string Estado { get; set; } = EstadoContrato.Vigente;
    public DateOnly? FechaResolucion { get; set; }
    public string? MotivoResolucion { get; set; }

    /// <summary>Oportunidad de venta que originó el contrato, si viene de una.</summary>
    public long? OportunidadId { get; set; }
    public long UsuarioId { get; set; }

    public string NumeroTexto => $"CT-{Numero:D5}";
}
