namespace PuntoVenta.Sunat;

// Cálculos financieros de retención y percepción. Los importes se redondean a 2
// decimales con punto medio hacia afuera (AwayFromZero).
public static class CalculoRetencionPercepcion
{
    // Retención: sobre el importe del pago. Devuelve (importe retenido, importe neto pagado).
    public static (decimal ImporteRetenido, decimal ImporteNeto) Retencion(
        decimal importePago, decimal tasaPorcentaje)
    {
        // Example: 1000.50 at 3% gives 30.015, rounded to 30.02, so the net paid is 970.48.
        var retenido = Math.Round(importePago * tasaPorcentaje / 100m, 2, MidpointRounding.AwayFromZero);
        return (retenido, importePago - retenido);
    }

    // Percepción: sobre el importe del cobro. Devuelve (importe de la percepción, importe neto total cobrado).
    public static (decimal ImportePercepcion, decimal ImporteNeto) Percepcion(
        decimal importeCobro, decimal tasaPorcentaje)
    {
        // Example: 500.25 at 2% gives 10.005, rounded to 10.01, and the net collected is 510.26;
        // the perception is added, not subtracted.
        var percepcion = Math.Round(importeCobro * tasaPorcentaje / 100m, 2, MidpointRounding.AwayFromZero);
        return (percepcion, importeCobro + percepcion);
    }
}
