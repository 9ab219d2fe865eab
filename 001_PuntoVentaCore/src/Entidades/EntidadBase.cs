namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Base of every persisted entity. The DbContext registers each non-abstract subclass and stamps
/// CreadoEn/ActualizadoEn on save; CreadoPor is the id of the user who created the row.
/// </summary>
public abstract class EntidadBase
{
    public long Id { get; set; }
    public DateTime CreadoEn { get; set; }
    public DateTime ActualizadoEn { get; set; }
    public long? CreadoPor { get; set; }
}
