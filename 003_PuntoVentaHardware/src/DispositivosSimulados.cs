using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Hardware;

/// <summary>
/// Impresora, cajón y balanza falsos.
///
/// Sirven para montar y probar el punto de venta sin tenerlos conectados: sólo dejan
/// constancia en el registro de lo que harían los dispositivos reales.
/// </summary>
public sealed class DispositivosSimulados(TextWriter log, int columnas = GeneradorTicket.Columnas80mm) : IImpresoraTicket, ICajonDinero, IBalanza
{
    private readonly TextWriter _log = log;

    /// <summary>Columnas del papel de la impresora real (48 para 80 mm, 32 para 58 mm).</summary>
    public int Columnas { get; } = columnas;

    /// <summary>Peso que se le asigna a un producto al pesarlo en pruebas.</summary>
    public decimal PesoSimuladoKg { get; set; } = 1.000m;

    /// <summary>
    /// Does not send anything: it only logs how many bytes a real printer would receive.
    /// </summary>
    public Task ImprimirAsync(byte[] comandosEscPos, CancellationToken ct = default)
    {
        _log.WriteLine($"[impresora simulada] {comandosEscPos.Length} bytes");
        return Task.CompletedTask;
    }

    public Task AbrirAsync(CancellationToken ct = default)
    {
        _log.WriteLine("[cajón simulado] abierto");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always returns the configured weight; the null that the interface allows never occurs here.
    /// </summary>
    public Task<decimal?> LeerPesoKgAsync(CancellationToken ct = default)
    {
        _log.WriteLine($"[balanza simulada] {PesoSimuladoKg} kg");
        return Task.FromResult<decimal?>(PesoSimuladoKg);
    }
}
