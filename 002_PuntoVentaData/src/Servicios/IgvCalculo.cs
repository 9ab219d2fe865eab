/*
 * Immutable records of per-concept totals, plus a summary that splits the sales-minus-purchases
 * Igv difference into an amount payable or a credit.
 */
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

public sealed record FilaIgv(
    string Concepto,
    int    Documentos,
    decimal BaseImponible,
    decimal NoGravado,
    decimal Igv,
    decimal Icbper,
    decimal Total);

public sealed record ResumenIgv(
    List<FilaIgv> Ventas,
    FilaIgv TotalVentas,
    FilaIgv Compras,
    FilaIgv NotasVenta)
{
    public decimal Diferencia   => TotalVentas.Igv - Compras.Igv;
    /// <summary>
    /// At most one of these two is nonzero: sales 180 minus purchases 250 gives -70, so payable is
    /// 0 and credit is 70.
    /// </summary>
    public decimal IgvPorPagar  => Math.Max(0, Diferencia);
    public decimal SaldoAFavor  => Math.Max(0, -Diferencia);
}
