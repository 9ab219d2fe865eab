using PuntoVenta.Core.Peru;

namespace PuntoVenta.Core.Reportes;

/// <summary>
/// Columna de un reporte. <see cref="Ancho"/> es el peso relativo de las columnas de texto; las
/// numéricas se alinean a la derecha.
/// </summary>
public sealed record ColumnaReporte(string Titulo, TipoDato Tipo = TipoDato.Texto, double Ancho = 1)
{
    public bool Derecha => Tipo is TipoDato.Monto or TipoDato.Cantidad or TipoDato.Entero;
}

/// <summary>
/// Tabla de un reporte: la llenan los servicios, la muestra la pantalla y la imprime el PDF.
/// </summary>
public sealed class TablaReporte
{
    private readonly List<object?[]> _filas = new();

    public TablaReporte(string titulo, string? subtitulo, IReadOnlyList<ColumnaReporte> columnas)
    {
        Titulo = titulo;
        Subtitulo = subtitulo;
        Columnas = columnas;
    }

    public string Titulo { get; }
    public string? Subtitulo { get; }
    public IReadOnlyList<ColumnaReporte> Columnas { get; }
    public IReadOnlyList<object?[]> Filas => _filas;

    /// <summary>Fila de totales al pie (null si el reporte no lleva).</summary>
    public object?[]? Totales { get; set; }

    public void Agregar(params object?[] valores) => _filas.Add(valores);

    /// <summary>El valor como texto, según el tipo de su columna.</summary>
    public string Formatear(object? valor, int columna)
    {
        var cultura = ConfiguracionRegional.Cultura;
        var tipo = columna < Columnas.Count ? Columnas[columna].Tipo : TipoDato.Texto;
        return (valor, tipo) switch
        {
            (null, _) => "",
            (DateTime f, TipoDato.FechaHora) => f.ToString("dd/MM/yyyy HH:mm", cultura),
            (DateTimeOffset f, TipoDato.FechaHora) => f.ToString("dd/MM/yyyy HH:mm", cultura),
            (DateTime f, _) => f.ToString("dd/MM/yyyy", cultura),
            (DateTimeOffset f, _) => f.ToString("dd/MM/yyyy", cultura),
            (DateOnly f, _) => f.ToString("dd/MM/yyyy", cultura),
            (string s, _) => s,
            (IFormattable n, TipoDato.Monto) => n.ToString("#,##0.00", cultura),
            (IFormattable n, TipoDato.Cantidad) => n.ToString("#,##0.###", cultura),
            (IFormattable n, TipoDato.Entero) => n.ToString("0", cultura),
            (IFormattable n, _) => n.ToString(null, cultura),
            _ => valor.ToString() ?? "",
        };
    }
}
