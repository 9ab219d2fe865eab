namespace PuntoVenta.Sunat;

/// <summary>Una línea del resumen diario (RC-).</summary>
public sealed record LineaResumenCpe(
    int Numero,
    string TipoDocumento,
    string Serie,
    long Correlativo,
    ClienteCpe Cliente,
    string Operacion,
    decimal Total,
    decimal TotalGravado,
    decimal TotalExonerado,
    decimal TotalInafecto,
    decimal TotalIgv,
    decimal TotalIcbper)
{
    /// <summary>
    /// Null when the line references no other document.
    /// </summary>
    public ReferenciaCpe? Referencia { get; init; }
}

/// <summary>
/// Modelo de un resumen diario (RC-) de boletas de venta y notas.
/// </summary>
public sealed record ResumenDiarioCpe(
    EmisorCpe Emisor,
    DateOnly FechaReferencia,
    DateOnly FechaGeneracion,
    int Correlativo,
    decimal TasaIgv,
    IReadOnlyList<LineaResumenCpe> Lineas)
{
    /// <summary>
    /// This limit is not enforced by the record itself. Callers must split Lineas into separate
    /// summaries.
    /// </summary>
    public const int MaximoLineas = 500;

    /// <summary>
    /// The correlative is not zero-padded: for example, Correlativo 7 ends the identifier with
    /// "-7".
    /// </summary>
    public string Identificador => $"RC-{FechaGeneracion:yyyyMMdd}-{Correlativo}";
    public string NombreArchivo => NombreArchivoSunat.Resumen(Emisor.Ruc, "RC", FechaGeneracion, Correlativo);
}
