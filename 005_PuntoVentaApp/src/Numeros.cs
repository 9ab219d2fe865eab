using System.Globalization;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.App;

/// <summary>
/// Lectura y formato de montos para los campos de la caja.
/// La lectura usa siempre la cultura invariante, para no depender de la configuración regional de Windows.
/// </summary>
public static class Numeros
{
    public static bool TryLeer(string? texto, out decimal valor)
    {
        valor = 0;
        if (string.IsNullOrWhiteSpace(texto)) return false;
        // "S/ 1,250.50" becomes "1,250.50", and the comma is then dropped, giving 1250.50.
        var limpio = texto.Trim().Replace("S/", "").Replace(" ", "");
        // La coma es el decimal cuando no hay punto: "40,5" → 40.5.
        if (limpio.Contains(',') && !limpio.Contains('.')) limpio = limpio.Replace(',', '.');
        else limpio = limpio.Replace(",", "");
        // Thousands separators are not allowed. "1,250" without a point reads as 1.25, and
        // "1.250,50" becomes "1.25050".
        return decimal.TryParse(limpio, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out valor);
    }

    /// <summary>Lee un monto escrito por el usuario; si no es un número, la validación del formulario muestra el error.</summary>
    public static decimal Leer(string? texto) =>
        TryLeer(texto, out var valor) ? valor : throw new InvalidOperationException($"«{texto}» no es un número válido.");

    /// <summary>
    /// Uses the regional culture, unlike reading, so the separators depend on
    /// ConfiguracionRegional.
    /// </summary>
    public static string Monto(decimal v) => v.ToString("#,##0.00", ConfiguracionRegional.Cultura);

    /// <summary>Cantidades sin decimales de más: 3 panes y no 3.000.</summary>
    public static string Cantidad(decimal v) => v == decimal.Truncate(v)
        ? v.ToString("0", CultureInfo.InvariantCulture)
        : v.ToString("0.000", CultureInfo.InvariantCulture);
}
