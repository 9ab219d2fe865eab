using System.Globalization;

namespace PuntoVenta.Core.Texto;

/// <summary>
/// Vencimiento de un lote tal como se escribe en la caja: "31/12/2027" o solo mes y año
/// "12/2027" (el lote vence el último día de ese mes). El año puede ir con dos cifras (27 = 2027)
/// y el separador puede ser "/", "-" o ".".
/// </summary>
public static class FechaVencimiento
{
    /// <summary>La fecha leída, o null si el texto no es una fecha válida.</summary>
    public static DateOnly? Leer(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var partes = texto.Trim().Split('/', '-', '.');
        if (partes.Length is < 2 or > 3) return null;
        var numeros = new int[partes.Length];
        for (var i = 0; i < partes.Length; i++)
            if (!int.TryParse(partes[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out numeros[i])) return null;

        int anio = numeros[^1] < 100 ? 2000 + numeros[^1] : numeros[^1];
        int mes = numeros[^2];
        if (anio > 9999 || mes is < 1 or > 12) return null;
        int dia = partes.Length == 3 ? numeros[0] : DateTime.DaysInMonth(anio, mes);
        return dia >= 1 && dia <= DateTime.DaysInMonth(anio, mes) ? new DateOnly(anio, mes, dia) : null;
    }
}
