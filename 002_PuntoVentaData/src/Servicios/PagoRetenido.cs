/*
 * Holds a long identifier and a decimal amount as one immutable value.
 */
namespace PuntoVenta.Data.Servicios
{
    /// <summary>
    /// Being a record, equality compares both values.
    /// </summary>
    public sealed record PagoRetenido(long CompraId, decimal ImportePago);
}
