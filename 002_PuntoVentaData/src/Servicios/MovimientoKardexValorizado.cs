/*
 * Immutable record carrying one dated stock movement row: entry, exit and resulting balance, each
 * as quantity, cost and value.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Being a positional record, instances compare by value across all twelve fields.
/// </summary>
public sealed record MovimientoKardexValorizado(
    DateTime Fecha,
    string Tipo,
    string Referencia,
    decimal EntradaCantidad,
    decimal EntradaCosto,
    decimal EntradaValor,
    decimal SalidaCantidad,
    decimal SalidaCosto,
    decimal SalidaValor,
    decimal SaldoCantidad,
    decimal SaldoCosto,
    decimal SaldoValor);
