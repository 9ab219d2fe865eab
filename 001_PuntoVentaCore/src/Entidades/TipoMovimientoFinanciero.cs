/*
 * Direction of a financial movement: money in or money out.
 */
namespace PuntoVenta.Core.Entidades;

public static class TipoMovimientoFinanciero
{
    public const string Ingreso = "ingreso";
    public const string Egreso = "egreso";
}
