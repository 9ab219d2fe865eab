namespace PuntoVenta.Data.Servicios;

/// <summary>Etiqueta → importe, con cantidad opcional.</summary>
public sealed record ImporteEtiqueta(
    string Etiqueta, decimal Importe, decimal Cantidad = 0);

/// <summary>
/// Tickets counts the sales that make up the day's total.
/// </summary>
public sealed record VentaDia(DateOnly Dia, decimal Total, int Tickets);
