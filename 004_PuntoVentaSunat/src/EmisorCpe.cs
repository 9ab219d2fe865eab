/*
 * Immutable issuer record of ten required strings for identity and address, compared by value.
 */
namespace PuntoVenta.Sunat;

public sealed record EmisorCpe(
    string Ruc,
    string RazonSocial,
    string NombreComercial,
    string Direccion,
    string Ubigeo,
    string Departamento,
    string Provincia,
    string Distrito,
    string Urbanizacion,
    string CodigoEstablecimiento);
