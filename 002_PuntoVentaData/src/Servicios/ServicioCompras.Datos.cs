namespace PuntoVenta.Data.Servicios;

/// <summary>Una línea al registrar una compra; el costo es con IGV.</summary>
public sealed record LineaCompraIngresada(
    long ProductoId, decimal Cantidad, decimal CostoUnitarioConIgv, string? Lote = null, DateOnly? Vencimiento = null);

/// <summary>Fila del reporte de cuentas por pagar (compras a crédito con saldo).</summary>
public sealed record CuentaPorPagar(
    long CompraId, string Proveedor, string Documento, DateOnly Fecha, DateOnly? Vence, decimal Total, decimal Pagado)
{
    /// <summary>
    /// Computed on each read, so it always follows Total and Pagado.
    /// </summary>
    public decimal Saldo => Total - Pagado;
    /// <summary>
    /// Zero when there is no due date or today is on or before it; due on the 10th, checked on the
    /// 13th, gives 3.
    /// </summary>
    public int DiasVencida(DateOnly hoy) => Vence is { } v && hoy > v ? hoy.DayNumber - v.DayNumber : 0;
}

/// <summary>Fila del reporte de compras por categoría.</summary>
public sealed record GastoPorCategoria(string Categoria, int Cantidad, decimal Total);
