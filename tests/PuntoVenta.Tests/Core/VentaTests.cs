/*
 * Checks the sale cart's tax arithmetic: splitting each price into value and IGV, spreading
 * discounts across lines, half-up rounding, and the totals that the ticket and the XML amounts
 * have to match. Carrito() builds one scenario that both the totals test and the ticket test use,
 * so changing it changes the expected numbers in both tests.
 */
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using Xunit;

// Namespace Nucleo, not Core: a PuntoVenta.Tests.Core namespace would hide PuntoVenta.Core from the other test folders.
namespace PuntoVenta.Tests.Nucleo;

public class VentaTests
{
    /// <summary>
    /// The values are the IGV rate and the ICBPER charge per bag; the three bags adding up to 1.50
    /// confirms the 0.50 per bag.
    /// </summary>
    private static readonly ParametrosTributarios Parametros = new(0.18m, 0.50m);

    /// <summary>11.80 × 2 gravado con 10 % de descuento, 5.00 × 3 exonerado y 3 bolsas a 0.10.</summary>
    internal static CarritoVenta Carrito()
    {
        var carrito = new CarritoVenta(new CalculadoraTributaria(Parametros));
        // The taxed line is 2 × 11.80 = 23.60 including IGV, and after the 10 % discount it is
        // 21.24, which is 18.00 of value plus 3.24 of IGV.
        carrito.Agregar(new ProductoVenta(1, "A1", "CUADERNO", "NIU", "10", 11.80m, false, 10), 2);
        carrito.Agregar(new ProductoVenta(2, "L1", "LIBRO ESCOLAR", "NIU", "20", 5.00m, false, 10), 3);
        carrito.DescontarLineaPorcentaje(0, 10);
        // The three bags form a taxed line of 0.30, which is 0.25 of value plus 0.05 of IGV, and
        // they also add 3 × 0.50 of ICBPER.
        carrito.FijarBolsas(new ProductoVenta(3, "B1", "BOLSA", "NIU", "10", 0.10m, false, 100, EsBolsaIcbper: true), 3);
        return carrito;
    }

    [Fact]
    public void Carrito_TotalesCuadranComoElXml()
    {
        var carrito = Carrito();
        var t = carrito.Totales;

        // Taxed is 18.00 + 0.25 = 18.25, exempt is 3 × 5.00 = 15.00, and IGV is 3.24 + 0.05 =
        // 3.29.
        Assert.Equal((18.25m, 15.00m, 0m, 3.29m, 1.50m, 3), (t.SubtotalGravado, t.SubtotalExonerado, t.SubtotalInafecto, t.Igv, t.Icbper, t.CantidadBolsas));
        // 18.25 + 15.00 + 3.29 + 1.50 = 38.04.
        Assert.Equal(38.04m, t.Total);
        // LineExtensionAmount = Σ ValorVenta; TaxAmount = IGV + ICBPER; PayableAmount = Total.
        Assert.Equal(t.Total, carrito.Lineas.Sum(l => l.Calculo.ValorVenta) + t.Igv + t.Icbper);
        // Line Importe already includes IGV, so only ICBPER is added: 21.24 + 15.00 + 0.30 + 1.50
        // = 38.04.
        Assert.Equal(t.Total, carrito.Lineas.Sum(l => l.Importe) + t.Icbper);
        // The discount appears without IGV as 2.00 and with IGV as 2.36, which is 10 % of 23.60,
        // and 2.36 / 1.18 = 2.00.
        Assert.Equal((2.00m, 2.36m), (t.Descuento, t.DescuentoConIgv));
        Assert.Equal(2.36m, carrito.Lineas[0].DescuentoConIgv);
    }

    [Fact]
    public void DescuentoGeneralEnMonto_CuadraAunqueCadaParteRedondeeHaciaArriba()
    {
        // 0.02 over four lines of 1.00: each share of 0.005 rounds to 0.01.
        var carrito = new CarritoVenta(new CalculadoraTributaria(Parametros));
        for (var i = 1; i <= 4; i++)
            carrito.Agregar(new ProductoVenta(i, "P" + i, "PRODUCTO " + i, "NIU", "10", 1.00m, false, 10), 1);

        carrito.DescontarTotalMonto(0.02m);

        // The shares must still add up to exactly 0.02 instead of 0.04, so the split has to absorb
        // the rounding.
        Assert.Equal(0.02m, carrito.Lineas.Sum(l => l.DescuentoConIgv));
    }

    [Fact]
    public void LineaGravada_SeparaElIgvDelPrecio()
    {
        var l = new CalculadoraTributaria(Parametros).CalcularLinea(10.00m, 3, "10");

        // The unit value is 10.00 / 1.18 = 8.4745762712, kept to ten places, and 3 × that rounds
        // to 25.42; adding 4.58 of IGV gives back the 30.00 price exactly.
        Assert.Equal((8.4745762712m, 25.42m, 4.58m, 30.00m, 0m), (l.ValorUnitario, l.ValorVenta, l.Igv, l.Importe, l.Descuento));
    }

    [Fact]
    public void Redondeo_LaMitadSube()
    {
        // A half rounds away from zero, so 2.345 becomes 2.35 and −2.345 becomes −2.35, while
        // 2.3449 stays 2.34.
        Assert.Equal((2.35m, 2.34m, -2.35m), (Redondeo.Monto(2.345m), Redondeo.Monto(2.3449m), Redondeo.Monto(-2.345m)));
    }

    [Fact]
    public void Ticket_LlevaTotalesEnLetrasYVuelto()
    {
        var carrito = Carrito();
        var t = carrito.Totales;
        // Paying 50.00 in cash against 38.04 leaves 11.96 in change.
        var datos = new DatosTicket(
            new DatosEmpresa("COMERCIAL ANDINA SAC", "20131312955", "Av. Lima 123", ""),
            TipoComprobante.Boleta, "B001", 123, new DateTime(2026, 3, 5, 14, 30, 0), "ANA",
            null, carrito.Lineas.Select(l => new LineaTicket(l.Cantidad, "NIU", l.Descripcion, l.PrecioUnitario, l.Importe)).ToList(),
            t, [new PagoIngresado("efectivo", 50m)], 50m - t.Total);

        var texto = GeneradorTicket.Generar(datos, GeneradorTicket.Columnas80mm);

        Assert.Contains("BOLETA DE VENTA ELECTRÓNICA", texto);
        // The number is zero-padded to eight digits after the series.
        Assert.Contains("B001-00000123", texto);
        Assert.Contains("Fecha: 05/03/2026 14:30", texto);
        // Amounts are right-aligned to 48 columns: the 16-character label plus 32 padded
        // characters.
        Assert.Contains("OP. EXONERADA S/" + "15.00".PadLeft(48 - 16), texto);
        Assert.Contains("ICBPER (3 bolsas) S/", texto);
        Assert.Contains("TOTAL S/" + "38.04".PadLeft(40), texto);
        Assert.Contains("SON: TREINTA Y OCHO CON 04/100 SOLES", texto);
        Assert.Contains("VUELTO" + "11.96".PadLeft(42), texto);
        Assert.Contains("Representación impresa de la boleta de venta", texto);
    }
}
