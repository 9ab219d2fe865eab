namespace PuntoVenta.App.Servicios;

/// <summary>Resultado de evaluar la licencia.</summary>
public sealed record ResultadoLicencia(
    EstadoLicencia Estado,
    int DiasRestantes,
    string CodigoEquipo,
    string? Motivo = null);
