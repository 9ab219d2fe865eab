using System.Text;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Hardware;

/// <summary>
/// Convierte un ticket en la secuencia de comandos ESC/POS que entiende la
/// impresora térmica: texto en CP858 más el corte de papel.
/// </summary>
public static class TicketEscPos
{
    /// <summary>
    /// Registers the provider once per process before any call to GetEncoding(858), which would
    /// fail without it.
    /// </summary>
    static TicketEscPos()
    {
        // Necesario para usar páginas de códigos legacy (CP858) en .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Construye el contenido a enviar a la impresora.
    /// </summary>
    public static byte[] Construir(TicketPartes ticket, bool abrirCajon, bool cortar = true)
    {
        // Characters that CP858 cannot represent are replaced when encoding.
        Encoding codificacion = Encoding.GetEncoding(858); // CP858
        List<byte> b = [];

        void Raw(params byte[] x) => b.AddRange(x);
        // CRLF is reduced to LF so the printer advances only one line per line break.
        void Txt(string s) => b.AddRange(codificacion.GetBytes(s.Replace("\r\n", "\n")));

        Raw(0x1B, 0x40);               // ESC @ -> inicializar
        Raw(0x1B, 0x74, 0x13);         // ESC t 19 -> CP858

        // The drawer pulse goes before the text, so the drawer opens while the ticket is printing.
        if (abrirCajon) Raw(Hardware.ComandosEscPos.AbrirCajon);

        Txt(ticket.Cuerpo);

        if (!string.IsNullOrEmpty(ticket.TextoQr))
        {
            // QR del ticketero: módulo 5, nivel de corrección Q
            byte[] datos = Encoding.UTF8.GetBytes(ticket.TextoQr);
            // The length in the store-data command counts the data plus the 3 bytes 31 50 30 and
            // is sent little-endian, e.g. 300 bytes give 303 = 0x2F, 0x01.
            int pl = datos.Length + 3;
            Raw(0x1B, 0x61, 0x01);                                       // centrado
            Raw(0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00);   // modelo 2
            Raw(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x05);         // tamaño del módulo
            Raw(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x32);         // corrección Q
            Raw(0x1D, 0x28, 0x6B, (byte)(pl & 0xFF), (byte)(pl >> 8), 0x31, 0x50, 0x30); // guardar datos
            b.AddRange(datos);
            Raw(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30);         // imprimir
            Raw(0x0A, 0x1B, 0x61, 0x00);                                 // izquierda de nuevo
        }

        Txt(ticket.Pie);
        // Four line feeds before the cut, so the last printed line clears the cutter.
        Raw(0x0A, 0x0A, 0x0A, 0x0A);   // avance de papel para llegar al cortador

        if (cortar) Raw(Hardware.ComandosEscPos.Cortar);

        return b.ToArray();
    }
}
