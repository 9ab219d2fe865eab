#nullable disable
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace PuntoVenta.Data;

/// <summary>
/// Convierte <c>decimal</c> ⇄ <c>long</c> multiplicando/dividiendo por
/// <c>10^decimales</c> al leer y escribir.
///
/// El argumento: SQLite no guarda <c>decimal</c> de forma nativa; el proveedor
/// lo convierte a <c>REAL</c> (double). Eso vuelve inconsistentes los totales al
/// recalcular y deja sumas que solo cuadran “por suerte”. Con enteros
/// escalados, los céntimos quedan SIEMPRE exactos y las comparaciones
/// matemáticas (igualdad, sumas) son confiables.
/// </summary>
internal static class ConvertidorDecimalEscalado
{
    /// <summary>
    /// Crea un convertidor decimal⇄long para <paramref name="decimales"/>
    /// posiciones decimales.
    /// </summary>
    public static ValueConverter Crear(int decimales, Type tipoClr)
    {
        // Example: decimales = 2 gives factor 100, so 12.35m is stored as 1235 and read back as
        // 12.35m.
        var factor = Potencia(decimales);

        if (tipoClr == typeof(decimal))
        {
            return new ValueConverter<decimal, long>(
                v => AEntero(v, factor),
                v => v / factor);
        }

        // decimal?: los nulos pasan como nulos en ambos sentidos.
        return new ValueConverter<decimal?, long?>(
            v => v.HasValue ? AEntero(v.Value, factor) : null,
            v => v.HasValue ? v.Value / factor : null);
    }

    /// <summary>Convierte escalado a entero con comprobación de exactitud.</summary>
    public static long AEntero(decimal valor, decimal factor)
    {
        var escalado = valor * factor;
        // The value is rejected, not rounded. With factor 100, 1.005m scales to 100.5 and throws,
        // so a stored amount never loses a fraction silently.
        if (escalado != decimal.Truncate(escalado))
        {
            throw new InvalidOperationException(
                $"El valor {valor} tiene más decimales de los que admite la columna (factor {factor}).");
        }
        // The cast throws OverflowException when the scaled value is outside the long range.
        return (long)escalado;
    }

    private static decimal Potencia(int decimales)
    {
        decimal f = 1m;
        // A decimales of zero or less leaves the factor at 1.
        for (var i = 0; i < decimales; i++) f *= 10m;
        return f;
    }
}
