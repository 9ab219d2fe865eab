/*
 * Builds the single sale shared by the hardware tests, so the QR module count, the item names and
 * the total asserted elsewhere all come from here.
 */
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Tests.Hardware;

/// <summary>Una boleta de dos líneas, como la arma la pantalla de venta.</summary>
internal static class VentaDePrueba
{
    public const string Qr = "20100070970|03|B001|15|1.91|12.50|2026-12-01|";

    /// <summary>
    /// The amounts agree: 2×4.50 + 3.50 = 12.50 = 10.59 + 1.91, and 20 paid minus 12.50 leaves
    /// 7.50. tipo picks the document type, and PdfTests passes NV for the note of sale.
    /// </summary>
    public static DatosTicket Datos(string tipo = "03") => new(
        new DatosEmpresa("BODEGA EL SOL SAC", "20100070970", "Av. Lima 123", "01-5551234"),
        tipo, "B001", 15, new DateTime(2026, 12, 1, 10, 30, 0), "ana", null,
        [new LineaTicket(2, "NIU", "ARROZ COSTENO 1KG", 4.50m, 9.00m),
         new LineaTicket(1, "NIU", "ACEITE PRIMOR 1L", 3.50m, 3.50m)],
        new TotalesComprobante(10.59m, 0, 0, 1.91m, 0, 0, 12.50m),
        [new PagoIngresado("efectivo", 20m)], 7.50m) { TextoQr = Qr };

    public static TicketPartes Partes() => GeneradorTicket.Partes(Datos(), GeneradorTicket.Columnas80mm);
}
