/*
 * Immutable record holding four strings that identify a related document.
 */
namespace PuntoVenta.Sunat;

public sealed record DocumentoRelacionadoGre(string TipoCodigo, string Descripcion, string Numero, string RucEmisor);
