using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Core.Entidades;

/// <summary>
/// One routing step of a case file: the user who moved it, when, and from AreaOrigen to
/// AreaDestino.
/// </summary>
public class ExpedienteMovimiento : EntidadBase
{
    public long ExpedienteId { get; set; }
    public Expediente? Expediente { get; set; }

    public DateTime Fecha { get; set; }

    // Área desde la que se deriva el expediente.
    public string AreaOrigen { get; set; } = "";
    // Área a la que se deriva.
    public string AreaDestino { get; set; } = "";

    public string Estado { get; set; } = "en_tramite";

    public string? Comentario { get; set; }
    public string? Adjunto { get; set; }

    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
}

/// <summary>
/// Each row grants one permission key to a user.
/// </summary>
public class UsuarioPermiso : EntidadBase
{
    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }

    // Ej: "ventas.ver", "finanzas.gestionar", "configuracion".
    public string Permiso { get; set; } = "";
}
