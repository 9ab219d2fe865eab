namespace PuntoVenta.Hardware;

/// <summary>Apertura del cajón de efectivo conectado a la impresora.</summary>
public interface ICajonDinero
{
    /// <summary>
    /// The drawer opens through the printer it is connected to.
    /// </summary>
    Task AbrirAsync(CancellationToken ct = default);
}
