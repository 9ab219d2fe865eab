using System.Collections.Generic;
using System.Linq;

namespace PuntoVenta.Sunat;

/// <summary>
/// Comprobante de RETENCIÓN (tipo 20) que el agente de retención emite al pagar
/// a un proveedor sujeto al régimen.
/// </summary>
public sealed record RetencionCpe(
    EmisorCpe Emisor,
    string Serie,
    long Correlativo,
    DateOnly FechaEmision,
    ParteCpe Proveedor,
    string Regimen,
    IReadOnlyList<DocumentoAfectadoCpe> Documentos,
    string? Observacion = null)
{
    /// <summary>Tipo de documento SUNAT para retenciones.</summary>
    public const string TipoDocumento = "20";

    /// <summary>
    /// Rate comes from the regime code alone; the per-document withheld amounts are summed as
    /// stored, not recomputed from this rate.
    /// </summary>
    public decimal Tasa => RegimenRetencion.Tasa(Regimen);

    /// <summary>
    /// Empty Documentos yields zero totals.
    /// </summary>
    public decimal TotalRetenido => Documentos.Sum(d => d.ImporteRetenido);
    public decimal TotalPagado => Documentos.Sum(d => d.ImporteNeto);

    /// <summary>
    /// Correlativo is printed without zero padding.
    /// </summary>
    public string NumeroCompleto => $"{Serie}-{Correlativo}";
    public string NombreArchivo => NombreArchivoSunat.Comprobante(Emisor.Ruc, TipoDocumento, Serie, Correlativo);
}
