/*
 * Checks the ESC/POS bytes built from the shared test sale. It covers the reset prefix, the item
 * and total text, the cut at the end, the drawer pulse only when asked for, and the two-byte
 * length of the QR store command.
 */
using Xunit;
using System.Text;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Hardware;

namespace PuntoVenta.Tests.Hardware;

public class TicketEscPosTests
{
    /// <summary>
    /// Plain linear scan that returns the offset of the first occurrence of patron, or -1.
    /// </summary>
    private static int Buscar(byte[] datos, byte[] patron)
    {
        for (int i = 0; i + patron.Length <= datos.Length; i++)
            if (datos.AsSpan(i, patron.Length).SequenceEqual(patron)) return i;
        return -1;
    }

    [Fact]
    public void LosBytesDeUnaVentaLlevanSusLineasYElTotal()
    {
        var bytes = TicketEscPos.Construir(VentaDePrueba.Partes(), abrirCajon: false);
        var texto = Encoding.Latin1.GetString(bytes);

        // ESC @ resets the printer, so the ticket starts from default settings.
        Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes[..2]);
        Assert.Contains("ARROZ COSTENO 1KG", texto);
        Assert.Contains("ACEITE PRIMOR 1L", texto);
        // The regex accepts any run of spaces between the label and the amount.
        Assert.Matches(@"TOTAL S/ +12\.50", texto);
        // The last three bytes must equal the cut command.
        Assert.Equal(ComandosEscPos.Cortar, bytes[^3..]);
    }

    [Fact]
    public void ElPulsoDelCajonVaSoloCuandoSePide()
    {
        var partes = VentaDePrueba.Partes();
        Assert.True(Buscar(TicketEscPos.Construir(partes, abrirCajon: true), ComandosEscPos.AbrirCajon) >= 0);
        Assert.Equal(-1, Buscar(TicketEscPos.Construir(partes, abrirCajon: false), ComandosEscPos.AbrirCajon));
    }

    [Fact]
    public void ElLargoDelQrVaEnDosBytesLittleEndian()
    {
        var qr = new string('A', 300);
        var bytes = TicketEscPos.Construir(new TicketPartes("x\n", qr, "y\n"), false, cortar: false);
        // 300 datos + 3 = 303 = 0x012F
        int i = Buscar(bytes, [0x1D, 0x28, 0x6B, 0x2F, 0x01, 0x31, 0x50, 0x30]);
        Assert.True(i >= 0);
        Assert.Equal(qr, Encoding.ASCII.GetString(bytes, i + 8, 300));
    }
}
