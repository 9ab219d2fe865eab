namespace PuntoVenta.Hardware;

/// <summary>Integrado hacia RawPrint/QZ.
/// Recibe bytes ESC/POS ya generados; el POS no depende de DLLs .NET Framework.</summary>
public interface IImpresoraTicket
{
    /// <summary>
    /// The number of text columns per ticket line that receipt content is laid out for.
    /// </summary>
    int Columnas { get; }
    /// <summary>
    /// The bytes must already be complete ESC/POS commands. Nothing here converts them.
    /// </summary>
    Task ImprimirAsync(byte[] comandosEscPos, CancellationToken ct = default);
}
