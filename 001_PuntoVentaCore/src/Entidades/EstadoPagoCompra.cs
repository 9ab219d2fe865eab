/*
 * Lowercase string values for a purchase's payment state: paid, pending, partial or voided.
 */
namespace PuntoVenta.Core.Entidades;

public static class EstadoPagoCompra
{
    public const string Pagada = "pagada";
    public const string Pendiente = "pendiente";
    public const string Parcial = "parcial";
    public const string Anulada = "anulada";
}
