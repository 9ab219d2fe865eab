namespace PuntoVenta.Core;

/// <summary>
/// Identidad pública del producto (nombre y autoría). Es la ÚNICA fuente para mostrar el nombre de la
/// app y los datos del autor: si el producto se renombra, basta cambiar este archivo. El espacio de
/// nombres conserva el identificador técnico "PuntoVenta" sin alterar.
/// </summary>
public static class IdentidadProducto
{
    /// <summary>
    /// Display strings only. NombreTecnico mirrors the "PuntoVenta" namespace root, which stays
    /// unchanged when the visible name changes.
    /// </summary>
    public const string NombreVisible = "TELVENIX";
    public const string NombreTecnico = "PuntoVenta";
    public const string Descripcion = "Punto de venta y facturación electrónica";
    public const string Autor = "TELVENIX";
    public const string Web = "www.telvenix.example";
    public const string Telefono = "900 000 000";
    public const string Correo = "contacto@telvenix.example";
}
