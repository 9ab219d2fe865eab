/*
 * Kardex movement kinds, stored as lowercase text and compared as exact strings.
 */
namespace PuntoVenta.Core.Entidades;

public static class TipoKardex
{
    public const string Compra = "compra";

    public const string Venta = "venta";
    public const string Ajuste = "ajuste";
    public const string Merma = "merma";
    public const string Devolucion = "devolucion";
    public const string Produccion = "produccion";
    /// <summary>
    /// Separate from Devolucion, which is a different stored value.
    /// </summary>
    public const string DevolucionProveedor = "devolucion_proveedor";
}
