using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

/// <summary>Una línea de la solicitud: el producto y la cantidad que hay que cubrir.</summary>
public sealed record LineaSolicitudIngresada(long ProductoId, decimal Cantidad);

/// <summary>
/// Una fila del cuadro comparativo de cotizaciones: la necesidad de un producto y cuánto costaría
/// cubrirla con cada oferta recibida. <see cref="MejorOfertaId"/> es la mejor oferta (`null` si no hay ninguna).
/// </summary>
public sealed record FilaComparativo(
    long DetalleId,
    string Producto,
    decimal Cantidad,
    IReadOnlyDictionary<long, decimal> PrecioPorOferta,
    long? MejorOfertaId);

/// <summary>Fila del reporte de activos fijos con su depreciación del ejercicio, la acumulada y el valor neto.</summary>
public sealed record FilaActivoFijo(
    ActivoFijo Activo,
    int MesesDepreciados,
    decimal DepreciacionEjercicio,
    decimal DepreciacionAcumulada,
    decimal ValorNeto);

/// <summary>Fila del cronograma de un préstamo (plan de pagos).</summary>
public sealed record CuotaCalculada(
    int Numero,
    DateOnly Vencimiento,
    decimal Capital,
    decimal Interes,
    decimal Cargos,
    decimal Cuota,
    decimal SaldoCapital);
