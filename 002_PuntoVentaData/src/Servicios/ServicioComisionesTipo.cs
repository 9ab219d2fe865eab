/*
 * Two immutable records carry commission data: one summary row per user and one detail row per
 * dated document line.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
namespace PuntoVenta.Data.Servicios;
/// <summary>
/// PorPagar floors Comision minus Liquidado at zero, so 100 commission with 130 settled gives 0
/// rather than -30.
/// </summary>
public sealed record FilaComision(long UsuarioId, string Vendedor, int Tickets, decimal VentasNetas,
                              decimal Comision, decimal Liquidado)
{ public decimal PorPagar => Math.Max(0, Comision - Liquidado); }

public sealed record DetalleComision(System.DateTime Fecha, string Documento, string Producto,
                              decimal Cantidad, decimal Base, string Regla, decimal Comision);
