/*
 * Builds the pipe-separated text for a receipt QR code from the issuer, document, amounts, date,
 * buyer and summary value.
 */
using System.Globalization;

namespace PuntoVenta.Sunat;

public sealed record ContenidoQr(
    string RucEmisor,
    string TipoDocumento,
    string Serie,
    long Numero,
    decimal MontoTotalIgv,
    decimal MontoTotal,
    DateOnly FechaEmision,
    string? TipoDocumentoAdquirente,
    string? NumeroDocumentoAdquirente,
    string ValorResumen)
{
    public const char Separador = '|';

    /// <summary>
    /// Field order is fixed, and the culture-invariant formats give amounts like 118.50 and dates
    /// like 2024-01-31. Missing buyer fields become empty, so the positions stay the same.
    /// </summary>
    public string Texto() => string.Join(
        Separador,
        RucEmisor, TipoDocumento, Serie, Numero.ToString(CultureInfo.InvariantCulture),
        MontoTotalIgv.ToString("0.00", CultureInfo.InvariantCulture),
        MontoTotal.ToString("0.00", CultureInfo.InvariantCulture),
        FechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TipoDocumentoAdquirente ?? "", NumeroDocumentoAdquirente ?? "",
        ValorResumen);
}
