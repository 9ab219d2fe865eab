namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Movimiento de la cuenta de crédito de un cliente (venta al crédito o abono), con el saldo que
/// deja.
/// </summary>
public class CreditoMovimiento : EntidadBase
{
    public long ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>venta | abono.</summary>
    public string Tipo { get; set; } = "";
    [Decimales(2)] public decimal Monto { get; set; }
    [Decimales(2)] public decimal SaldoResultante { get; set; }
    public long? VentaId { get; set; }
    public long UsuarioId { get; set; }
}
