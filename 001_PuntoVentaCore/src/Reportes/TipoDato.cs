namespace PuntoVenta.Core.Reportes;

/// <summary>
/// Tipo de dato de cada columna. Determina alineación y formato.
/// </summary>
public enum TipoDato
{
    Texto,
    /// <summary>
    /// Grouped thousands with two decimals, as the example shows.
    /// </summary>
    Monto,      // "325,365.00"
    Cantidad,   // decimales útiles: cantidades vendidas, toneladas
    Entero,     // número puro
    Fecha,
    FechaHora
}
