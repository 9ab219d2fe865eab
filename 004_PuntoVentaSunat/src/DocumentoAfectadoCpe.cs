namespace PuntoVenta.Sunat;

/// <summary>
/// Cada comprobante pagado (o cobrado) que cubre una retención o percepción, con su pago.
/// ImporteRetenido e ImporteNeto llevan también los importes de la percepción.
/// </summary>
public sealed record DocumentoAfectadoCpe(
    string TipoDocumento,
    string Serie,
    long Correlativo,
    DateOnly FechaEmision,
    decimal TotalDocumento,
    DateOnly FechaPago,
    int NumeroPago,
    decimal ImportePago,
    decimal ImporteRetenido,
    decimal ImporteNeto)
{
    public string NumeroCompleto => $"{Serie}-{Correlativo}";
}
