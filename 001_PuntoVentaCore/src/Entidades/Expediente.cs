namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Documento recibido en mesa de partes. Numero se reinicia cada Anio; Movimientos guarda cada
/// paso por las áreas.
/// </summary>
public class Expediente : EntidadBase
{
    public int Anio { get; set; }
    public long Numero { get; set; }
    public DateTime Fecha { get; set; }

    public string TipoDocumento { get; set; } = "Solicitud";
    public string? NumeroDocumento { get; set; }
    public string? TipoTramite { get; set; }

    public string RemitenteTipoDoc { get; set; } = "1";
    public string? RemitenteNumDoc { get; set; }
    public string RemitenteNombre { get; set; } = "";
    public string? RemitenteTelefono { get; set; }
    public string? RemitenteCorreo { get; set; }

    public string Asunto { get; set; } = "";
    public int? Folios { get; set; }
    /// <summary>normal | alta.</summary>
    public string Prioridad { get; set; } = "normal";
    public DateOnly? FechaLimite { get; set; }

    public string AreaActual { get; set; } = "";
    /// <summary>Ver EstadoExpediente.</summary>
    public string Estado { get; set; } = "registrado";

    public long UsuarioId { get; set; }

    public List<ExpedienteMovimiento> Movimientos { get; set; } = [];

    public string NumeroTexto => $"{Numero:D6}-{Anio}";
}

/// <summary>Trámite del catálogo de mesa de partes, con su plazo y requisitos.</summary>
public class TipoTramite : EntidadBase
{
    public string Nombre { get; set; } = "";
    /// <summary>Área a la que entra el expediente de este trámite.</summary>
    public string? AreaInicial { get; set; }
    /// <summary>Días de atención; 0 = sin plazo.</summary>
    public int PlazoDias { get; set; }
    [Decimales(2)] public decimal Costo { get; set; }
    /// <summary>Un requisito por línea.</summary>
    public string? Requisitos { get; set; }
    public bool Activo { get; set; } = true;
}

public static class EstadoExpediente
{
    public const string Registrado = "registrado";
    public const string EnTramite = "en_tramite";
    public const string Observado = "observado";
    public const string Atendido = "atendido";
    public const string Archivado = "archivado";

    public static readonly (string, string)[] Todos =
    [
        (Registrado, "Registrado"),
        (EnTramite, "En trámite"),
        (Observado, "Observado"),
        (Atendido, "Atendido"),
        (Archivado, "Archivado"),
    ];

    public static string Nombre(string estado) =>
        Todos.FirstOrDefault(e => e.Item1 == estado).Item2 ?? estado;
}
