using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Resultado de registrar una venta: identificadores de la venta y del
/// comprobante, serie y correlativo asignados, totales, pagos y vuelto.
/// </summary>
public sealed record VentaRegistrada(
    long VentaId,
    long ComprobanteId,
    string TipoComprobante,
    string Serie,
    long Correlativo,
    DateTime FechaHora,
    TotalesComprobante Totales,
    IReadOnlyList<PagoIngresado> Pagos,
    decimal Vuelto)
{
    /// <summary>Número completo del comprobante (serie y correlativo).</summary>
    public string Numero => GeneradorTicket.NumeroComprobante(Serie, Correlativo);
}

/// <summary>
/// Fila del listado de ventas del día.
/// </summary>
public sealed record VentaDelDia(
    long VentaId,
    long ComprobanteId,
    DateTime Hora,
    string Documento,
    string Numero,
    string Cliente,
    decimal Total,
    string Medios,
    string Estado,
    string EstadoSunat,
    string Cajero)
{
    /// <summary>
    /// Tipo is not a constructor parameter, so it can only be set with an object initializer. It is
    /// empty when callers leave it out, which keeps it non-null for rows built only from the
    /// positional values.
    /// </summary>
    public string Tipo { get; init; } = "";
}
