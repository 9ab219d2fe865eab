namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Un contador por serie (ej: "B001", "F001").
/// </summary>
public class Correlativo : EntidadBase
{
    public string Tipo { get; set; } = "";     // 03 | 01
    public string Serie { get; set; } = "";
    /// <summary>
    /// This is the last number used in the series, not the next one. A new document takes
    /// UltimoNumero + 1, e.g. 41 → 42.
    /// </summary>
    public long UltimoNumero { get; set; }
}
