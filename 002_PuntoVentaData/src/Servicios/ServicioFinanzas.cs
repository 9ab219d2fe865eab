using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Control de caja y bancos: las cartas de la empresa y lo que se movió en ellas.
///
/// UNA LÍNEA DE TIEMPO POR CUENTA. La caja chica y cada banco tienen su propio libro.
/// El libro no se guarda: se calcula.
///
///     SALDO INICIAL (FechaSaldoInicial, SaldoInicial)
///       + movimientos de caja, si la carta lleva el efectivo
///       + cada cobro de venta cuyo medio usa la carta      (pagos, no ventas)
///       − cada pago a proveedor de la carta                (pagos_compra, no compras)
///       + ingresos manuales de la carta
///       − gastos pagados de la carta
///       − egresos manuales de la carta (un préstamo que se devuelve, un retiro)
///     = dinero en la carta hoy
///
///   - Los cobros salen de los pagos, no de las ventas. Una venta pagada a medias
///     entra por lo que se cobró, no por el total. Una venta al crédito que el cliente no
///     ha pagado no está en la carta todavía.
///
/// TRANSFERENCIA ENTRE CARTAS: dos movimientos de signo contrario (egreso en origen,
///   ingreso en destino), unidos por un TransferenciaId. El dinero de la empresa no
///   cambia en conjunto, así que el flujo de caja no la cuenta.
/// </summary>
public sealed class ServicioFinanzas
{
    private readonly PuntoVentaDbContext _db;

    /// <summary>
    /// MEDIOS. Qué cobros llevan cada carta, y solo esos.
    ///
    /// CADA MEDIO VA A UNA SOLA CARTA. Dinero de un mismo medio en dos cartas no se puede
    /// separar ni reconciliar, así que el sistema no adivina la carta que quisiera el usuario.
    /// </summary>
    public static readonly string[] MediosAsignables = { "efectivo", "yape", "plin", "tarjeta", "transferencia" };

    private const string CategoriaVentas = "Ventas";
    private const string CategoriaCompras = "Compras (pagos a proveedores)";

    public ServicioFinanzas(PuntoVentaDbContext db) => _db = db;

    public Task<List<CuentaFinanciera>> CuentasAsync(bool incluirInactivas = false, CancellationToken ct = default) =>
        _db.CuentasFinancieras.AsNoTracking()
           .Where(c => incluirInactivas || c.Activa)
           .OrderBy(c => c.Tipo).ThenBy(c => c.Nombre)
           .ToListAsync(ct);

    /// <summary>
    /// Crear o cambiar una carta.
    ///
    /// Nombre obligatorio y único, tipo válido, medios válidos y cada medio en una sola
    /// carta activa; el CCI, si se da, tiene 20 dígitos. Cada cambio queda en la auditoría.
    /// </summary>
    public async Task<string?> GuardarCuentaAsync(CuentaFinanciera cuenta, long usuarioId,
        CancellationToken ct = default)
    {
        cuenta.Nombre = cuenta.Nombre.Trim();
        if (cuenta.Nombre.Length == 0) return "Escriba el nombre de la cuenta.";
        if (TipoCuentaFinanciera.Todos.All(t => t.Codigo != cuenta.Tipo))
            return "Elija el tipo de cuenta.";

        // Media are lowercased and de-duplicated before they are checked and stored, so "Yape" and
        // "yape" count as one medium.
        var medios = cuenta.Medios.Select(m => m.ToLowerInvariant()).Distinct().ToList();
        if (medios.Any(m => !MediosAsignables.Contains(m)))
            return "Hay un medio de pago no válido.";
        cuenta.MediosPago = string.Join(",", medios);

        // NOMBRE ÚNICO entre las cartas: el nombre es por el que se reconoce una cuenta y por
        // el que se busca.
        if (await _db.CuentasFinancieras.AnyAsync(c => c.Id != cuenta.Id && c.Nombre == cuenta.Nombre, ct))
            return "Ya existe una cuenta con ese nombre.";

        // MEDIO EN UNA SOLA CARTA: un medio con dos cartas dejaría mal el saldo de las dos.
        if (cuenta.Activa && medios.Count > 0)
        {
            // Active accounts are loaded whole and their media are compared in memory, because
            // Medios is read from each loaded account. With several clashes, only the first one
            // found is reported.
            var ocupado = (await _db.CuentasFinancieras.AsNoTracking()
                    .Where(c => c.Id != cuenta.Id && c.Activa).ToListAsync(ct))
                .SelectMany(o => o.Medios.Select(m => (Medio: m, o.Nombre)))
                .FirstOrDefault(x => medios.Contains(x.Medio));
            // A default tuple has a null Nombre, so a null Nombre means no other active account
            // holds any of these media.
            if (ocupado.Nombre is not null)
                return $"El medio \"{GeneradorTicket.NombreMedio(ocupado.Medio)}\" ya está asociado a la " +
                       $"cuenta {ocupado.Nombre}. Cada medio va a una sola cuenta.";
        }

        cuenta.Banco = string.IsNullOrWhiteSpace(cuenta.Banco) ? null : cuenta.Banco.Trim();
        cuenta.Numero = string.IsNullOrWhiteSpace(cuenta.Numero) ? null : cuenta.Numero.Trim();
        // Only ASCII digits are kept, so spaces and dashes are dropped before the 20-digit check.
        // A value with no digits becomes an empty string and fails that check.
        cuenta.Cci = string.IsNullOrWhiteSpace(cuenta.Cci)
            ? null : new string(cuenta.Cci.Where(char.IsAsciiDigit).ToArray());
        // Every failed check returns a message before anything is added to the context, so nothing
        // is saved on a validation failure.
        if (cuenta.Cci is { Length: not 20 }) return "El CCI tiene 20 dígitos.";

        // The creator is set only on insert; an update keeps the stored CreadoPor.
        if (cuenta.Id == 0) { cuenta.CreadoPor = usuarioId; _db.CuentasFinancieras.Add(cuenta); }
        else _db.CuentasFinancieras.Update(cuenta);

        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "cuenta_financiera", Tabla = "cuenta_financiera",
            Fecha = ConfiguracionRegional.AhoraLima(),
            ValorNuevo = $"{cuenta.Nombre} ({cuenta.Tipo}) saldo inicial {cuenta.SaldoInicial:0.00} " +
                         $"al {cuenta.FechaSaldoInicial:dd/MM/yyyy} medios {cuenta.MediosPago}"
        });
        // The account and its audit row are saved in a single SaveChanges call.
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Anotar un movimiento de caja o de banco.
    ///
    /// FECHA: ni antes del saldo inicial de la carta, ni futura. Un movimiento así
    /// quedaría fuera del libro para siempre.
    /// </summary>
    public async Task<MovimientoFinanciero> RegistrarAsync(long cuentaId, DateTime fecha, string tipo,
        string categoria, string concepto, decimal monto, string? referencia, long usuarioId,
        CancellationToken ct = default)
    {
        var cuenta = await _db.CuentasFinancieras.AsNoTracking().FirstAsync(c => c.Id == cuentaId, ct);
        Validar(cuenta, fecha, monto);
        if (tipo is not ("ingreso" or "egreso"))
            throw new InvalidOperationException("Indique si es ingreso o egreso.");
        if (string.IsNullOrWhiteSpace(categoria))
            throw new InvalidOperationException("Elija o escriba la categoría.");

        var mov = new MovimientoFinanciero
        {
            CuentaId = cuentaId, Fecha = fecha, Tipo = tipo,
            Categoria = categoria.Trim(),
            Concepto = string.IsNullOrWhiteSpace(concepto) ? categoria.Trim() : concepto.Trim(),
            Monto = monto,
            Referencia = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim(),
            UsuarioId = usuarioId, CreadoPor = usuarioId
        };
        _db.MovimientosFinancieros.Add(mov);
        await _db.SaveChangesAsync(ct);
        return mov;
    }

    /// <summary>
    /// Mover dinero entre dos cartas distintas.
    ///
    /// DOS MOVIMIENTOS UNIDOS POR UN TransferenciaId: un egreso en la carta de donde sale
    /// y un ingreso en la de donde entra. Cada uno se valida contra su carta (cuenta activa,
    /// fecha, 2 decimales), igual que un movimiento suelto. No se permite una transferencia
    /// de una carta a sí misma: no movería nada.
    /// </summary>
    public async Task TransferirAsync(long origenId, long destinoId, DateTime fecha, decimal monto,
        string? referencia, long usuarioId, CancellationToken ct = default)
    {
        if (origenId == destinoId) throw new InvalidOperationException("Elija dos cuentas distintas.");

        var origen = await _db.CuentasFinancieras.AsNoTracking().FirstAsync(c => c.Id == origenId, ct);
        var destino = await _db.CuentasFinancieras.AsNoTracking().FirstAsync(c => c.Id == destinoId, ct);
        // Both accounts are checked before anything is added, so a transfer is never saved with
        // only one side.
        Validar(origen, fecha, monto);
        Validar(destino, fecha, monto);

        // A new GUID in "N" format (32 hex digits, no dashes) ties the two sides together.
        // AnularAsync and the cash flow rely on the shared TransferenciaId and on the fixed
        // category text.
        var unidos = Guid.NewGuid().ToString("N");
        var refe = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim();
        _db.MovimientosFinancieros.AddRange(
            new MovimientoFinanciero
            {
                CuentaId = origenId, Fecha = fecha, Tipo = "egreso",
                Categoria = "Transferencia entre cuentas", Concepto = $"Transferencia a {destino.Nombre}",
                Monto = monto, Referencia = refe, TransferenciaId = unidos,
                UsuarioId = usuarioId, CreadoPor = usuarioId
            },
            new MovimientoFinanciero
            {
                CuentaId = destinoId, Fecha = fecha, Tipo = "ingreso",
                Categoria = "Transferencia entre cuentas", Concepto = $"Transferencia desde {origen.Nombre}",
                Monto = monto, Referencia = refe, TransferenciaId = unidos,
                UsuarioId = usuarioId, CreadoPor = usuarioId
            });
        // Both sides go in one SaveChanges call, so they are stored together.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Anular con motivo. Nunca se borra un movimiento de caja: con motivo queda la huella
    /// del cambio. Si es el de una transferencia, se anula completo (los dos lados).
    /// </summary>
    public async Task AnularAsync(long movimientoId, string motivo, long usuarioId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo.");
        var mov = await _db.MovimientosFinancieros.FirstAsync(x => x.Id == movimientoId, ct);
        if (mov.Anulado) throw new InvalidOperationException("El movimiento ya está anulado.");

        // For a transfer, the query also returns the movement already loaded, so both sides are
        // marked. Only one audit row is written, and it describes the side whose Id was given.
        var lados = mov.TransferenciaId is null
            ? new List<MovimientoFinanciero> { mov }
            : await _db.MovimientosFinancieros.Where(x => x.TransferenciaId == mov.TransferenciaId).ToListAsync(ct);
        foreach (var l in lados) l.Anulado = true;

        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "movimiento_financiero_anulado",
            Tabla = "movimiento_financiero", RegistroId = mov.Id, Fecha = ConfiguracionRegional.AhoraLima(),
            ValorNuevo = $"{mov.Tipo} {mov.Monto:0.00} {mov.Concepto}: {motivo.Trim()}"
        });
        await _db.SaveChangesAsync(ct);
    }

    private static void Validar(CuentaFinanciera cuenta, DateTime fecha, decimal monto)
    {
        if (!cuenta.Activa) throw new InvalidOperationException($"La cuenta {cuenta.Nombre} está desactivada.");
        // Amounts must be positive and carry at most two decimals. For example, 10.005 is rejected
        // because rounding it gives 10.01 (or 10.00), which differs from the value.
        if (monto <= 0 || decimal.Round(monto, 2) != monto)
            throw new InvalidOperationException("El monto debe ser mayor a cero (2 decimales).");
        // Only the date part is compared with FechaSaldoInicial. A movement on that same day is
        // allowed.
        if (DateOnly.FromDateTime(fecha) < cuenta.FechaSaldoInicial)
            throw new InvalidOperationException(
                $"La fecha es anterior al saldo inicial de {cuenta.Nombre} ({cuenta.FechaSaldoInicial:dd/MM/yyyy}).");
        // The future-date check uses Lima local time, so the cut-off is the end of today in Lima.
        if (fecha.Date > ConfiguracionRegional.AhoraLima().Date)
            throw new InvalidOperationException("La fecha no puede ser futura.");
    }

    // =========================================================
    // EL LIBRO DE UNA CARTA
    // =========================================================

    /// <summary>
    /// EL LIBRO DE UNA CARTA: el saldo al principio, cada movimiento con su saldo,
    /// y el saldo al final del rango.
    ///
    /// El saldo anterior al rango se calcula UNA VEZ, y a partir de ahí el saldo de cada
    /// movimiento se va sumando con la plata que entra y la que sale.
    /// </summary>
    public async Task<LibroCuenta> LibroAsync(long cuentaId, DateOnly desde, DateOnly hasta,
        CancellationToken ct = default)
    {
        var cuenta = await _db.CuentasFinancieras.AsNoTracking().FirstAsync(c => c.Id == cuentaId, ct);

        var inicio = cuenta.FechaSaldoInicial.ToDateTime(TimeOnly.MinValue);
        // The end bound is exclusive at midnight of the next day, so the whole of hasta is
        // included. If hasta is before desde, no line passes and the final balance equals the
        // opening one.
        var fin = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var todas = await LineasAsync(cuenta, inicio, fin, ct);

        // SALDO ANTERIOR AL RANGO: el inicial de la carta más todo lo que pasó antes de la fecha.
        var corte = desde.ToDateTime(TimeOnly.MinValue);
        // The lines are read from FechaSaldoInicial, not from desde, so the balance before the
        // range is built from the whole history. Example: opening balance 500.00 on 01/03, 200.00
        // in and 50.00 out before desde gives 650.00 as the range's opening.
        decimal saldoInicial = cuenta.SaldoInicial + todas.Where(l => l.Fecha < corte).Sum(l => l.Ingreso - l.Egreso);

        decimal saldo = saldoInicial;
        var lineas = new List<LineaLibro>();
        foreach (var l in todas.Where(l => l.Fecha >= corte))
        {
            saldo += l.Ingreso - l.Egreso;
            lineas.Add(l with { Saldo = saldo });
        }
        return new LibroCuenta(cuenta, saldoInicial, lineas, saldo);
    }

    /// <summary>El saldo de cada carta activa al cierre del día indicado.</summary>
    public async Task<List<SaldoCuenta>> SaldosAsync(DateOnly al, CancellationToken ct = default)
    {
        var resultado = new List<SaldoCuenta>();
        foreach (var cuenta in await CuentasAsync(false, ct))
        {
            // Asking for the one-day range al..al gives SaldoFinal as the balance at the close of
            // that day. If al is before the account's FechaSaldoInicial, no line qualifies and the
            // result is the SaldoInicial.
            var libro = await LibroAsync(cuenta.Id, al, al, ct);
            resultado.Add(new SaldoCuenta(cuenta, libro.SaldoFinal));
        }
        return resultado;
    }

    private async Task<List<LineaLibro>> LineasAsync(CuentaFinanciera cuenta, DateTime inicio,
        DateTime fin, CancellationToken ct)
    {
        var medios = cuenta.Medios.ToList();
        var lineas = new List<LineaLibro>();

        // EFECTIVO: la carta que lleva el efectivo recibe los movimientos de caja del período.
        if (medios.Contains("efectivo"))
        {
            var caja = await _db.MovimientosCaja.AsNoTracking()
                .Where(m => m.CreadoEn >= inicio && m.CreadoEn < fin)
                .Select(m => new { m.CreadoEn, m.Tipo, m.Monto, m.Concepto, m.ReferenciaId })
                .ToListAsync(ct);

            // EL GASTO VA CON SU CATEGORÍA DE CONTABILIDAD, NO CON "GASTOS" A SECAS.
            var idsGasto = caja.Where(m => m.Tipo == "gasto" && m.ReferenciaId.HasValue)
                               .Select(m => m.ReferenciaId!.Value).ToList();
            var categoriasGasto = await _db.Gastos.AsNoTracking()
                .Where(g => idsGasto.Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Categoria, ct);

            lineas.AddRange(caja.Select(m =>
            {
                // Only venta, ingreso and abono_cliente add money; every other till type,
                // including any type not listed below, is taken as money going out.
                bool entra = m.Tipo is "venta" or "ingreso" or "abono_cliente";
                var (etiqueta, categoria) = m.Tipo switch
                {
                    "venta" => ("Venta", CategoriaVentas),
                    "abono_cliente" => ("Cobro a cliente", "Cobros a clientes"),
                    "gasto" => ("Gasto",
                        m.ReferenciaId is { } gid && categoriasGasto.TryGetValue(gid, out var cat) ? cat : "Gastos"),
                    "devolucion" => ("Devolución", "Devoluciones"),
                    // EL RETIRO PAGA UNA COMPRA: la categoría es la del pago a proveedor, no la de
                    // "retiro de caja".
                    "retiro" when m.ReferenciaId is not null
                        => ("Pago a proveedor", CategoriaCompras),
                    "retiro" => ("Retiro de caja", "Retiros de caja"),
                    _ => ("Ingreso de caja", "Ingresos de caja")
                };
                return new LineaLibro(m.CreadoEn, etiqueta,
                    string.IsNullOrWhiteSpace(m.Concepto) ? etiqueta : m.Concepto, categoria,
                    entra ? m.Monto : 0, entra ? 0 : m.Monto, null);
            }));
        }

        // VENTAS: los cobros hechos con los demás medios de esta carta (el efectivo ya entró
        // por la caja), de ventas completadas, por la fecha de la venta.
        var otros = medios.Where(m => m != "efectivo").ToList();
        if (otros.Count > 0)
        {
            var ventas = (await _db.Pagos.AsNoTracking()
                    .Where(p => otros.Contains(p.Medio)
                                && p.Venta!.Estado == "completada"
                                && p.Venta.FechaHora >= inicio && p.Venta.FechaHora < fin)
                    .Select(p => new { p.Venta!.FechaHora, p.Medio, p.Monto, p.VentaId })
                    .ToListAsync(ct))
                .Select(p => new LineaLibro(p.FechaHora,
                    "Venta", $"Cobro {GeneradorTicket.NombreMedio(p.Medio)} venta #{p.VentaId}", CategoriaVentas,
                    p.Monto, 0, null));
            lineas.AddRange(ventas);
        }

        // PAGOS A PROVEEDORES: de pagos_compra, no de la compra, por la fecha del pago. Los que
        // salieron de una sesión de caja ya están en los movimientos de caja.
        if (medios.Count > 0)
        {
            lineas.AddRange((await _db.PagosCompra.AsNoTracking()
                    .Where(p => medios.Contains(p.Medio)
                                && p.CajaSesionId == null
                                && p.Fecha >= inicio && p.Fecha < fin)
                    .Select(p => new
                    {
                        p.Fecha, p.Monto, p.Referencia, p.Compra!.Serie, p.Compra.Numero,
                        Proveedor = p.Compra.Proveedor!.RazonSocial
                    }).ToListAsync(ct))
               .Select(p => new LineaLibro(p.Fecha,
                    "Pago a proveedor",
                    $"{p.Proveedor} {p.Serie}-{p.Numero}{(p.Referencia is null ? "" : " op. " + p.Referencia)}",
                    CategoriaCompras, 0, p.Monto, null)));
        }

        // GASTOS PAGADOS de la operación (luz, internet, alquiler...) de la carta, por su
        // fecha contable: salen de la caja o del banco que los pagó.
        if (medios.Count > 0)
        {
            // diaFin is the day after hasta, and the comparison is strictly less than, so expenses
            // dated hasta are included.
            var (diaIni, diaFin) = (DateOnly.FromDateTime(inicio), DateOnly.FromDateTime(fin));
            lineas.AddRange((await _db.Gastos.AsNoTracking()
                    .Where(g => !g.Anulado && medios.Contains(g.Medio) && g.CajaSesionId == null
                                && g.Fecha >= diaIni && g.Fecha < diaFin)
                    .Select(g => new { g.Fecha, g.Categoria, g.Monto, g.Descripcion, g.CreadoEn })
                    .ToListAsync(ct))
                .Select(g => new LineaLibro(g.Fecha.ToDateTime(TimeOnly.FromDateTime(g.CreadoEn)),
                    "Gasto", g.Descripcion ?? g.Categoria, g.Categoria, 0, g.Monto, null)));
        }

        // MOVIMIENTOS MANUALES de esta carta (incluye su lado de una transferencia).
        var manuales = await _db.MovimientosFinancieros.AsNoTracking()
            .Where(m => m.CuentaId == cuenta.Id && !m.Anulado && m.Fecha >= inicio && m.Fecha < fin)
            .ToListAsync(ct);
        lineas.AddRange(manuales.Select(m => new LineaLibro(m.Fecha,
            m.TransferenciaId is null ? "Manual" : "Transferencia",
            m.Referencia is null ? m.Concepto : $"{m.Concepto} ({m.Referencia})",
            m.Categoria,
            m.Tipo == "ingreso" ? m.Monto : 0,
            m.Tipo == "egreso" ? m.Monto : 0, m.Id)));

        // Lines sort by date, and lines at the same instant keep manual movements after the rest,
        // ordered by Id; lines with no MovimientoId share key 0 and keep their order of addition,
        // so the running balance in LibroAsync is repeatable.
        return lineas.OrderBy(l => l.Fecha).ThenBy(l => l.MovimientoId ?? 0).ToList();
    }

    // =========================================================
    // FLUJO DE CAJA
    // =========================================================

    /// <summary>
    /// EL FLUJO DE CAJA POR CATEGORÍA: qué entró y qué salió en el período en las cartas
    /// activas, agrupado por categoría, y los cobros hechos con medios que ninguna carta lleva.
    ///
    /// SOLO DINERO REAL. Una transferencia entre cuentas no cambia el dinero de la empresa:
    /// saldría como ingreso de un lado y egreso del otro, así que no se muestra.
    /// </summary>
    public async Task<FlujoCaja> FlujoAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var cuentas = await CuentasAsync(false, ct);

        var lineas = new List<LineaLibro>();
        foreach (var cuenta in cuentas)
        {
            // Cada carta desde su saldo inicial, nunca antes.
            var inicio = cuenta.FechaSaldoInicial > desde ? cuenta.FechaSaldoInicial : desde;
            lineas.AddRange(await LineasAsync(cuenta, inicio.ToDateTime(TimeOnly.MinValue),
                hasta.AddDays(1).ToDateTime(TimeOnly.MinValue), ct));
        }

        // LA TRANSFERENCIA SE APARTA DE LO QUE ENTRA Y SALE.
        lineas = lineas.Where(l => l.Categoria != "Transferencia entre cuentas").ToList();

        // LO QUE ENTRA, AGRUPADO POR CATEGORÍA.
        var ingresos = lineas.Where(l => l.Ingreso > 0)
            .GroupBy(l => l.Categoria)
            .Select(g => new FilaFlujo("ingreso", g.Key, g.Sum(l => l.Ingreso)))
            .OrderByDescending(f => f.Monto).ToList();

        // LO QUE SALE, AGRUPADO POR CATEGORÍA.
        var egresos = lineas.Where(l => l.Egreso > 0)
            .GroupBy(l => l.Categoria)
            .Select(g => new FilaFlujo("egreso", g.Key, g.Sum(l => l.Egreso)))
            .OrderByDescending(f => f.Monto).ToList();

        // COBROS SIN CARTA: ventas completadas del período cobradas con un medio que ninguna
        // carta activa lleva, sumadas por medio.
        var asignados = cuentas.SelectMany(c => c.Medios).ToHashSet();
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var sinCuenta = (await _db.Pagos.AsNoTracking()
                .Where(p => p.Medio != "credito" && p.Venta!.Estado == "completada"
                            && p.Venta.FechaHora >= d && p.Venta.FechaHora < h)
                .Select(p => new { p.Medio, p.Monto })
                .ToListAsync(ct))
            .Where(p => !asignados.Contains(p.Medio))
            .GroupBy(p => p.Medio)
            .Select(g => new ImporteEtiqueta(GeneradorTicket.NombreMedio(g.Key), g.Sum(p => p.Monto), 0))
            .ToList();

        return new FlujoCaja(ingresos, egresos, sinCuenta);
    }
}
