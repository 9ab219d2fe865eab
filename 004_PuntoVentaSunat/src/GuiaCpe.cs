/*
 * Holds the transfer-reason codes as two-digit strings, a table pairing each code with a display
 * label, and small records for the carrier, the driver and an XML text paired with a hash.
 */
namespace PuntoVenta.Sunat;

/// <summary>Motivo de traslado. Los más comunes.</summary>
public static class MotivoTraslado
{
    public const string Venta = "01";
    public const string Compra = "02";
    public const string VentaEntregaTerceros = "03";
    public const string TrasladoEstablecimientos = "04";
    public const string Consignacion = "05";
    public const string Devolucion = "06";
    public const string Otros = "13";
    public const string VentaSujetaConfirmacion = "14";

    /// <summary>
    /// Motivos de traslado cuyo destinatario corresponde al propio remitente (compra / traslado
    /// entre establecimientos).
    /// </summary>
    public static bool DestinatarioEsRemitente(string motivo) =>
        motivo is Compra or TrasladoEstablecimientos;

    /// <summary>
    /// Nombre looks codes up in this table, so a code constant missing from it shows only as its
    /// bare code.
    /// </summary>
    public static readonly (string Codigo, string Nombre)[] Todos =
    [
        (Venta, "01 Venta"),
        (Compra, "02 Compra"),
        (VentaEntregaTerceros, "03 Venta con entrega a terceros"),
        (TrasladoEstablecimientos, "04 Traslado entre establecimientos de la misma empresa"),
        (Consignacion, "05 Consignación"),
        (Devolucion, "06 Devolución"),
        (VentaSujetaConfirmacion, "14 Venta sujeta a confirmación del comprador"),
        (Otros, "13 Otros")
    ];

    /// <summary>
    /// With no match, FirstOrDefault returns the default tuple, whose Nombre is null, so the code
    /// itself comes back; for example, Nombre("99") gives "99" and Nombre("04") gives the full
    /// label.
    /// </summary>
    public static string Nombre(string codigo) =>
        Todos.FirstOrDefault(m => m.Codigo == codigo).Nombre ?? codigo;
}

public sealed record TransportistaGre(string Ruc, string RazonSocial, string RegistroMtc);

public sealed record ConductorGre(string TipoDoc, string NumDoc, string Nombres, string Apellidos, string Licencia);

public sealed record XmlFirmado(string Xml, string Hash);
