/*
 * Plain records holding what the ticket generators print: the company header, each sale line and a
 * detraction block.
 */
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Datos de la empresa que encabezan los tickets.
/// </summary>
public sealed record DatosEmpresa(string RazonSocial, string Ruc, string Direccion,
    string Telefono)
{
    /// <summary>
    /// A blank NombreComercial or RegistroMtc is left off the tickets. Mensaje has default text, so
    /// the sales-ticket footer carries a closing line unless Mensaje is set blank.
    /// </summary>
    public string NombreComercial { get; init; } = "";
    public string Email { get; init; } = "";
    public string Mensaje { get; init; } = "Gracias por su compra";
    public string RutaLogo { get; init; } = "";
    public string RegistroMtc { get; init; } = "";
}

public sealed record LineaTicket(decimal Cantidad, string UnidadMedida,
    string Descripcion, decimal PrecioUnitario, decimal Importe);

public sealed record DetraccionTicket(string Codigo, string Nombre, decimal Base,
    decimal Porcentaje, decimal Monto, string Cuenta, string MedioPago);
