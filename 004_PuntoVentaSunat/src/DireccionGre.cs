/*
 * Immutable address value; Ruc and CodigoEstablecimiento are optional and stay null unless set in
 * an initializer.
 */
namespace PuntoVenta.Sunat;

public sealed record DireccionGre(string Ubigeo,  string Direccion)
{
    public string Ruc                   { get; init; }
    public string CodigoEstablecimiento { get; init; }
}
