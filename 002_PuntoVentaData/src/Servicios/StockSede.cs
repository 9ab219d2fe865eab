using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

/// <summary>Una línea de un traslado entre locales: el producto y la cantidad.</summary>
public sealed record LineaTraslado(long ProductoId, decimal Cantidad);

/// <summary>Una fila del cuadro de stock por locales: el producto y sus cantidades.</summary>
public sealed record FilaStockAlmacen(
    long ProductoId, string Codigo, string Producto,
    decimal Total, decimal Principal,
    IReadOnlyDictionary<long, decimal> PorAlmacen);
