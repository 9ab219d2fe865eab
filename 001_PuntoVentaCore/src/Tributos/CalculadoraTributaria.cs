namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Calcula cada línea a partir del precio CON IGV y suma los totales del comprobante.
/// Solo la afectación "10" (gravado) lleva IGV, dentro del precio; "20" (exonerado) y
/// "30" (inafecto) toman el precio como valor de venta. El ICBPER va por bolsa, aparte.
/// </summary>
public sealed class CalculadoraTributaria
{
    private readonly ParametrosTributarios _parametros;

    public CalculadoraTributaria(ParametrosTributarios parametros)
    {
        _parametros = parametros;
    }

    public LineaCalculada CalcularLinea(decimal precioConIgv, decimal cantidad, string afectacionIgv,
        decimal descuentoPorcentaje = 0)
    {
        var gravado = afectacionIgv == AfectacionIgv.Gravado;
        var factor = gravado ? 1 + _parametros.TasaIgv : 1m;
        var bruto = Redondeo.Monto(precioConIgv * cantidad);
        var importe = Redondeo.Monto(precioConIgv * cantidad * (1 - descuentoPorcentaje / 100m));
        var valorVenta = Redondeo.Monto(importe / factor);
        var igv = importe - valorVenta;
        // Valor unitario sin IGV y ya descontado: cantidad × valor unitario = valor de venta.
        var valorUnitario = Math.Round(precioConIgv * (1 - descuentoPorcentaje / 100m) / factor, 10,
            MidpointRounding.AwayFromZero);
        // Descuento en base (sin IGV); el descuento con IGV es bruto − importe.
        var descuento = Redondeo.Monto(bruto / factor) - valorVenta;
        return new LineaCalculada(precioConIgv, cantidad, afectacionIgv, valorUnitario, valorVenta, igv,
            importe, descuento);
    }

    public TotalesComprobante CalcularTotales(IReadOnlyList<LineaCalculada> lineas, int cantidadBolsas = 0)
    {
        decimal gravado = 0, exonerado = 0, inafecto = 0, igv = 0, descuento = 0, descuentoConIgv = 0;
        foreach (var l in lineas)
        {
            switch (l.AfectacionIgv)
            {
                case AfectacionIgv.Gravado: gravado += l.ValorVenta; break;
                case AfectacionIgv.Exonerado: exonerado += l.ValorVenta; break;
                default: inafecto += l.ValorVenta; break;
            }
            igv += l.Igv;
            descuento += l.Descuento;
            descuentoConIgv += Redondeo.Monto(l.PrecioVenta * l.Cantidad) - l.Importe;
        }
        var icbper = Redondeo.Monto(cantidadBolsas * _parametros.IcbperPorBolsa);
        var total = gravado + exonerado + inafecto + igv + icbper;
        return new TotalesComprobante(gravado, exonerado, inafecto, igv, icbper, cantidadBolsas, total,
            descuento, descuentoConIgv);
    }
}
