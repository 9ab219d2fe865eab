namespace PuntoVenta.Data.Servicios
{
    /// <summary>
    /// Una línea de detalle de un servicio profesional.
    /// Si <c>ProductoId</c> no es null, el servicio viene del catálogo. Si es null, el
    /// servicio es ad-hoc, con descripción y monto ingresados a mano.
    /// </summary>
    /// <param name="ProductoId">Id del servicio en el catálogo, o null si no está en el catálogo.</param>
    /// <param name="Descripcion">Descripción del servicio.</param>
    /// <param name="Cantidad">Cantidad de unidades del servicio.</param>
    /// <param name="PrecioUnitario">Precio unitario.</param>
    public sealed record LineaServicioIngresada(
        long? ProductoId,
        string Descripcion,
        decimal Cantidad,
        decimal PrecioUnitario);
}
