using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Una línea del carrito: el ProductoVenta congelado + el cálculo tributario de esa línea.
/// </summary>
public sealed class LineaCarrito
{
    /// <summary>
    /// Internal, so lines are created only inside this assembly, always with a frozen product and
    /// its calculation.
    /// </summary>
    internal LineaCarrito(ProductoVenta producto, LineaCalculada calculo)
    { Producto = producto; Calculo = calculo; }

    public ProductoVenta Producto { get; internal set; }
    public LineaCalculada Calculo { get; internal set; }
    /// <summary>
    /// Once set, the choice between public and wholesale price stays as the user chose it.
    /// </summary>
    public bool MayoreoManual { get; internal set; }                  // true una vez que el usuario eligió publico/mayoreo a mano
    public decimal DescuentoPorcentaje { get; internal set; }         // descuento manual (0–100)

    /// <summary>
    /// Read from the calculation, so it changes only when Calculo is replaced.
    /// </summary>
    public decimal Cantidad => Calculo.Cantidad;
    public string Descripcion => Producto.Nombre;
    /// <summary>
    /// If Calculo.PrecioVenta equals PrecioMayoreo, EnMayoreo reports the line as wholesale, as
    /// long as that price is positive and differs from the normal price.
    /// </summary>
    public decimal PrecioUnitario => Calculo.PrecioVenta;  // unitario CON IGV
    public decimal Importe => Calculo.Importe;

    /// <summary>Descuento de la línea INCLUIDO IGV: monto redondeado de precio × cantidad menos el importe.</summary>
    public decimal DescuentoConIgv => Redondeo.Monto(PrecioUnitario * Cantidad) - Importe;

    /// <summary>True cuando el precio aplicado es el de mayoreo (precio distinto al precio de venta normal).</summary>
    public bool EnMayoreo =>
        Producto.PrecioMayoreo is { } pm && pm > 0 && PrecioUnitario == pm && PrecioUnitario != Producto.PrecioVenta;
}
