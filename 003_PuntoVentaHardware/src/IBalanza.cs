namespace PuntoVenta.Hardware;

/// <summary>Lectura de peso en kilogramos. null y 0 significan sin lectura válida.</summary>
public interface IBalanza
{
    /// <summary>
    /// Both null and 0 mean no valid reading, so callers must treat them alike.
    /// </summary>
    Task<decimal?> LeerPesoKgAsync(CancellationToken ct = default);
}
