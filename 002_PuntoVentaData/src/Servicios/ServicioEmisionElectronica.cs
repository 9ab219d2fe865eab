namespace PuntoVenta.Data.Servicios;

/// <summary>Cola de envío a SUNAT de los comprobantes electrónicos.</summary>
public sealed partial class ServicioEmisionElectronica
{
    /// <summary>
    /// Espera antes del siguiente intento, según el número de intento: 1 min · 5 min · 15 min · 1 h · 6 h
    /// (el último se repite).
    /// </summary>
    public static readonly TimeSpan[] Esperas =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(6),
    ];
}
