/*
 * Cash movement kinds, stored as lowercase strings.
 */
namespace PuntoVenta.Core.Entidades;

public static class TipoMovimientoCaja
{
    /// <summary>
    /// Venta and Devolucion use the same text as the matching TipoKardex values.
    /// </summary>
    public const string Venta = "venta";
    public const string Ingreso = "ingreso";
    public const string Retiro = "retiro";
    public const string Gasto = "gasto";
    public const string AbonoCliente = "abono_cliente";
    public const string Devolucion = "devolucion";
}
