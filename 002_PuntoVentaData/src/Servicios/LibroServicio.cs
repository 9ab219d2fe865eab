using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

/// <summary>Una línea del libro de movimientos, ya con su saldo corrido.</summary>
public sealed record LineaLibro(
    DateTime Fecha,
    string Origen,
    string Concepto,
    string? Categoria,
    decimal Ingreso,
    decimal Egreso,
    long? MovimientoId)
{
    /// <summary>Saldo de la cuenta tras aplicar esta línea.</summary>
    public decimal Saldo { get; init; }
}

/// <summary>Resultado del cálculo del libro de una cuenta: saldo de arranque + líneas + saldo final.</summary>
public sealed record LibroCuenta(
    CuentaFinanciera Cuenta,
    decimal SaldoAnterior,
    System.Collections.Generic.List<LineaLibro> Lineas,
    decimal SaldoFinal)
{
    /// <summary>
    /// Recomputed on every access from the current list, so lines added later are counted. An empty
    /// list gives 0. SaldoAnterior is not included.
    /// </summary>
    public decimal Ingresos => Lineas.Sum(l => l.Ingreso);
    public decimal Egresos => Lineas.Sum(l => l.Egreso);
}

/// <summary>Saldo corriente de una cuenta.</summary>
public sealed record SaldoCuenta(CuentaFinanciera Cuenta, decimal Saldo);

/// <summary>Una fila del flujo de caja: tipo + categoría + total del rango.</summary>
public sealed record FilaFlujo(string Tipo, string? Categoria, decimal Monto);

/// <summary>Resumen de flujo de caja.</summary>
public sealed record FlujoCaja(
    System.Collections.Generic.List<FilaFlujo> Ingresos,
    System.Collections.Generic.List<FilaFlujo> Egresos,
    System.Collections.Generic.List<ImporteEtiqueta> SinCuenta)
{
    /// <summary>
    /// Only the Ingresos rows count here. SinCuenta amounts never enter any total.
    /// </summary>
    public decimal TotalIngresos => Ingresos.Sum(f => f.Monto);
    public decimal TotalEgresos => Egresos.Sum(f => f.Monto);
    /// <summary>
    /// Expenses are stored as positive amounts and subtracted here. For example, 150 in income and
    /// 40 in expenses give a net of 110. A decimal overflow in any sum throws an exception instead
    /// of wrapping.
    /// </summary>
    public decimal Neto => TotalIngresos - TotalEgresos;
}
