namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Fórmula de producción: un producto se fabrica consumiendo sus insumos.
/// El rendimiento dice cuántas unidades del producto deja la receta tal como
/// está escrita (80 kg de harina → 1000 panes, rinde 1000).
/// </summary>
public class Receta : EntidadBase
{
    public string Nombre { get; set; } = "";
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    /// <summary>
    /// Units per batch as written, used as the divisor to scale inputs; for 500 units at a yield of
    /// 1000, each input is halved. It defaults to 1 and must not be zero.
    /// </summary>
    [Decimales(3)] public decimal Rendimiento { get; set; } = 1;
    public string? Instrucciones { get; set; }
    public bool Activa { get; set; } = true;
    public List<RecetaInsumo> Insumos { get; set; } = new();
}

public class RecetaInsumo : EntidadBase
{
    public long RecetaId { get; set; }
    public Receta? Receta { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    /// <summary>Cantidad de este insumo por una tanda de la receta.</summary>
    [Decimales(3)] public decimal Cantidad { get; set; }
}

/// <summary>Estados válidos de una orden de producción.</summary>
public static class EstadoOrdenProduccion
{
    /// <summary>
    /// Only finishing an order moves stock; a planned order can be cancelled with no effect on the
    /// ledger.
    /// </summary>
    public const string Planificada = "planificada";
    public const string Terminada = "terminada";
    public const string Anulada = "anulada";

    public static string Nombre(string estado) => estado switch
    {
        Planificada => "Planificada",
        Terminada => "Terminada",
        Anulada => "Anulada",
        _ => estado
    };
}

/// <summary>
/// Una tanda de producción. Planificada no mueve nada; al terminarla se
/// descuentan los insumos (kardex de egreso) y se ingresa el producto
/// terminado valorizado al costo real de los insumos consumidos.
/// </summary>
public class OrdenProduccion : EntidadBase
{
    public long Numero { get; set; }
    public long RecetaId { get; set; }
    public Receta? Receta { get; set; }
    /// <summary>Copia del producto de la receta (lo que ingresa al terminar).</summary>
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    [Decimales(3)] public decimal CantidadPlanificada { get; set; }
    /// <summary>
    /// May differ from the planned quantity; the unit cost comes from the cost of inputs actually
    /// consumed divided by this amount.
    /// </summary>
    [Decimales(3)] public decimal CantidadProducida { get; set; }
    public DateOnly Fecha { get; set; }
    public string Estado { get; set; } = EstadoOrdenProduccion.Planificada;
    public DateTime? TerminadaEn { get; set; }
    [Decimales(2)] public decimal CostoTotal { get; set; }
    /// <summary>
    /// Six decimals so that a total in cents divided over many units keeps precision.
    /// </summary>
    [Decimales(6)] public decimal CostoUnitario { get; set; }
    public string? Nota { get; set; }

    /// <summary>Máquina que produjo la tanda (planta). Opcional.</summary>
    public long? MaquinaId { get; set; }
    public Maquina? Maquina { get; set; }
    public long? OperarioId { get; set; }
    public Operario? Operario { get; set; }
    /// <summary>Lote interno del producto fabricado (trazabilidad de planta).</summary>
    public string? LoteProduccion { get; set; }

    public long UsuarioId { get; set; }

    /// <summary>
    /// Same OP- prefix as sales opportunities, but padded to six digits.
    /// </summary>
    public string NumeroTexto => $"OP-{Numero:D6}";
    public List<OrdenProduccionInsumo> Insumos { get; set; } = new();
}
