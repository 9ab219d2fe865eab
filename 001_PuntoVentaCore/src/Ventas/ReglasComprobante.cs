using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Reglas del comprobante antes de hablar con SUNAT. Se validan acá para
/// devolver un error claro en vez de que SUNAT rechace el XML.
/// </summary>
public static class ReglasComprobante
{
    // Boletas sin identificación solo hasta este monto; por encima se pide cliente.
    public const decimal MontoBoletaRequiereIdentificacion = 700m;

    /// <summary>
    /// Mensaje de error, o null si el comprobante se puede emitir.
    /// </summary>
    public static string? Validar(string tipoComprobante, ClienteVenta? cliente, decimal total)
    {
        switch (tipoComprobante)
        {
            case "03":
                // A document type of "0" counts as unidentified, the same as having no customer.
                if (total > MontoBoletaRequiereIdentificacion && (cliente == null ||
                    cliente.TipoDoc == "0"))
                    return $"Boleta mayor a S/ {MontoBoletaRequiereIdentificacion:0}: " +
                           "es obligatorio identificar al cliente. Presione F4.";
                return null;
            case "01":
                // An invoice needs a customer whose document type is "6"; the RUC digits are
                // checked only after that.
                if (cliente == null || cliente.TipoDoc != "6")
                    return "La factura necesita un cliente con RUC. "
                         + "Presione F4 para asignarlo o F5 para cambiar a boleta.";
                if (!ValidadorDocumento.EsRucValido(cliente.NumDoc))
                    return "El RUC del cliente no es válido. Presione F4 y corríjalo.";
                return null;
            // "NV" goes through with no customer or amount checks.
            case "NV":
                return null;
            default:
                // Any other type code is refused on the sales screen, so a new code needs its own
                // case here.
                return "Tipo de comprobante no permitido en la pantalla de venta.";
        }
    }
}
