namespace PuntoVenta.Sunat;

/// <summary>
/// La otra parte de un comprobante de retención (proveedor) o de percepción (cliente).
/// </summary>
public sealed record ParteCpe(
    string TipoDoc,
    string NumDoc,
    string Nombre,
    string? Direccion,
    string? Ubigeo);
