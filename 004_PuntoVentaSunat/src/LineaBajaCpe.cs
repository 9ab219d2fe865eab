/*
 * Record holding one numbered line: document type, series, correlative and reason.
 */
namespace PuntoVenta.Sunat;

public sealed record LineaBajaCpe(int Numero, string TipoDocumento, string Serie, long Correlativo, string Motivo);
