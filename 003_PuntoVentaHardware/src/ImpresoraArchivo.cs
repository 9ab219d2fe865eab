using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Hardware;

/// <summary>
/// Modo de prueba: imprime a un archivo en vez de a una máquina real.
/// Sirve para ver lo que saldría sin gastar papel mientras no hay impresora térmica conectada.
/// </summary>
public sealed class ImpresoraArchivo : IImpresoraTicket, ICajonDinero
{
    public ImpresoraArchivo(string carpeta, int columnas)
    {
        Columnas = columnas;
        Carpeta = carpeta;
    }

    public int Columnas { get; }
    public string Carpeta { get; }

    /// <summary>Último archivo escrito, para que la pantalla lo pueda abrir.</summary>
    public string? UltimoArchivo { get; private set; }

    public Task ImprimirAsync(byte[] comandosEscPos, CancellationToken ct = default)
        => GuardarAsync("ticket", System.Text.Encoding.UTF8.GetString(comandosEscPos), ct);

    public async Task GuardarAsync(string nombre, string texto, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Carpeta);
        // Characters not allowed in file names become '_', so the name can never point to another
        // folder.
        var limpio = string.Concat(nombre.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        // The name has one-second resolution, so two saves with the same name in the same second
        // overwrite each other.
        UltimoArchivo = Path.Combine(Carpeta, $"{DateTime.Now:yyyyMMdd-HHmmss}_{limpio}.txt");
        await File.WriteAllTextAsync(UltimoArchivo, texto, System.Text.Encoding.UTF8, ct);
    }

    public async Task AbrirAsync(CancellationToken ct = default)
    {
        // El cajón no tiene un equivalente visible, así que solo lo dejamos anotado en un log.
        Directory.CreateDirectory(Carpeta);
        // Appends instead of overwriting, so every drawer opening is kept.
        await File.AppendAllTextAsync(Path.Combine(Carpeta, "cajon.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} cajón abierto{Environment.NewLine}", ct);
    }
}
