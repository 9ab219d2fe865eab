/*
 * Builds base file names for single documents and for summaries, throwing an exception for any
 * malformed part before formatting. It then derives the XML, ZIP and CDR names from a base name by
 * adding an extension or a prefix.
 */
using System.Text.RegularExpressions;

namespace PuntoVenta.Sunat;

// Convención de nombres de archivo. El campo tipo es de 2 dígitos.
public static partial class NombreArchivoSunat
{
    public static string Comprobante(string rucEmisor, string tipo, string serie, long correlativo)
    {
        ValidarRuc(rucEmisor);
        if (!TipoRegex().IsMatch(tipo)) throw new ArgumentException("El tipo de documento debe tener 2 dígitos.", nameof(tipo));
        if (!SerieRegex().IsMatch(serie)) throw new ArgumentException("La serie debe tener 4 caracteres alfanuméricos.", nameof(serie));
        // The correlative is not zero-padded: with RUC 20123456789, tipo 01, serie F001 and
        // correlativo 123 the result is 20123456789-01-F001-123.
        if (correlativo is < 1 or > 99999999) throw new ArgumentOutOfRangeException(nameof(correlativo));
        return $"{rucEmisor}-{tipo}-{serie}-{correlativo}";
    }

    // tipoResumen: "RC" (resumen diario) o "RA" (comunicación de baja).
    public static string Resumen(string rucEmisor, string tipoResumen, DateOnly fechaGeneracion, int correlativo)
    {
        ValidarRuc(rucEmisor);
        if (tipoResumen is not ("RC" or "RA")) throw new ArgumentException("Tipo de resumen: RC o RA.", nameof(tipoResumen));
        if (correlativo is < 1 or > 99999) throw new ArgumentOutOfRangeException(nameof(correlativo));
        // The date is written as eight digits (year, month, day), and the correlative is not
        // padded.
        return $"{rucEmisor}-{tipoResumen}-{fechaGeneracion:yyyyMMdd}-{correlativo}";
    }

    public static string Xml(string nombreBase) => nombreBase + ".xml";

    public static string Zip(string nombreBase) => nombreBase + ".zip";

    public static string Cdr(string nombreBase) => "R-" + nombreBase + ".zip";

    private static void ValidarRuc(string ruc)
    {
        if (!RucRegex().IsMatch(ruc)) throw new ArgumentException("El RUC del emisor debe tener 11 dígitos.", nameof(ruc));
    }

    [GeneratedRegex("^\\d{11}$")]
    private static partial Regex RucRegex();

    [GeneratedRegex("^\\d{2}$")]
    private static partial Regex TipoRegex();

    /// <summary>
    /// Only uppercase letters and digits are accepted, so a lowercase serie such as f001 is
    /// rejected.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{4}$")]
    private static partial Regex SerieRegex();
}
