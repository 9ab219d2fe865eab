/*
 * Models bank loans. A loan carries its terms and its instalment schedule, and each instalment
 * records its split, its remaining capital and whether it was paid through a treasury movement.
 */
namespace PuntoVenta.Core.Entidades;

public static class EstadoPrestamo
{
    public const string Vigente = "vigente";
    public const string Cancelado = "cancelado";

    /// <summary>
    /// Any code other than "cancelado" shows as Vigente, including an unknown or empty code. For
    /// example, Nombre("x") returns "Vigente".
    /// </summary>
    public static string Nombre(string e) => e == Cancelado ? "Cancelado" : "Vigente";
}

/// <summary>Préstamo bancario, con el cuadro de amortización armado y sus cuotas.</summary>
public class PrestamoBancario : EntidadBase
{
    public string NumeroCredito { get; set; }
    public string Descripcion { get; set; }
    public long CuentaId { get; set; }
    public CuentaFinanciera? Cuenta { get; set; }
    [Decimales(2)] public decimal Monto { get; set; }
    public string Entidad { get; set; } = "";

    /// <summary>Tasa Efectiva Anual (ej. 25.5 para 25.5%).</summary>
    [Decimales(4)] public decimal Tea { get; set; }
    public int NumeroCuotas { get; set; }
    public DateOnly FechaDesembolso { get; set; }
    public DateOnly PrimerVencimiento { get; set; }
    [Decimales(2)] public decimal CargoFijoCuota { get; set; }
    public string Estado { get; set; } = EstadoPrestamo.Vigente;
    /// <summary>
    /// Links the treasury movement that booked the disbursement. Null means no movement is linked.
    /// </summary>
    public long? MovimientoDesembolsoId { get; set; }
    public List<CuotaPrestamo> Cuotas { get; set; } = [];
}

public class CuotaPrestamo : EntidadBase
{
    public long PrestamoId { get; set; }
    public PrestamoBancario? Prestamo { get; set; }
    public int Numero { get; set; }
    public DateOnly Vencimiento { get; set; }
    [Decimales(2)] public decimal Capital { get; set; }
    [Decimales(2)] public decimal Interes { get; set; }
    [Decimales(2)] public decimal Cargos { get; set; }
    [Decimales(2)] public decimal Cuota { get; set; }
    [Decimales(2)] public decimal SaldoCapital { get; set; }
    public DateOnly? FechaPago { get; set; }
    public long? MovimientoPagoId { get; set; }

    /// <summary>
    /// An instalment counts as paid as soon as FechaPago is set. MovimientoPagoId is not checked,
    /// so a date alone marks the instalment paid.
    /// </summary>
    public bool Pagada => FechaPago != null;
}
