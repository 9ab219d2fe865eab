/*
 * Builds double-entry journal entries for a date range from four sources (sale receipts,
 * purchases, expenses and manual adjustments) and then derives every ledger view from that one
 * list. AsientosAsync is the only method that reads entries from the database; Diario, Mayor,
 * Balance and FormatoSistemaContable are static and only reshape the list it returns, so callers
 * fetch first and pass the result along. Account codes come from the shared configuration, and
 * display names come from the stored chart of accounts laid over the default one. The PLE 14.1
 * sales register reads receipts directly and writes one pipe-separated text line per document.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Contabilidad: arma los asientos del periodo a partir de ventas, compras, gastos y asientos de ajuste
/// sobre las cuentas de la configuración; libro diario, mayor, balance de comprobación, plan de cuentas,
/// exportación a sistema contable y PLE 14.1 (Registro de Ventas e Ingresos).
/// </summary>
public sealed class ServicioContabilidad(PuntoVentaDbContext db, ConfiguracionSistema cfg)
{
    /// <summary>
    /// These origin labels serve as keys, not just text: AsientosAsync sorts by their position in a
    /// fixed array, and FormatoSistemaContable and TipoDocumento pick the subdiary and document
    /// code by comparing against them.
    /// </summary>
    public const string OrigenVentas = "Ventas";
    public const string OrigenCompras = "Compras";
    public const string OrigenGastos = "Gastos";
    public const string OrigenAjustes = "Ajustes";

    /// <summary>Cuenta del PCGE (de <see cref="PlanContableBase"/>) según la categoría sugerida del gasto.</summary>
    private static readonly Dictionary<string, string> CuentaPorCategoria = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Alquiler"] = "6352", ["Luz"] = "6361", ["Agua"] = "6363", ["Internet y teléfono"] = "6365",
        ["Sueldos"] = "6211", ["Movilidad"] = "6311", ["Útiles de oficina"] = "6569", ["Limpieza"] = "6569",
        ["Mantenimiento"] = "6343", ["Impuestos"] = "6439",
    };

    // ═══════ Asientos del periodo ═══════

    /// <summary>Asientos de [desde, hasta], numerados en orden de fecha.</summary>
    public async Task<List<Asiento>> AsientosAsync(DateOnly desde, DateOnly hasta, bool incluirNotasVenta, CancellationToken ct = default)
    {
        // Receipts carry a DateTime, so the range is half-open: from midnight of desde up to, but
        // not including, midnight after hasta. This keeps the whole last day.
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var asientos = new List<Asiento>();

        // Ventas: boletas, facturas y sus notas (y las notas de venta si se piden).
        var comprobantes = await db.Comprobantes.AsNoTracking().Include(c => c.Venta!).ThenInclude(v => v.Pagos)
            .Where(c => c.FechaEmision >= d && c.FechaEmision < h)
            .Where(c => c.Tipo == TipoComprobante.Factura || c.Tipo == TipoComprobante.Boleta || c.Tipo == TipoComprobante.NotaDeCredito
                        || c.Tipo == TipoComprobante.NotaDeDebito || (incluirNotasVenta && c.Tipo == TipoComprobante.NotaVenta))
            .ToListAsync(ct);
        var ventaIds = comprobantes.Select(c => c.VentaId).Distinct().ToList();
        // Sale outflows in the kardex are read with their quantity negated, so the sum of
        // −quantity × unit cost gives a positive cost per sale. Math.Round here uses the default
        // to-even midpoint rule, unlike Redondeo.Monto.
        var costos = (await db.Kardex.AsNoTracking().Where(k => k.Tipo == TipoKardex.Venta && k.ReferenciaId != null && ventaIds.Contains(k.ReferenciaId!.Value))
                .Select(k => new { k.ReferenciaId, k.Cantidad, k.CostoUnitario }).ToListAsync(ct))
            .GroupBy(k => k.ReferenciaId!.Value).ToDictionary(g => g.Key, g => Math.Round(g.Sum(k => -k.Cantidad * k.CostoUnitario), 2));
        foreach (var c in comprobantes)
        {
            // Documents with a void requested or accepted are skipped entirely. Internal sale
            // notes are skipped instead when their sale is cancelled.
            if (DadoDeBaja(c)) continue;
            var venta = c.Venta!;
            if (c.Tipo == TipoComprobante.NotaVenta && venta.Estado == EstadoVenta.Anulada) continue;
            // A receipt's own amounts take precedence, and the sale's amounts are used only when
            // the receipt field is null.
            var total = c.Total ?? venta.Total;
            var igv = c.Igv ?? venta.Igv;
            var icbper = c.Icbper ?? venta.Icbper;
            var lineas = new List<LineaAsiento>();
            if (c.Tipo is TipoComprobante.NotaDeCredito or TipoComprobante.NotaDeDebito)
            {
                // The note goes against the customer account when the sale was on credit, else against cash.
                var contra = venta.Pagos.Any(p => p.Medio is MedioPago.Credito) ? cfg.CtaClientes : cfg.CtaCaja;
                // A credit note has sign −1, which mirrors a sale: the customer or cash account
                // goes to the credit side, and sales, IGV and ICBPER go to the debit side. A debit
                // note keeps the sale's direction.
                var signo = c.Tipo == TipoComprobante.NotaDeCredito ? -1 : 1;
                Agregar(lineas, contra, signo * total);
                Agregar(lineas, cfg.CtaVentas, -signo * (total - igv - icbper));
                Agregar(lineas, cfg.CtaIgv, -signo * igv);
                Agregar(lineas, cfg.CtaIcbper, -signo * icbper);
            }
            else
            {
                var efectivo = venta.Pagos.Where(p => p.Medio == MedioPago.Efectivo).Sum(p => p.Monto);
                var cliente = venta.Pagos.Where(p => p.Medio is MedioPago.Credito or MedioPago.Monedero).Sum(p => p.Monto);
                // Any payment that is neither cash nor credit or e-wallet counts as a bank
                // payment.
                var bancos = venta.Pagos.Sum(p => p.Monto) - efectivo - cliente;
                Agregar(lineas, cfg.CtaCaja, efectivo);
                Agregar(lineas, cfg.CtaBancos, bancos);
                // Whatever the payments do not cover is still owed by the customer.
                Agregar(lineas, cfg.CtaClientes, total - efectivo - bancos);
                Agregar(lineas, cfg.CtaVentas, -(total - igv - icbper));
                Agregar(lineas, cfg.CtaIgv, -igv);
                Agregar(lineas, cfg.CtaIcbper, -icbper);
                // Cost of sales is posted only when the kardex gave a positive cost for this sale.
                // It debits cost of sales and credits inventory by the same amount.
                if (costos.TryGetValue(venta.Id, out var costo) && costo > 0)
                {
                    Agregar(lineas, cfg.CtaCostoVentas, costo);
                    Agregar(lineas, cfg.CtaInventario, -costo);
                }
            }
            asientos.Add(new Asiento(c.FechaEmision, OrigenVentas, $"{c.Serie}-{c.Correlativo}",
                $"{TipoComprobante.Nombre(c.Tipo)} {c.ClienteNombre ?? "clientes varios"}".Trim(), lineas));
        }

        // Compras: la provisión y el destino a inventario.
        var compras = await db.Compras.AsNoTracking().Include(c => c.Proveedor)
            .Where(c => c.Fecha >= desde && c.Fecha <= hasta && c.EstadoPago != "anulada").ToListAsync(ct);
        foreach (var c in compras)
        {
            var lineas = new List<LineaAsiento>();
            // The provision debits purchases and IGV and credits suppliers for the total. The next
            // two lines move the subtotal to inventory against the variation account. The first
            // three lines balance only when Total equals Subtotal plus Igv.
            Agregar(lineas, cfg.CtaCompras, c.Subtotal);
            Agregar(lineas, cfg.CtaIgv, c.Igv);
            Agregar(lineas, cfg.CtaProveedores, -c.Total);
            Agregar(lineas, cfg.CtaInventario, c.Subtotal);
            Agregar(lineas, cfg.CtaVariacion, -c.Subtotal);
            // The document name is looked up by code in the purchases catalog, and the ?? falls
            // back to the stored code when the matched name is null. TipoDocumento later reads
            // this name back from the glosa.
            var tipo = ServicioCompras.TiposDocumento.FirstOrDefault(t => t.Codigo == c.TipoComprobante).Nombre ?? c.TipoComprobante;
            asientos.Add(new Asiento(c.Fecha.ToDateTime(TimeOnly.MinValue), OrigenCompras, $"{c.Serie}-{c.Numero}",
                $"{tipo} {c.Proveedor?.RazonSocial}".Trim(), lineas));
        }

        // Gastos.
        var gastos = await db.Gastos.AsNoTracking().Include(g => g.Proveedor)
            .Where(g => g.Fecha >= desde && g.Fecha <= hasta && !g.Anulado).ToListAsync(ct);
        foreach (var g in gastos)
        {
            var lineas = new List<LineaAsiento>();
            // The category is trimmed and matched without regard to case. Categories not in the
            // dictionary post to the configured other-expenses account.
            Agregar(lineas, CuentaPorCategoria.GetValueOrDefault(g.Categoria.Trim(), cfg.CtaOtrosEgresos), g.Monto);
            // The payment method picks the credited account: cash, suppliers for credit, and banks
            // for everything else.
            Agregar(lineas, g.Medio switch { MedioPago.Efectivo => cfg.CtaCaja, MedioPago.Credito => cfg.CtaProveedores, _ => cfg.CtaBancos }, -g.Monto);
            asientos.Add(new Asiento(g.Fecha.ToDateTime(TimeOnly.MinValue), OrigenGastos, g.ComprobanteAdjunto ?? $"G-{g.Id}",
                $"Gasto {g.Categoria} {g.Descripcion ?? g.Proveedor?.RazonSocial}".Trim(), lineas));
        }

        // Asientos de ajuste vigentes.
        var manuales = await db.AsientosManuales.AsNoTracking().Include(a => a.Lineas)
            .Where(a => a.Fecha >= desde && a.Fecha <= hasta && !a.Anulado).ToListAsync(ct);
        // Manual entries keep their stored lines, ordered by line id, and their document label is
        // the id padded to six digits, so id 42 gives AJ-000042. AsientoManualId lets callers
        // trace the entry back to the record that AnularAsientoAsync voids.
        foreach (var a in manuales)
            asientos.Add(new Asiento(a.Fecha.ToDateTime(TimeOnly.MinValue), OrigenAjustes, $"AJ-{a.Id:D6}", a.Glosa,
                a.Lineas.OrderBy(l => l.Id).Select(l => new LineaAsiento(l.CuentaCodigo, l.Debe, l.Haber)).ToList()) { AsientoManualId = a.Id });

        var nombres = await NombresAsync(ct);
        var orden = new[] { OrigenVentas, OrigenCompras, OrigenGastos, OrigenAjustes };
        // Entries are sorted by date, then by origin in the order of the array above, then by
        // document text compared ordinally. Only after sorting are they numbered consecutively
        // from 1, so the numbers change whenever the range or its contents change. Accounts with
        // no known name get an empty name.
        return asientos.OrderBy(a => a.Fecha).ThenBy(a => Array.IndexOf(orden, a.Origen)).ThenBy(a => a.Documento, StringComparer.Ordinal)
            .Select((a, i) => a with
            {
                Numero = i + 1,
                Lineas = a.Lineas.Select(l => l with { Nombre = nombres.GetValueOrDefault(l.Cuenta, "") }).ToList(),
            }).ToList();
    }

    /// <summary>Un importe positivo va al debe y uno negativo al haber; cero no deja línea.</summary>
    private static void Agregar(List<LineaAsiento> lineas, string cuenta, decimal importe)
    {
        // Rounding comes before the sign test, so an amount such as 0.004 becomes zero and leaves
        // no line at all. Every line this method produces has exactly one side above zero.
        importe = Math.Round(importe, 2);
        if (importe > 0) lineas.Add(new LineaAsiento(cuenta, importe, 0));
        else if (importe < 0) lineas.Add(new LineaAsiento(cuenta, 0, -importe));
    }

    /// <summary>Boleta o factura con la baja pedida o aceptada: la venta ya se revirtió.</summary>
    private static bool DadoDeBaja(Comprobante c) => c.EstadoAnulacion is not null && c.EstadoAnulacion != EstadoAnulacion.Rechazada;

    // ═══════ Libros ═══════

    public static List<FilaDiario> Diario(IEnumerable<Asiento> asientos) =>
        asientos.SelectMany(a => a.Lineas.Select(l =>
            new FilaDiario(a.Numero, a.Fecha, a.Origen, a.Documento, a.Glosa, l.Cuenta, l.Nombre, l.Debe, l.Haber))).ToList();

    /// <summary>Movimientos de una cuenta con su saldo acumulado (debe menos haber).</summary>
    public static List<FilaMayor> Mayor(IEnumerable<Asiento> asientos, string cuenta)
    {
        // The running balance starts at zero for the given list, so it covers only the entries
        // passed in and carries no opening balance. For example, a debit of 100 followed by a
        // credit of 30 gives balances of 100 and then 70.
        var saldo = 0m;
        var filas = new List<FilaMayor>();
        foreach (var a in asientos.OrderBy(a => a.Fecha).ThenBy(a => a.Numero))
            foreach (var l in a.Lineas.Where(l => l.Cuenta == cuenta))
            {
                saldo += l.Debe - l.Haber;
                filas.Add(new FilaMayor(a.Fecha, a.Numero, a.Documento, a.Glosa, l.Debe, l.Haber, saldo));
            }
        return filas;
    }

    /// <summary>Sumas del debe y del haber por cuenta, en orden de código.</summary>
    public static List<FilaBalance> Balance(IEnumerable<Asiento> asientos) =>
        asientos.SelectMany(a => a.Lineas).GroupBy(l => l.Cuenta).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new FilaBalance(g.Key, g.First().Nombre, g.Sum(l => l.Debe), g.Sum(l => l.Haber))).ToList();

    // ═══════ Asientos de ajuste ═══════

    /// <summary>Registra un asiento de ajuste; se rechaza si no cuadra o usa una cuenta que no está en el plan.</summary>
    public async Task<AsientoManual> RegistrarAsientoAsync(DateOnly fecha, string glosa, IReadOnlyList<(string Cuenta, decimal Debe, decimal Haber)> lineas,
        long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(glosa)) throw new InvalidOperationException("Escriba la glosa del asiento.");
        // Lines with both amounts at zero are dropped before any check, and account codes are
        // trimmed, so the two-line minimum counts only lines that move money.
        var conImporte = lineas.Where(l => l.Debe != 0 || l.Haber != 0).Select(l => (Cuenta: l.Cuenta.Trim(), l.Debe, l.Haber)).ToList();
        if (conImporte.Count < 2) throw new InvalidOperationException("El asiento necesita al menos dos líneas con importe.");
        foreach (var l in conImporte)
        {
            if (l.Debe < 0 || l.Haber < 0) throw new InvalidOperationException($"Cuenta {l.Cuenta}: los importes no pueden ser negativos.");
            if (l.Debe > 0 && l.Haber > 0) throw new InvalidOperationException($"Cuenta {l.Cuenta}: use el debe o el haber, no ambos.");
        }
        // PlanAsync also seeds the chart on first use, so validation works against the default
        // accounts even before anything has been saved.
        var plan = (await PlanAsync(ct)).Select(c => c.Codigo).ToHashSet();
        // FirstOrDefault on a value tuple returns a default tuple with a null Cuenta when every
        // account is valid. The pattern therefore matches only a real offending line.
        if (conImporte.FirstOrDefault(l => !plan.Contains(l.Cuenta)) is { Cuenta: not null } fuera)
            throw new InvalidOperationException($"La cuenta {fuera.Cuenta} no está en el plan de cuentas.");
        var debe = conImporte.Sum(l => l.Debe);
        var haber = conImporte.Sum(l => l.Haber);
        // The comparison is exact decimal equality with no tolerance. A difference of 0.01 rejects
        // the entry.
        if (debe != haber)
            throw new InvalidOperationException($"El asiento no cuadra: debe {ConfiguracionRegional.FormatearMonto(debe)}, haber {ConfiguracionRegional.FormatearMonto(haber)}.");

        var asiento = new AsientoManual
        {
            Fecha = fecha, Glosa = glosa.Trim(), UsuarioId = usuarioId, CreadoPor = usuarioId,
            Lineas = conImporte.Select(l => new AsientoManualLinea { CuentaCodigo = l.Cuenta, Debe = l.Debe, Haber = l.Haber, CreadoPor = usuarioId }).ToList(),
        };
        // The entry, its lines and the audit record are added first and then written by the single
        // SaveChangesAsync call below.
        db.AsientosManuales.Add(asiento);
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "asiento_registrado", Tabla = "asiento_manual",
            ValorNuevo = $"{fecha:dd/MM/yyyy} {asiento.Glosa} {debe:0.00}", Fecha = ConfiguracionRegional.AhoraLima(),
        });
        await db.SaveChangesAsync(ct);
        return asiento;
    }

    /// <summary>Anula un asiento de ajuste; queda guardado, fuera de los libros.</summary>
    public async Task AnularAsientoAsync(long id, CancellationToken ct = default)
    {
        // FirstAsync throws when no entry has this id. Voiding only sets the flag, and
        // AsientosAsync filters flagged entries out.
        var a = await db.AsientosManuales.FirstAsync(x => x.Id == id, ct);
        a.Anulado = true;
        await db.SaveChangesAsync(ct);
    }

    // ═══════ Plan de cuentas ═══════

    /// <summary>El plan de cuentas del negocio; la primera vez se siembra con las cuentas por defecto del PCGE.</summary>
    public async Task<List<CuentaContable>> PlanAsync(CancellationToken ct = default)
    {
        // Seeding runs only while the table is completely empty. A single stored account therefore
        // stops the defaults from ever being inserted.
        if (!await db.CuentasContables.AnyAsync(ct))
        {
            foreach (var (codigo, nombre) in PlanContableBase.Cuentas)
                db.CuentasContables.Add(new CuentaContable { Codigo = codigo, Nombre = nombre });
            await db.SaveChangesAsync(ct);
        }
        // Sorting runs in memory with ordinal comparison, so codes order as text: for example,
        // "6352" before "70", regardless of length.
        return (await db.CuentasContables.AsNoTracking().ToListAsync(ct)).OrderBy(c => c.Codigo, StringComparer.Ordinal).ToList();
    }

    /// <summary>Agrega una cuenta o le cambia el nombre. Devuelve el problema, o null si se guardó.</summary>
    public async Task<string?> GuardarCuentaAsync(string codigo, string nombre, CancellationToken ct = default)
    {
        codigo = codigo.Trim();
        nombre = nombre.Trim();
        // Codes must be 2 to 10 ASCII digits after trimming. Problems are returned as messages
        // rather than thrown.
        if (codigo.Length is < 2 or > 10 || !codigo.All(char.IsAsciiDigit)) return "El código de cuenta debe tener de 2 a 10 dígitos.";
        if (nombre.Length == 0) return "Escriba la denominación de la cuenta.";
        // The chart is seeded before saving. If the first custom account were stored into an empty
        // table, PlanAsync would skip seeding the default accounts from then on.
        await PlanAsync(ct);
        var cuenta = await db.CuentasContables.FirstOrDefaultAsync(c => c.Codigo == codigo, ct);
        if (cuenta is null) db.CuentasContables.Add(new CuentaContable { Codigo = codigo, Nombre = nombre });
        else cuenta.Nombre = nombre;
        await db.SaveChangesAsync(ct);
        return null;
    }

    private async Task<Dictionary<string, string>> NombresAsync(CancellationToken ct)
    {
        // Stored names override the defaults, and stored codes absent from the default chart are
        // added. This keeps entries readable even if the table was never seeded.
        var nombres = PlanContableBase.Cuentas.ToDictionary(c => c.Codigo, c => c.Nombre);
        foreach (var c in await db.CuentasContables.AsNoTracking().ToListAsync(ct)) nombres[c.Codigo] = c.Nombre;
        return nombres;
    }

    // ═══════ Exportación a sistema contable ═══════

    /// <summary>
    /// Una fila por línea de asiento con las columnas del importador de asientos (CONCAR y similares):
    /// subdiario 05 ventas, 11 compras, 01 caja y bancos, 35 ajustes; comprobante MMNNNN correlativo por subdiario y mes.
    /// </summary>
    public static TablaReporte FormatoSistemaContable(IEnumerable<Asiento> asientos, string periodo)
    {
        var tabla = new TablaReporte("Asientos para sistema contable", periodo, new[]
        {
            new ColumnaReporte("Sub Diario"), new ColumnaReporte("Número de Comprobante"), new ColumnaReporte("Fecha de Comprobante", TipoDato.Fecha),
            new ColumnaReporte("Código de Moneda"), new ColumnaReporte("Glosa Principal", Ancho: 2), new ColumnaReporte("Tipo de Cambio"),
            new ColumnaReporte("Tipo de Conversión"), new ColumnaReporte("Flag de Conversión de Moneda"), new ColumnaReporte("Fecha Tipo de Cambio", TipoDato.Fecha),
            new ColumnaReporte("Cuenta Contable"), new ColumnaReporte("Código de Anexo"), new ColumnaReporte("Código de Centro de Costo"),
            new ColumnaReporte("Debe / Haber"), new ColumnaReporte("Importe Original", TipoDato.Monto), new ColumnaReporte("Importe en Dólares", TipoDato.Monto),
            new ColumnaReporte("Importe en Soles", TipoDato.Monto), new ColumnaReporte("Tipo de Documento"), new ColumnaReporte("Número de Documento"),
            new ColumnaReporte("Fecha de Documento", TipoDato.Fecha), new ColumnaReporte("Fecha de Vencimiento", TipoDato.Fecha), new ColumnaReporte("Glosa Detalle", Ancho: 2),
        });
        // Voucher counters restart for each combination of subdiary, year and month, following the
        // order of the entry numbers.
        var contadores = new Dictionary<(string, int, int), int>();
        foreach (var a in asientos.OrderBy(a => a.Numero))
        {
            // Expenses, and any origin not listed, go to subdiary 01.
            var subdiario = a.Origen switch { OrigenVentas => "05", OrigenCompras => "11", OrigenAjustes => "35", _ => "01" };
            var clave = (subdiario, a.Fecha.Year, a.Fecha.Month);
            var n = contadores.GetValueOrDefault(clave) + 1;
            contadores[clave] = n;
            // The voucher number is the month followed by a four-digit counter. For example, the
            // second sales entry of March gets 030002.
            var numero = $"{a.Fecha.Month:00}{n:0000}";
            var fecha = DateOnly.FromDateTime(a.Fecha);
            var tipoDoc = TipoDocumento(a);
            foreach (var l in a.Lineas)
            {
                // Only one side is positive on every line, whether built by Agregar or checked by
                // RegistrarAsientoAsync, so the non-zero side gives both the amount and the D/H
                // flag.
                var importe = l.Debe > 0 ? l.Debe : l.Haber;
                // Amounts are exported in local currency with exchange rate 0, and the same amount
                // appears in both the original and soles columns. When a line has no account name,
                // the entry's glosa fills the detail glosa.
                tabla.Agregar(subdiario, numero, fecha, "MN", a.Glosa, 0m, "V", "S", fecha, l.Cuenta, "", "",
                    l.Debe > 0 ? "D" : "H", importe, 0m, importe, tipoDoc, a.Documento, fecha, null, string.IsNullOrEmpty(l.Nombre) ? a.Glosa : l.Nombre);
            }
        }
        return tabla;
    }

    /// <summary>Código SUNAT del documento, leído del nombre con que empieza la glosa del asiento.</summary>
    private static string TipoDocumento(Asiento a)
    {
        // This only works because AsientosAsync begins each sales glosa with
        // TipoComprobante.Nombre. Internal sale notes match none of the four names and fall
        // through to "00".
        if (a.Origen == OrigenVentas)
            foreach (var t in new[] { TipoComprobante.Factura, TipoComprobante.Boleta, TipoComprobante.NotaDeCredito, TipoComprobante.NotaDeDebito })
                if (a.Glosa.StartsWith(TipoComprobante.Nombre(t), StringComparison.Ordinal)) return t;
        if (a.Origen == OrigenCompras)
            foreach (var (codigo, nombre) in ServicioCompras.TiposDocumento)
                if (a.Glosa.StartsWith(nombre, StringComparison.Ordinal)) return codigo;
        // Adjustments get an empty document type. Expenses and any unmatched glosa get "00".
        return a.Origen == OrigenAjustes ? "" : "00";
    }

    // ═══════ PLE 14.1 ═══════

    /// <summary>Nombre del archivo del PLE: LE + RUC + AAAAMM00 + 140100 + 00 + operación 1 + con/sin información + moneda 1 + 1.</summary>
    public string NombrePle141(int anio, int mes, bool conInformacion) =>
        $"LE{cfg.Ruc}{anio:0000}{mes:00}00140100001{(conInformacion ? 1 : 0)}11.txt";

    /// <summary>
    /// Registro de Ventas e Ingresos del mes (formato 14.1): boletas, facturas y notas de crédito y débito, una línea por
    /// comprobante con sus campos separados por "|". Los dados de baja salen en cero con estado 2.
    /// </summary>
    public async Task<string> Ple141Async(int anio, int mes, CancellationToken ct = default)
    {
        // The month runs from the first day up to the first day of the next month. Documents
        // rejected by SUNAT are left out, but voided ones stay in.
        var d = new DateTime(anio, mes, 1);
        var h = d.AddMonths(1);
        var comprobantes = await db.Comprobantes.AsNoTracking().Include(c => c.Venta)
            .Where(c => c.FechaEmision >= d && c.FechaEmision < h && c.EstadoSunat != EstadoSunat.Rechazado)
            .Where(c => c.Tipo == TipoComprobante.Factura || c.Tipo == TipoComprobante.Boleta
                        || c.Tipo == TipoComprobante.NotaDeCredito || c.Tipo == TipoComprobante.NotaDeDebito)
            .ToListAsync(ct);
        // All referenced documents, such as the invoices that notes modify, are loaded in one
        // query. The loop reads them from the dictionary instead of querying per line.
        var refIds = comprobantes.Where(c => c.ComprobanteReferenciaId != null).Select(c => c.ComprobanteReferenciaId!.Value).Distinct().ToList();
        var referencias = await db.Comprobantes.AsNoTracking().Where(c => refIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);

        var inv = CultureInfo.InvariantCulture;
        // Amounts are written with two decimals and a dot as the separator, whatever the machine
        // culture, and a null amount becomes 0.00.
        string M(decimal? v) => (v ?? 0m).ToString("0.00", inv);
        string F(DateTime f) => f.ToString("dd/MM/yyyy", inv);
        var sb = new StringBuilder();
        // This counter builds the M-prefixed line code, M1, M2 and so on, in the same order the
        // lines are written.
        var n = 0;
        foreach (var c in comprobantes.OrderBy(c => c.FechaEmision).ThenBy(c => c.Tipo).ThenBy(c => c.Serie).ThenBy(c => c.Correlativo))
        {
            n++;
            var baja = DadoDeBaja(c);
            // Credit notes subtract; a voided document keeps its line with zero amounts.
            var signo = baja ? 0m : c.Tipo == TipoComprobante.NotaDeCredito ? -1m : 1m;
            var r = c.ComprobanteReferenciaId is { } rid ? referencias.GetValueOrDefault(rid) : null;
            // A sale's own receipt leaves its amounts empty: they are the sale's.
            var v = c.Venta!;
            var campos = new[]
            {
                $"{anio:0000}{mes:00}00", c.Id.ToString(inv), $"M{n}", F(c.FechaEmision), "",
                c.Tipo, c.Serie, c.Correlativo.ToString(inv), "",
                c.ClienteTipoDoc, c.ClienteNumDoc ?? "", c.ClienteNombre ?? "",
                M(0), M(signo * (c.SubtotalGravado ?? v.SubtotalGravado)), M(0), M(signo * (c.Igv ?? v.Igv)), M(0),
                M(signo * (c.SubtotalExonerado ?? v.SubtotalExonerado)), M(signo * (c.SubtotalInafecto ?? v.SubtotalInafecto)), M(0), M(0), M(0),
                M(signo * (c.Icbper ?? v.Icbper)), M(0), M(signo * (c.Total ?? v.Total)),
                "PEN", "1.000",
                r is null ? "" : F(r.FechaEmision), r?.Tipo ?? "", r?.Serie ?? "", r?.Correlativo.ToString(inv) ?? "",
                "", "", "", baja ? "2" : "1",
            };
            // Every line ends with a trailing pipe after its last field, followed by CRLF.
            sb.Append(string.Join('|', campos)).Append("|\r\n");
        }
        return sb.ToString();
    }
}
