namespace PuntoVenta.Sunat;

/// <summary>
/// Modelo de una comunicación de baja (RA-) de facturas y sus notas.
/// </summary>
public sealed record ComunicacionBajaCpe(
    EmisorCpe Emisor,
    DateOnly FechaReferencia,
    DateOnly FechaGeneracion,
    int Correlativo,
    IReadOnlyList<LineaBajaCpe> Lineas)
{
    public string Identificador => $"RA-{FechaGeneracion:yyyyMMdd}-{Correlativo}";
    public string NombreArchivo => NombreArchivoSunat.Resumen(Emisor.Ruc, "RA", FechaGeneracion, Correlativo);
}
