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
    FechaHora,
    // Otros nombres con que los módulos piden los mismos formatos.
    Moneda = Monto,
    Dinero = Monto,
    Decimal2 = Monto,
    Numero = Cantidad,
    Decimal3 = Cantidad,
}
