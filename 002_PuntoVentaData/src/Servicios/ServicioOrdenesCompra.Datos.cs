namespace PuntoVenta.Data.Servicios;

/// <summary>Línea de la orden de compra tal como la capturó el operador.</summary>
/// <param name="ProductoId">Producto recibido.</param>
/// <param name="Cantidad">Unidades recibidas.</param>
/// <param name="CostoUnitarioConIgv">Costo por unidad tal como figura en el comprobante del proveedor.</param>
public sealed record LineaOrdenIngresada(long ProductoId, decimal Cantidad, decimal CostoUnitarioConIgv);

/// <summary>Producto con stock por debajo de su mínimo, con la cantidad sugerida para reponer.</summary>
public sealed record SugerenciaReposicion(long ProductoId, string Nombre, decimal Stock, decimal Minimo,
    decimal Sugerido, decimal Costo);
