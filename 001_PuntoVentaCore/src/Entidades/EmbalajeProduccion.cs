namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Registro de cuánto y cómo se embala una producción: bultos, unidades por
/// bulto y unidades totales.
/// </summary>
public class EmbalajeProduccion : EntidadBase
{
    public long OrdenProduccionId { get; set; }
    public OrdenProduccion? OrdenProduccion { get; set; }
    public DateTime Fecha { get; set; }
    public string Empaque { get; set; } = "";
    /// <summary>
    /// Unidades is stored separately instead of derived, though 10 bundles of 12 normally gives
    /// 120.
    /// </summary>
    public int Bultos { get; set; }
    [Decimales(3)] public decimal UnidadesPorBulto { get; set; }
    [Decimales(3)] public decimal Unidades { get; set; }
    /// <summary>
    /// Optional: a packing record can be saved without an operator.
    /// </summary>
    public long? OperarioId { get; set; }
    public Operario? Operario { get; set; }
    public string? Nota { get; set; }
    public long UsuarioId { get; set; }
}
