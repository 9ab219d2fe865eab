namespace PuntoVenta.Hardware;

/// <summary>Comandos básicos de la impresora térmica en formato ESC/POS.</summary>
public static class ComandosEscPos
{
    /// <summary>Corte total del papel.</summary>
    public static readonly byte[] Cortar = [0x1D, 0x56, 0x01];

    /// <summary>Pulso al cajón a través del conector RJ-12 del ticketero.</summary>
    public static readonly byte[] AbrirCajon = [0x1B, 0x70, 0x00, 0x19, 0xFA];
}
