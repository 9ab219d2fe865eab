namespace PuntoVenta.Core.Entidades;

/// <summary>Tipos de cuenta financiera. La caja del mostrador (y su medio de pago ligado) es un
/// registro de este mismo catálogo.</summary>
public static class TipoCuentaFinanciera
{
    public const string Caja = "caja";
    public const string Banco = "banco";
    public const string Billetera = "billetera";

    /// <summary>
    /// Single source for Nombre; a new type must be added here to get a display name.
    /// </summary>
    public static readonly (string Codigo, string Nombre)[] Todos =
    [
        (Caja, "Caja / efectivo"),
        (Banco, "Cuenta bancaria"),
        (Billetera, "Billetera digital / POS"),
    ];

    public static string Nombre(string tipo) =>
        Todos.FirstOrDefault(t => t.Codigo == tipo).Nombre ?? tipo;
}

/// <summary>Catálogo fijo de bancos elegibles para una cuenta-banco.</summary>
public static class BancosPeru
{
    /// <summary>
    /// "Otro" covers banks that are not in the list.
    /// </summary>
    public static readonly string[] Todos =
    [
        "BCP", "BBVA", "Interbank", "Scotiabank", "Banco de la Nación",
        "BanBif", "Banco Pichincha", "Banco GNB", "Mibanco",
        "Caja Arequipa", "Caja Huancayo", "Caja Piura", "Caja Cusco", "Caja Trujillo", "Caja Sullana",
        "Otro",
    ];
}

/// <summary>Cuenta de dinero: caja, banco o billetera digital.
/// La <i>caja</i> del mostrador de venta tiene <see cref="Tipo"/> = "caja" y su medio
/// de pago en la venta ligado por <see cref="Medios"/>.</summary>
public class CuentaFinanciera : EntidadBase
{
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Defaults to Banco; Banco, Numero and Cci only apply to that type.
    /// </summary>
    public string Tipo { get; set; } = TipoCuentaFinanciera.Banco;

    /// <summary>Entidad financiera (catálogo en <see cref="BancosPeru"/>); solo para <see cref="TipoCuentaFinanciera.Banco"/>.</summary>
    public string? Banco { get; set; }

    /// <summary>Número de cuenta; solo para <see cref="TipoCuentaFinanciera.Banco"/>.</summary>
    public string? Numero { get; set; }

    /// <summary>Código de cuenta interbancaria; solo para <see cref="TipoCuentaFinanciera.Banco"/>.</summary>
    public string? Cci { get; set; }

    /// <summary>Saldo de la cuenta cuando se dio de alta.</summary>
    [Decimales(2)] public decimal SaldoInicial { get; set; }
    /// <summary>
    /// Date from which SaldoInicial counts; movements are added to it from this date on.
    /// </summary>
    public DateOnly FechaSaldoInicial { get; set; }
    /// <summary>
    /// Currency code (PEN = soles).
    /// </summary>
    public string Moneda { get; set; } = "PEN";

    /// <summary>Medios de pago de la venta que ingresan a esta cuenta, separados por coma (efectivo,credito,debito,yape,izipay,transferencia).</summary>
    public string MediosPago { get; set; } = "";
    /// <summary>
    /// Worked out again from MediosPago on every read: "efectivo, yape,,debito" gives [efectivo,
    /// yape, debito], and an empty string gives an empty list.
    /// </summary>
    public IReadOnlyList<string> Medios =>
        MediosPago.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    public bool Activa { get; set; } = true;
}

/// <summary>Movimiento de tesorería que no viene de una venta, compra ni préstamo.</summary>
public class MovimientoFinanciero : EntidadBase
{
    public long CuentaId { get; set; }
    public CuentaFinanciera? Cuenta { get; set; }
    public DateTime Fecha { get; set; }

    /// <summary>ingreso | egreso.</summary>
    public string Tipo { get; set; } = "ingreso";
    /// <summary>
    /// Normally a value from CategoriaFinanciera.Ingresos or Egresos, or Transferencia.
    /// </summary>
    public string Categoria { get; set; } = "";
    public string Concepto { get; set; } = "";
    [Decimales(2)] public decimal Monto { get; set; }
    public string? Referencia { get; set; }
    /// <summary>
    /// A voided movement stays stored with the same amount.
    /// </summary>
    public bool Anulado { get; set; }
    public long UsuarioId { get; set; }
    /// <summary>En una transferencia entre cuentas, las dos patas quedan enlazadas por este GUID.</summary>
    public string? TransferenciaId { get; set; }
}

public static class CategoriaFinanciera
{
    /// <summary>
    /// Used as the Categoria of both legs of a transfer between accounts.
    /// </summary>
    public const string Transferencia = "Transferencia entre cuentas";

    public static readonly string[] Ingresos = ["Aporte de capital", "Préstamo recibido", "Intereses ganados", "Cobro de alquiler", "Otros ingresos"];
    public static readonly string[] Egresos = ["Retiro del dueño", "Pago de préstamo", "Comisiones bancarias", "ITF", "Impuestos (SUNAT)", "Otros egresos"];
}
