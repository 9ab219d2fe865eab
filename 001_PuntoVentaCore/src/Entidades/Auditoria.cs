namespace PuntoVenta.Core.Entidades;

/// <summary>Registro de una acción sensible: quién, cuándo, sobre qué fila y qué cambió.</summary>
public class Auditoria : EntidadBase
{
    public long? UsuarioId { get; set; }
    public DateTime Fecha { get; set; }
    public string Accion { get; set; } = "";
    public string? Tabla { get; set; }
    public long? RegistroId { get; set; }
    public string? ValorAnterior { get; set; }
    public string? ValorNuevo { get; set; }
}
