using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Core.Peru;

/// <summary>
/// Documentos de identidad del catálogo N° 6 de SUNAT: nombre, formato y dígito verificador del RUC.
/// </summary>
public static class ValidadorDocumento
{
    private static readonly int[] PesosRuc = [5, 4, 3, 2, 7, 6, 5, 4, 3, 2];

    public static string NombreTipo(string tipoDoc) => tipoDoc switch
    {
        TipoDocumentoIdentidad.Dni => "DNI",
        TipoDocumentoIdentidad.Ruc => "RUC",
        TipoDocumentoIdentidad.CarneExtranjeria => "Carné de extranjería",
        TipoDocumentoIdentidad.Pasaporte => "Pasaporte",
        TipoDocumentoIdentidad.SinDocumento => "Sin documento",
        _ => "Doc.",
    };

    /// <summary>11 dígitos con el dígito verificador de SUNAT (módulo 11).</summary>
    public static bool EsRucValido(string? ruc)
    {
        if (ruc is null || ruc.Length != 11 || !ruc.All(char.IsAsciiDigit)) return false;
        var suma = 0;
        for (var i = 0; i < 10; i++) suma += (ruc[i] - '0') * PesosRuc[i];
        var digito = 11 - suma % 11;
        if (digito == 10) digito = 0;
        else if (digito == 11) digito = 1;
        return ruc[10] - '0' == digito;
    }

    /// <summary>null si el número vale para el tipo; si no, el mensaje para el usuario.</summary>
    public static string? Validar(string tipoDoc, string numDoc)
    {
        numDoc = (numDoc ?? "").Trim();
        if (tipoDoc == TipoDocumentoIdentidad.SinDocumento) return null;
        if (numDoc.Length == 0) return "Escriba el número de documento.";
        return tipoDoc switch
        {
            TipoDocumentoIdentidad.Dni => numDoc.Length == 8 && numDoc.All(char.IsAsciiDigit)
                ? null : "El DNI debe tener 8 dígitos.",
            TipoDocumentoIdentidad.Ruc => EsRucValido(numDoc) ? null : "El RUC no es válido.",
            TipoDocumentoIdentidad.CarneExtranjeria or TipoDocumentoIdentidad.Pasaporte =>
                numDoc.Length <= 12 && numDoc.All(char.IsAsciiLetterOrDigit)
                    ? null : "El documento admite hasta 12 letras o dígitos.",
            _ => "Tipo de documento no válido.",
        };
    }

    /// <summary>8 dígitos: DNI ("1"); 11 dígitos: RUC ("6"); otro caso, null.</summary>
    public static string? DeducirTipo(string numero)
    {
        numero = (numero ?? "").Trim();
        if (!numero.All(char.IsAsciiDigit)) return null;
        return numero.Length switch
        {
            8 => TipoDocumentoIdentidad.Dni,
            11 => TipoDocumentoIdentidad.Ruc,
            _ => null,
        };
    }
}
