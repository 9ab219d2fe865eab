namespace PuntoVenta.Core.Entidades;

/// <summary>Entrada o salida de dinero del cajón durante un turno.</summary>
public class MovimientoCaja : EntidadBase
{
    public long CajaSesionId { get; set; }
    public CajaSesion? CajaSesion { get; set; }
    /// <summary>Ver TipoMovimientoCaja.</summary>
    public string Tipo { get; set; } = TipoMovimientoCaja.Ingreso;
    public string Concepto { get; set; } = "";
    [Decimales(2)] public decimal Monto { get; set; }
    /// <summary>Venta, gasto u otro registro que originó el movimiento.</summary>
    public long? ReferenciaId { get; set; }
    public long UsuarioId { get; set; }
}
