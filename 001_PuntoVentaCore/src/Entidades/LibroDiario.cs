/*
 * Stores hand-entered journal entries and the base chart of accounts. An AsientoManual owns its
 * lines through Lineas, and each line points back through AsientoManualId. Each line names its
 * account only by CuentaCodigo, a plain string, so nothing here ties it to
 * PlanContableBase.Cuentas. Anulado is a flag on the entry, not on its lines.
 */
namespace PuntoVenta.Core.Entidades;

/// <summary>Asiento manual del Libro Diario.</summary>
public class AsientoManual : EntidadBase
{
    public DateOnly Fecha { get; set; }
    public string Glosa { get; set; } = "";
    public bool Anulado { get; set; }
    public long UsuarioId { get; set; }
    public List<AsientoManualLinea> Lineas { get; set; } = [];
}

public class AsientoManualLinea : EntidadBase
{
    public long AsientoManualId { get; set; }
    public AsientoManual? AsientoManual { get; set; }
    /// <summary>
    /// Any text is accepted here. A code that is missing from PlanContableBase is not rejected by
    /// this class.
    /// </summary>
    public string CuentaCodigo { get; set; } = "";
    /// <summary>
    /// A line holds both a debit and a credit amount. Nothing here checks that only one of them is
    /// nonzero or that the entry balances, so lines of 100/0 and 0/90 are both accepted.
    /// </summary>
    [Decimales(2)] public decimal Debe { get; set; }
    [Decimales(2)] public decimal Haber { get; set; }
}

public static class PlanContableBase
{
    /// <summary>
    /// Codes are strings of four or five digits, so they compare as text: "20111" sorts before
    /// "4212". The name "Alquileres - Edificaciones" appears under both 6352 and 7532, so a name
    /// alone does not identify an account.
    /// </summary>
    public static readonly (string Codigo, string Nombre)[] Cuentas =
    [
        ("1011", "Caja"),
        ("1041", "Cuentas corrientes operativas"),
        ("1212", "Facturas, boletas y otros comprobantes por cobrar - Emitidas en cartera"),
        ("20111", "Mercaderías - Costo"),
        ("40111", "IGV - Cuenta propia"),
        ("40189", "Otros impuestos (ICBPER)"),
        ("4212", "Facturas, boletas y otros comprobantes por pagar - Emitidas"),
        ("4511", "Préstamos de instituciones financieras"),
        ("4699", "Otras cuentas por pagar diversas"),
        ("5011", "Capital - Acciones"),
        ("6011", "Compras - Mercaderías"),
        ("6111", "Variación de existencias - Mercaderías"),
        ("6211", "Sueldos y salarios"),
        ("6212", "Comisiones"),
        ("6311", "Transporte"),
        ("6343", "Mantenimiento y reparaciones"),
        ("6352", "Alquileres - Edificaciones"),
        ("6361", "Energía eléctrica"),
        ("6363", "Agua"),
        ("6364", "Teléfono"),
        ("6365", "Internet"),
        ("6391", "Gastos bancarios"),
        ("6412", "Impuesto a las transacciones financieras"),
        ("6439", "Otros tributos municipales"),
        ("6569", "Otros suministros"),
        ("6599", "Otros gastos de gestión"),
        ("69111", "Costo de ventas - Mercaderías"),
        ("70111", "Ventas - Mercaderías"),
        ("7532", "Alquileres - Edificaciones"),
        ("7599", "Otros ingresos de gestión"),
        ("7721", "Intereses por depósitos"),
    ];
}
