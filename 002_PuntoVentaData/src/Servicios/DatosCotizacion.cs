namespace PuntoVenta.Data.Servicios;

/// <summary>Campos adicionales capturados al guardar una cotización (aún no venta).</summary>
public sealed record DatosCotizacion(
    string Tipo,
    DateOnly? ValidaHasta,
    DateTime? FechaEntrega,
    string? Telefono,
    string? Nota);
