/*
 * Reads a spreadsheet or delimited text file as rows of strings, choosing the reader from the
 * lowercased extension. Leer checks the extension at once and throws for any other extension. The
 * readers are iterators, so the file is opened only when the rows are enumerated. Excel cells
 * become invariant-culture text, and text lines are split by Partir with a separator detected
 * once.
 */
using System.Globalization;
using MiniExcelLibs;

namespace PuntoVenta.Core.Texto;

/// <summary>
/// Lee una tabla (Excel .xlsx, o texto .csv/.txt separado por comas, punto y coma o tabuladores)
/// fila por fila como textos. La primera fila que devuelve es la cabecera del archivo.
/// </summary>
public static class LectorTabla
{
    public static IEnumerable<string[]> Leer(string ruta)
    {
        var extension = Path.GetExtension(ruta).ToLowerInvariant();
        return extension switch
        {
            ".xlsx" or ".xlsm" => LeerExcel(ruta),
            ".csv" or ".txt" or ".tsv" => LeerTexto(ruta),
            _ => throw new NotSupportedException(
                "Formato no soportado: guarde el archivo como Excel (.xlsx) o CSV."),
        };
    }

    private static IEnumerable<string[]> LeerExcel(string ruta)
    {
        // With useHeaderRow false, the header arrives as an ordinary first row.
        foreach (IDictionary<string, object?> fila in MiniExcel.Query(ruta, useHeaderRow: false))
            yield return fila.Values.Select(Texto).ToArray();
    }

    private static string Texto(object? valor) => valor switch
    {
        null => "",
        DateTime f => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
        IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
        _ => valor.ToString() ?? "",
    };

    private static IEnumerable<string[]> LeerTexto(string ruta)
    {
        char? separador = null;
        foreach (var linea in File.ReadLines(ruta))
        {
            if (separador is null)
            {
                if (linea.Length == 0) continue;
                // Only the first non-empty line decides the separator: whichever of tab, semicolon
                // or comma occurs most. Ties keep this order, so a line with none of them picks
                // tab. Example: a;b,c;d picks ';'.
                separador = new[] { '\t', ';', ',' }.OrderByDescending(c => linea.Count(x => x == c)).First();
            }
            yield return Partir(linea, separador.Value);
        }
    }

    // Campos entre comillas pueden llevar el separador; "" dentro de comillas es una comilla.
    private static string[] Partir(string linea, char separador)
    {
        var campos = new List<string>();
        var actual = new System.Text.StringBuilder();
        var comillas = false;
        for (var i = 0; i < linea.Length; i++)
        {
            var c = linea[i];
            if (comillas)
            {
                // Example with ',': the line "a,""b""",c gives the fields a,"b" and c.
                if (c == '"' && i + 1 < linea.Length && linea[i + 1] == '"') { actual.Append('"'); i++; }
                else if (c == '"') comillas = false;
                else actual.Append(c);
            }
            else if (c == '"') comillas = true;
            else if (c == separador) { campos.Add(actual.ToString()); actual.Clear(); }
            else actual.Append(c);
        }
        // The last field is added after the loop, so a trailing separator yields an empty final
        // field and an empty line yields one empty field.
        campos.Add(actual.ToString());
        return campos.ToArray();
    }
}
