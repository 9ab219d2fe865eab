using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Core.Entidades;

public class Venta : EntidadBase
{
    public long NumeroInterno { get; set; }
    public long CajaSesionId { get; set; }
    public CajaSesion? CajaSesion { get; set; }
    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public long? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }

    public DateTime FechaHora { get; set; }
    /// <summary>
    /// A sale starts as Completada. MotivoAnulacion stays null unless a reason for voiding is
    /// recorded.
    /// </summary>
    public string Estado { get; set; } = EstadoVenta.Completada;

    /// <summary>
    /// Totals are kept per IGV treatment (taxed, exempt, unaffected), each at 2 decimals, matching
    /// how the receipt reports them.
    /// </summary>
    [Decimales(2)] public decimal SubtotalGravado { get; set; }
    [Decimales(2)] public decimal SubtotalExonerado { get; set; }
    [Decimales(2)] public decimal SubtotalInafecto { get; set; }
    [Decimales(2)] public decimal Igv { get; set; }
    [Decimales(2)] public decimal Icbper { get; set; }
    [Decimales(2)] public decimal DescuentoTotal { get; set; }
    [Decimales(2)] public decimal Total { get; set; }

    // Detracciones
    public string? DetraccionCodigo { get; set; }
    [Decimales(2)] public decimal DetraccionPorcentaje { get; set; }
    [Decimales(2)] public decimal DetraccionMonto { get; set; }

    public string? MotivoAnulacion { get; set; }

    /// <summary>
    /// These lists start empty, so a sale can be built line by line without null checks.
    /// </summary>
    public List<VentaDetalle> Detalles { get; set; } = new();
    public List<Pago> Pagos { get; set; } = new();
}

public class VentaDetalle : EntidadBase
{
    public long VentaId { get; set; }
    public Venta? Venta { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }

    // Descripción y unidad se copian del producto al momento de la venta
    // para que el comprobante no cambie si se edita el producto después.
    public string Descripcion { get; set; } = "";
    public string UnidadMedida { get; set; } = Tributos.UnidadMedida.Unidad;

    /// <summary>
    /// Three decimals so weighed goods fit, e.g. 1.250 kg.
    /// </summary>
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(2)] public decimal PrecioUnitario { get; set; }     // con IGV incluido
    /// <summary>
    /// Ten decimals because this value is derived from the IGV-inclusive price. At 18%, 10.00 /
    /// 1.18 = 8.4745762712. Rounding it to 2 decimals would drift by cents once multiplied by
    /// quantity.
    /// </summary>
    [Decimales(10)] public decimal ValorUnitario { get; set; }     // sin IGV
    [Decimales(2)] public decimal ValorVenta { get; set; }
    [Decimales(2)] public decimal Igv { get; set; }
    [Decimales(2)] public decimal Descuento { get; set; }
    [Decimales(2)] public decimal Importe { get; set; }

    /// <summary>
    /// "10" is the taxed-operation code, so a line counts as IGV-taxed unless set otherwise.
    /// </summary>
    public string AfectacionIgv { get; set; } = "10";

    // Presentación usada en esta línea (caja, paquete, etc.). Null = venta por unidad base.
    // El Factor y PrecioUnitario ya reflejan la presentación; aquí solo se guarda el vínculo.
    public long? PresentacionId { get; set; }

    // Factor de conversión a unidad base QUE RIGIÓ EN EL MOMENTO DE LA VENTA. Se guarda por la
    // misma razón que Descripcion y UnidadMedida: que el comprobante y el kardex no cambien si
    // después se edita la presentación. Para reconstruir una venta NO se puede leer el factor
    // "actual" de la presentación; siempre del detalle.
    [Decimales(3)] public decimal Factor { get; set; } = 1m;
}
