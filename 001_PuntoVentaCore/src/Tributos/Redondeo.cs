namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Redondeo de montos en soles: 2 decimales, la mitad hacia arriba (lejos del cero).
/// </summary>
public static class Redondeo
{
    public static decimal Monto(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);
}
