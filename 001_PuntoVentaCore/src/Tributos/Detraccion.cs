/*
 * Holds the detraction catalogs as fixed in-memory lists of code and name, plus a rate in percent
 * for goods and services. Monto applies a rate to a total: 1180 at 12 gives 141.6, and 1234.56 at
 * 4 gives 49.3824, which Redondeo.Monto rounds to 49.38. Buscar and the two name lookups scan the
 * lists linearly by exact code.
 */
namespace PuntoVenta.Core.Tributos;

/// <summary>
/// Detracción (SPOT): catálogo N° 54 de bienes y servicios sujetos con su tasa, y catálogo N° 59
/// de medios de pago.
/// </summary>
public static class Detraccion
{
    /// <summary>
    /// Porcentaje is a percentage, not a fraction: 10m means 10 %, which Monto divides by 100.
    /// </summary>
    public sealed record TipoDetraccion(string Codigo, string Nombre, decimal Porcentaje);

    /// <summary>
    /// Means of payment carry only a code and a name, with no rate.
    /// </summary>
    public sealed record MedioPagoDetraccion(string Codigo, string Nombre);

    /// <summary>
    /// Codes are zero-padded strings compared exactly, so a lookup for 1 does not find 001. Entries
    /// go in ascending code order, and each code appears once.
    /// </summary>
    public static readonly IReadOnlyList<TipoDetraccion> Tipos =
    [
        new("001", "Azúcar y melaza de caña", 10m),
        new("004", "Recursos hidrobiológicos", 4m),
        new("005", "Maíz amarillo duro", 4m),
        new("008", "Madera", 4m),
        new("009", "Arena y piedra", 10m),
        new("010", "Residuos, subproductos, desechos, recortes y desperdicios", 15m),
        new("012", "Intermediación laboral y tercerización", 12m),
        new("014", "Carnes y despojos comestibles", 4m),
        new("016", "Aceite de pescado", 10m),
        new("017", "Harina, polvo y pellets de pescado, crustáceos, moluscos y demás invertebrados acuáticos", 4m),
        new("019", "Arrendamiento de bienes muebles", 10m),
        new("020", "Mantenimiento y reparación de bienes muebles", 12m),
        new("021", "Movimiento de carga", 10m),
        new("022", "Otros servicios empresariales", 12m),
        new("024", "Comisión mercantil", 10m),
        new("025", "Fabricación de bienes por encargo", 10m),
        new("026", "Servicio de transporte de personas", 10m),
        new("027", "Servicio de transporte de carga", 4m),
        new("030", "Contratos de construcción", 4m),
        new("031", "Oro gravado con el IGV", 10m),
        new("034", "Minerales metálicos no auríferos", 10m),
        new("035", "Bienes exonerados del IGV", 1.5m),
        new("036", "Oro y demás minerales metálicos exonerados del IGV", 1.5m),
        new("037", "Demás servicios gravados con el IGV", 12m),
        new("039", "Minerales no metálicos", 10m),
        new("040", "Bien inmueble gravado con IGV", 4m),
        new("041", "Plomo", 15m),
    ];

    /// <summary>
    /// These codes are matched exactly in the same way. Besides the run 001 to 013, the list holds
    /// 101 to 108 and 999, all in ascending order.
    /// </summary>
    public static readonly IReadOnlyList<MedioPagoDetraccion> MediosPago =
    [
        new("001", "Depósito en cuenta"),
        new("002", "Giro"),
        new("003", "Transferencia de fondos"),
        new("004", "Orden de pago"),
        new("005", "Tarjeta de débito"),
        new("006", "Tarjeta de crédito emitida en el país por una empresa del sistema financiero"),
        new("007", "Cheques con la cláusula de NO NEGOCIABLE, INTRANSFERIBLES, NO A LA ORDEN u otra equivalente"),
        new("008", "Efectivo, por operaciones en las que no existe obligación de utilizar medio de pago"),
        new("009", "Efectivo, en los demás casos"),
        new("010", "Medios de pago usados en comercio exterior"),
        new("011", "Documentos emitidos por las EDPYMES y las cooperativas de ahorro y crédito"),
        new("012", "Tarjeta de crédito emitida en el país o en el exterior por una empresa no perteneciente al sistema financiero"),
        new("013", "Tarjetas de crédito emitidas en el exterior por empresas bancarias o financieras no domiciliadas"),
        new("101", "Transferencias - comercio exterior"),
        new("102", "Cheques bancarios - comercio exterior"),
        new("103", "Orden de pago simple - comercio exterior"),
        new("104", "Orden de pago documentario - comercio exterior"),
        new("105", "Remesa simple - comercio exterior"),
        new("106", "Remesa documentaria - comercio exterior"),
        new("107", "Carta de crédito simple - comercio exterior"),
        new("108", "Carta de crédito documentario - comercio exterior"),
        new("999", "Otros medios de pago"),
    ];

    /// <summary>Monto de la detracción: el porcentaje (en %) del total con IGV, redondeado.</summary>
    public static decimal Monto(decimal total, decimal porcentaje) => Redondeo.Monto(total * porcentaje / 100m);

    /// <summary>
    /// Returns null for a null or unknown code, since no entry has a null code. The first match
    /// wins.
    /// </summary>
    public static TipoDetraccion? Buscar(string? codigo) => Tipos.FirstOrDefault(t => t.Codigo == codigo);

    /// <summary>
    /// Falls back to the code itself, so an unknown code still prints something instead of null.
    /// </summary>
    public static string NombreBienServicio(string codigo) => Buscar(codigo)?.Nombre ?? codigo;

    /// <summary>
    /// Uses the same fallback for means of payment, searching MediosPago directly rather than going
    /// through Buscar.
    /// </summary>
    public static string NombreMedioPago(string codigo) =>
        MediosPago.FirstOrDefault(m => m.Codigo == codigo)?.Nombre ?? codigo;
}
