namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Etapas del embudo de venta. Las etapas finales (Ganada/Perdida) cierran
/// la oportunidad.
/// </summary>
public static class EtapaOportunidad
{
    public const string Prospecto = "prospecto";
    public const string Contactado = "contactado";
    public const string Cotizado = "cotizado";
    public const string Negociacion = "negociacion";
    public const string Ganada = "ganada";
    public const string Perdida = "perdida";

    /// <summary>
    /// Each stage carries its default closing probability, so moving a stage can reset
    /// Probabilidad; Ganada is 100 and Perdida 0.
    /// </summary>
    public static readonly (string Codigo, string Nombre, int Probabilidad)[] Todas =
    {
        (Prospecto, "Prospecto", 10),
        (Contactado, "Contactado", 25),
        (Cotizado, "Cotizado", 50),
        (Negociacion, "Negociación", 75),
        (Ganada, "Ganada", 100),
        (Perdida, "Perdida", 0)
    };

    /// <summary>
    /// FirstOrDefault yields a default tuple whose Nombre is null for an unknown key, so the key
    /// itself is shown.
    /// </summary>
    public static string Nombre(string e) =>
        Todas.FirstOrDefault(t => t.Codigo == e).Nombre ?? e;

    /// <summary>Una oportunidad cerrada (ganada/perdida) ya no admite etapas.</summary>
    public static bool Abierta(string e) => e is not (Ganada or Perdida);
}

/// <summary>Clase de interacción registrada en el seguimiento.</summary>
public static class TipoActividad
{
    /// <summary>
    /// Fixed list of activity types offered for follow-up entries.
    /// </summary>
    public static readonly string[] Todos =
        { "Llamada", "WhatsApp", "Visita", "Correo", "Reunión", "Nota" };
}

public class OportunidadVenta : EntidadBase
{
    public long Numero { get; set; }
    public DateOnly Fecha { get; set; }

    /// <summary>
    /// Null while the lead is still a prospect; ClienteNombre then holds the name.
    /// </summary>
    public long? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    /// <summary>Nombre del prospecto cuando todavía no es cliente.</summary>
    public string ClienteNombre { get; set; } = "";
    public string? Contacto { get; set; }
    public string? Telefono { get; set; }

    public string Titulo { get; set; } = "";
    public string? Descripcion { get; set; }
    /// <summary>Etapa actual del embudo (clave de EtapaOportunidad).</summary>
    public string Etapa { get; set; } = EtapaOportunidad.Prospecto;

    /// <summary>Monto estimado del potencial de venta.</summary>
    [Decimales(2)] public decimal MontoEstimado { get; set; }
    /// <summary>% de cierre según la etapa (ponderado del embudo).</summary>
    public int Probabilidad { get; set; }
    public DateOnly? FechaCierreEstimada { get; set; }
    public DateOnly? FechaCierre { get; set; }

    /// <summary>Cómo llegó el lead: llamada, web, referido, visita, etc.</summary>
    public string? Origen { get; set; }
    public string? MotivoPerdida { get; set; }

    /// <summary>Cotización generada a partir de la oportunidad, si existe.</summary>
    public long? CotizacionId { get; set; }
    public long ResponsableId { get; set; }
    public Usuario? Responsable { get; set; }

    /// <summary>
    /// Five-digit padding: 12 shows as OP-00012, which can look like a production order number, so
    /// context is needed to tell them apart.
    /// </summary>
    public string NumeroTexto => $"OP-{Numero:D5}";
    /// <summary>Valor del potencial ponderado por la probabilidad.</summary>
    public decimal MontoPonderado => Math.Round(MontoEstimado * Probabilidad / 100m, 2);
    public List<ActividadOportunidad> Actividades { get; set; } = new();
}

/// <summary>Historia de seguimiento: cada contacto con el prospecto/cliente.</summary>
public class ActividadOportunidad : EntidadBase
{
    public long OportunidadId { get; set; }
    public OportunidadVenta? Oportunidad { get; set; }

    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = "Nota";
    public string Nota { get; set; } = "";
    /// <summary>Fecha de la próxima tarea/contacto.</summary>
    public DateOnly? ProximaAccion { get; set; }
    public long UsuarioId { get; set; }
}
