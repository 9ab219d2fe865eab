/*
 * Turns an amount into the uppercase Spanish words of the SUNAT legend. Convertir rounds the
 * amount and splits it into whole soles and cents. Numero breaks the whole part into millions,
 * thousands and a remainder below 1000, and Cientos spells each three-digit group from the word
 * tables. Apocopar shortens a trailing UNO before MIL or MILLONES. The sign is dropped.
 */
namespace PuntoVenta.Core.Texto;

/// <summary>
/// El monto en letras de la leyenda SUNAT: 1234.50 con "SOLES" da
/// "SON: MIL DOSCIENTOS TREINTA Y CUATRO CON 50/100 SOLES".
/// </summary>
public static class ImporteEnLetras
{
    /// <summary>
    /// Indexed directly by values 0 to 29, because Spanish writes each of these as one word. Index
    /// 0 is never used, since Cientos returns early when the last two digits are 0 and only looks
    /// up units above 0.
    /// </summary>
    private static readonly string[] Unidades =
    [
        "", "UNO", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO", "NUEVE", "DIEZ",
        "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE", "DIECISÉIS", "DIECISIETE", "DIECIOCHO", "DIECINUEVE",
        "VEINTE", "VEINTIUNO", "VEINTIDÓS", "VEINTITRÉS", "VEINTICUATRO", "VEINTICINCO", "VEINTISÉIS",
        "VEINTISIETE", "VEINTIOCHO", "VEINTINUEVE",
    ];

    private static readonly string[] Decenas =
        ["", "", "", "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA"];

    private static readonly string[] Centenas =
    [
        "", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS", "SEISCIENTOS",
        "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS",
    ];

    public static string Convertir(decimal monto, string moneda)
    {
        // Rounding first keeps the cents an exact integer: 0.005 becomes 0.01, and -3 is spelled
        // as TRES.
        monto = Math.Round(Math.Abs(monto), 2, MidpointRounding.AwayFromZero);
        var entero = (long)decimal.Truncate(monto);
        var centimos = (int)((monto - entero) * 100);
        var letras = entero == 0 ? "CERO" : Numero(entero);
        return $"SON: {letras} CON {centimos:00}/100 {moneda}";
    }

    private static string Numero(long n)
    {
        var partes = new List<string>();
        var millones = n / 1_000_000;
        var miles = n / 1000 % 1000;
        var resto = n % 1000;
        if (millones > 0)
            partes.Add(millones == 1 ? "UN MILLÓN" : Apocopar(Numero(millones)) + " MILLONES");
        // Example: 31000 gives miles 31, Cientos gives TREINTA Y UNO, and Apocopar makes TREINTA Y
        // UN MIL. 100000 goes through the CIEN case and gives CIEN MIL.
        if (miles > 0)
            partes.Add(miles == 1 ? "MIL" : Apocopar(Cientos((int)miles)) + " MIL");
        if (resto > 0)
            partes.Add(Cientos((int)resto));
        return string.Join(" ", partes);
    }

    // Delante de MIL y MILLONES, "UNO" se apocopa: VEINTIÚN MIL, CIENTO UN MILLONES.
    private static string Apocopar(string s) =>
        s.EndsWith("VEINTIUNO") ? s[..^3] + "ÚN" : s.EndsWith("UNO") ? s[..^1] : s;

    private static string Cientos(int n)
    {
        if (n == 100) return "CIEN";
        var c = n / 100;
        var r = n % 100;
        var texto = Centenas[c];
        if (r == 0) return texto;
        var dec = r < 30 ? Unidades[r] : Decenas[r / 10] + (r % 10 > 0 ? " Y " + Unidades[r % 10] : "");
        return c > 0 ? texto + " " + dec : dec;
    }
}
