/*
 * Immutable record for one numbered line with its code, description, unit and decimal quantity.
 */
namespace PuntoVenta.Sunat;

public sealed record LineaGre(int Numero, string Codigo, string Descripcion,
                               string UnidadMedida,  decimal Cantidad);
