/*
 * Immutable customer record with value equality; Direccion may be omitted and defaults to null.
 */
namespace PuntoVenta.Sunat;

public sealed record ClienteCpe(
    string TipoDoc,
    string NumDoc,
    string Nombre,
    string? Direccion = null);
