/*
 * Sale states as stored strings; Venta.Estado starts as Completada by default.
 */
namespace PuntoVenta.Core.Entidades;

public static class EstadoVenta
{
    public const string Completada = "completada";
    public const string Anulada = "anulada";
}
