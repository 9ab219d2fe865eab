namespace PuntoVenta.Data.Servicios;

/// <summary>Un insumo, con la cantidad ingresada.</summary>
public sealed record InsumoIngresado(long ProductoId, decimal Cantidad);
