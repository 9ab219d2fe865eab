/*
 * Holds a cash-session closing summary with sale totals, breakdowns and manual movements, and
 * derives net sales and the expected cash from those values.
 */
using Microsoft.EntityFrameworkCore;

using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

public sealed record ResumenCorte(
    CajaSesion Sesion,
    string Cajero,
    int CantidadVentas,
    decimal VentasTotales,
    decimal DineroInicial,
    decimal VentasEfectivo,
    decimal Entradas,
    decimal Salidas,
    decimal AbonosClientesEfectivo,
    decimal Devoluciones,
    IReadOnlyList<LineaCorte> VentasPorMedio,
    IReadOnlyList<LineaCorte> VentasPorDepartamento,
    IReadOnlyList<MovimientoCaja> MovimientosManuales,
    decimal Ganancia,
    decimal VentasCredito)
{
    public decimal NotasCredito { get; init; }
    /// <summary>
    /// NotasCredito stays 0 unless set in an initializer, so VentasNetas then equals VentasTotales.
    /// </summary>
    public decimal VentasNetas => VentasTotales - NotasCredito;

    /// <summary>
    /// Credit sales are left out. Example: 500 + 1200 + 100 + 50 − 200 − 30 = 1620.
    /// </summary>
    public decimal EfectivoEsperado =>
        DineroInicial
        + VentasEfectivo
        + Entradas
        + AbonosClientesEfectivo
        - Salidas
        - Devoluciones;
}
