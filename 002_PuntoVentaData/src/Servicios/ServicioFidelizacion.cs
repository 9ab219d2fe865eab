/*
 * Keeps customer loyalty balances (points and wallet), gift cards, percentage promotions and
 * seller bonus rules, and records every balance change as a movement row next to the running total
 * on the customer. Sale code calls the two static methods with its own context, so the points
 * earned and the wallet spent are stored when the sale itself saves. Voiding a sale calls the
 * reversal, which cancels out whatever movements that sale left. Instance methods use the injected
 * context and configuration; the ones that move value open their own transaction, save, then
 * commit. Bonus settlement first computes the period totals with the bonus report, then records
 * the payout and an optional account expense together.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>Puntos, monedero, tarjetas de regalo, promociones y bonos a vendedores. Todo genera
/// movimientos para que la libreta del cliente sea la fuente de verdad.</summary>
public sealed class ServicioFidelizacion
{
    /// <summary>
    /// Category name written on the finance expense created when a seller bonus is paid from an
    /// account.
    /// </summary>
    public const string CategoriaEgresoBonos = "Bonos de vendedores";
    private readonly PuntoVentaDbContext bd;
    /// <summary>
    /// Injected configuration read by the instance methods; the static sale hooks load their own
    /// copy from the database instead.
    /// </summary>
    private readonly ConfiguracionSistema cfg;

    public ServicioFidelizacion(PuntoVentaDbContext db, ConfiguracionSistema cfg)
    { bd = db; this.cfg = cfg; }

    /// <summary>Lo llama la venta dentro de la suya (colecta → puntos; pagado con monedero → se descuenta vendiendo).</summary>
    internal static async Task AlVenderAsync(PuntoVentaDbContext db, Venta venta,
        decimal pagadoConMonedero, long usuarioId, CancellationToken ct)
    {
        // A sale without a customer earns nothing, but wallet payment needs a customer to debit,
        // so that combination is rejected instead of silently ignored.
        if (venta.ClienteId is not { } clienteId)
        {
            if (pagadoConMonedero > 0) throw new InvalidOperationException("Para pagar con monedero asigne el cliente (F4).");
            return;
        }
        // Only changes tracked entities and adds rows; nothing is saved here, so the caller's save
        // persists these changes together with the sale.
        Cliente cliente = await db.Clientes.FirstAsync(c => c.Id == clienteId, ct);
        DateTime ahora = venta.FechaHora;

        // The balance check comes before the debit so a wallet can never go below zero through a
        // sale.
        if (pagadoConMonedero > 0)
        {
            if (cliente.SaldoMonedero < pagadoConMonedero)
                throw new InvalidOperationException($"El monedero de {cliente.NombreRazonSocial} tiene {ConfiguracionRegional.FormatearMonto(cliente.SaldoMonedero)}.");
            cliente.SaldoMonedero -= pagadoConMonedero;
            db.MovimientosMonedero.Add(new MovimientoMonedero { ClienteId = clienteId, Fecha = ahora, Tipo = "consumo",
                Monto = -pagadoConMonedero, VentaId = venta.Id, UsuarioId = usuarioId, CreadoPor = usuarioId });
        }

        // Static method, so there is no injected configuration; it is read from the same context
        // the sale uses.
        ConfiguracionSistema cfgVenta = await ConfiguracionSistema.CargarAsync(db, ct);
        if (!cfgVenta.PuntosActivo || cfgVenta.SolesPorPunto <= 0) return;
        decimal aCredito = venta.Pagos.Where(p => p.Medio == "credito").Sum(p => p.Monto);   // fiado no da puntos
        // Points accrue only on what was actually collected: a 100.00 total with 20.00 from the
        // wallet and 30.00 on credit leaves a base of 50.00.
        decimal baseCobrada = venta.Total - pagadoConMonedero - aCredito;
        // Truncates toward zero, so with 10.00 per point a 50.00 base gives 5 points and a 59.99
        // base still gives 5; a base under one point's worth gives 0 and exits.
        int puntos = (int)Math.Floor(baseCobrada / cfgVenta.SolesPorPunto);
        if (puntos <= 0) return;
        cliente.Puntos += puntos;
        db.MovimientosPuntos.Add(new MovimientoPuntos { ClienteId = clienteId, Fecha = ahora, Tipo = "compra",
            Puntos = puntos, VentaId = venta.Id, UsuarioId = usuarioId, CreadoPor = usuarioId });
    }

    /// <summary>Al anular la venta: revierte los puntos ganados y devuelve el monedero gastado.</summary>
    internal static async Task RevertirVentaAsync(PuntoVentaDbContext db, Venta venta, long usuarioId, CancellationToken ct)
    {
        // Mirrors the sale hook: with no customer there were no movements to undo.
        if (venta.ClienteId is not { } clienteId) return;
        Cliente cliente = await db.Clientes.FirstAsync(c => c.Id == clienteId, ct);
        // Reversal rows are stamped with the current Lima time, not the original sale time.
        DateTime ahora = ConfiguracionRegional.AhoraLima();
        // Sums every points movement tied to the sale, including any earlier reversal, so after
        // one reversal the net is zero and a repeated call adds nothing.
        int ganados = await db.MovimientosPuntos.Where(m => m.VentaId == venta.Id).SumAsync(m => m.Puntos, ct);
        if (ganados > 0)
        {
            cliente.Puntos -= ganados;
            db.MovimientosPuntos.Add(new MovimientoPuntos { ClienteId = clienteId, Fecha = ahora, Tipo = "reversion",
                Puntos = -ganados, VentaId = venta.Id, UsuarioId = usuarioId, CreadoPor = usuarioId });
        }
        // Wallet consumption is stored as negative amounts, so negating the sum gives the amount
        // to give back; a prior reversal row brings the net to zero.
        decimal consumo = -(await db.MovimientosMonedero.Where(m => m.VentaId == venta.Id).Select(m => m.Monto).ToListAsync(ct)).Sum();
        if (consumo > 0)
        {
            cliente.SaldoMonedero += consumo;
            db.MovimientosMonedero.Add(new MovimientoMonedero { ClienteId = clienteId, Fecha = ahora, Tipo = "reversion",
                Monto = consumo, VentaId = venta.Id, UsuarioId = usuarioId, CreadoPor = usuarioId });
        }
    }

    // ── canje y ajustes ─────────────────────────────────────────

    /// <summary>Puntos → monedero. Valor del punto y mínimo salen de Configuración (sin default oculto).</summary>
    public async Task<decimal> CanjearPuntosAsync(long clienteId, int puntos, long usuarioId, CancellationToken ct = default)
    {
        if (!cfg.PuntosActivo) throw new InvalidOperationException("El programa de puntos está desactivado (Configuración → Fidelización).");
        if (puntos <= 0) throw new InvalidOperationException("Indique los puntos a canjear.");
        // Cheap configuration checks come before opening the transaction and touching the
        // database.
        if (puntos < cfg.PuntosMinimoCanje)
            throw new InvalidOperationException($"El canje mínimo es de {cfg.PuntosMinimoCanje} puntos.");
        // The points debit, wallet credit and both movement rows are saved and committed as one
        // unit; leaving without commit rolls everything back.
        await using IDbContextTransaction tx = await bd.Database.BeginTransactionAsync(ct);
        Cliente cliente = await bd.Clientes.FirstAsync(c => c.Id == clienteId, ct);
        if (cliente.Puntos < puntos) throw new InvalidOperationException($"{cliente.NombreRazonSocial} tiene {cliente.Puntos} puntos.");
        // Example: 150 points at a point value of 0.05 gives 7.50; rounding to cents can turn a
        // very small value into zero, which the next check rejects.
        decimal monto = Math.Round(puntos * cfg.ValorPuntoCanje, 2);
        if (monto <= 0) throw new InvalidOperationException("El valor del punto es cero: revíselo en Configuración.");
        DateTime ahora = ConfiguracionRegional.AhoraLima();
        cliente.Puntos -= puntos;
        cliente.SaldoMonedero += monto;
        bd.MovimientosPuntos.Add(new MovimientoPuntos { ClienteId = cliente.Id, Fecha = ahora, Tipo = "canje",
            Puntos = -puntos, Detalle = $"Canje a monedero S/ {monto:0.00}", UsuarioId = usuarioId, CreadoPor = usuarioId });
        bd.MovimientosMonedero.Add(new MovimientoMonedero { ClienteId = cliente.Id, Fecha = ahora, Tipo = "canje_puntos",
            Monto = monto, Referencia = $"{puntos} puntos", UsuarioId = usuarioId, CreadoPor = usuarioId });
        await bd.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Returns the amount credited so the caller can show it.
        return monto;
    }

    /// <summary>Ajuste manual de puntos (promos de la tienda). Siempre deja motivo: no se tocan a mano.</summary>
    public async Task AjustarPuntosAsync(long clienteId, int puntos, string motivo, long usuarioId, CancellationToken ct = default)
    {
        // Every manual change must carry a reason, which is stored trimmed in the movement detail.
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo del ajuste.");
        Cliente cliente = await bd.Clientes.FirstAsync(c => c.Id == clienteId, ct);
        // The argument may be negative to take points away; a customer with 10 points cannot
        // receive -15.
        if (cliente.Puntos + puntos < 0) throw new InvalidOperationException("El cliente no puede quedar con puntos negativos.");
        cliente.Puntos += puntos;
        bd.MovimientosPuntos.Add(new MovimientoPuntos { ClienteId = cliente.Id, Fecha = ConfiguracionRegional.AhoraLima(),
            Tipo = "ajuste", Puntos = puntos, Detalle = motivo.Trim(), UsuarioId = usuarioId, CreadoPor = usuarioId });
        await bd.SaveChangesAsync(ct);
    }

    public Task<List<Cliente>> ClientesConSaldoAsync(string? texto, CancellationToken ct = default)
    {
        // Inactive customers are never listed.
        IQueryable<Cliente> qb = bd.Clientes.AsNoTracking().Where(c => c.Activo);
        // With search text, name or document number is matched whatever the balances; without it,
        // only customers holding points or wallet money are returned. At most 500 rows, highest
        // points first.
        if (!string.IsNullOrWhiteSpace(texto))
            qb = qb.Where(c => c.NombreRazonSocial.Contains(texto!) || c.NumDoc.Contains(texto!));
        else qb = qb.Where(c => c.Puntos != 0 || c.SaldoMonedero != 0);
        return qb.OrderByDescending(c => c.Puntos).ThenBy(c => c.NombreRazonSocial).Take(500).ToListAsync(ct);
    }

    public async Task<List<(DateTime Fecha, string Tipo, string Detalle, int Puntos, decimal Monto)>> HistorialAsync(long clienteId, CancellationToken ct = default)
    {
        // Both ledgers are loaded in full for the customer and merged in memory.
        List<MovimientoPuntos> puntos = await bd.MovimientosPuntos.AsNoTracking().Where(m => m.ClienteId == clienteId).ToListAsync(ct);
        List<MovimientoMonedero> monedero = await bd.MovimientosMonedero.AsNoTracking().Where(m => m.ClienteId == clienteId).ToListAsync(ct);
        // Points rows carry a zero amount and wallet rows zero points; the detail falls back to
        // "Venta #id" when there is no own text, or to empty when there is also no sale.
        return puntos.Select(p => (p.Fecha, "Puntos: " + p.Tipo, p.Detalle ?? (p.VentaId is { } v ? $"Venta #{v}" : ""), p.Puntos, 0m))
            .Concat(monedero.Select(m => (m.Fecha, "Monedero: " + m.Tipo, m.Referencia ?? (m.VentaId is { } v ? $"Venta #{v}" : ""), 0, m.Monto)))
            .OrderByDescending(x => x.Fecha).ToList();
    }

    // ── Tarjetas de regalo (S3) ─────────────────────────────────

    public async Task<TarjetaRegalo> EmitirTarjetaAsync(decimal monto, DateOnly? vence, string medio, long cajaSesionId, long usuarioId, CancellationToken ct = default)
    {
        // Rejects amounts with more than two decimals, for example 10.005.
        if (monto <= 0 || decimal.Round(monto, 2) != monto) throw new InvalidOperationException("El monto debe ser mayor a cero (2 decimales).");
        // A gift card cannot be bought on credit or with wallet money.
        if (medio is "credito" or "monedero") throw new InvalidOperationException("La tarjeta de regalo se paga en efectivo o medio electrónico.");
        string codigo;
        // Codes are "TR" plus a random nine-digit number; a draw already in the table is retried
        // until one is unused.
        do { codigo = "TR" + RandomNumberGenerator.GetInt32(100_000_000, 999_999_999); }
        while (await bd.TarjetasRegalo.AnyAsync(t => t.Codigo == codigo, ct));   // no regalar códigos duplicados
        DateTime ahora = ConfiguracionRegional.AhoraLima();
        TarjetaRegalo t = new()
        {
            Codigo = codigo, Monto = monto, Vence = vence, EmitidaEn = ahora,
            MedioPago = medio, UsuarioId = usuarioId, CreadoPor = usuarioId,
        };
        bd.TarjetasRegalo.Add(t);
        // Only a cash sale of a card adds an income line to the given cash session; other media
        // record the medium on the card only.
        if (medio == "efectivo")
            bd.MovimientosCaja.Add(new MovimientoCaja { CajaSesionId = cajaSesionId, Tipo = "ingreso", Monto = monto,
                UsuarioId = usuarioId, Concepto = $"Venta tarjeta de regalo {codigo}", CreadoPor = usuarioId });
        await bd.SaveChangesAsync(ct);
        return t;
    }

    /// <summary>Abona su monto al monedero del cliente. No da vuelto ni vale en efectivo.</summary>
    public async Task<decimal> CanjearTarjetaAsync(string codigo, long clienteId, long usuarioId, CancellationToken ct = default)
    {
        // Normalizes input so a code typed in lower case or with spaces matches the stored
        // upper-case code.
        codigo = codigo.Trim().ToUpperInvariant();
        // Checks and redemption run inside one transaction so the card is marked used and the
        // wallet credited together.
        await using IDbContextTransaction tx = await bd.Database.BeginTransactionAsync(ct);
        TarjetaRegalo t = await bd.TarjetasRegalo.FirstOrDefaultAsync(x => x.Codigo == codigo, ct) ?? throw new InvalidOperationException("La tarjeta no existe.");
        if (t.Anulada) throw new InvalidOperationException("La tarjeta está anulada.");
        // A card can be redeemed once; the redemption date is also what blocks a second attempt.
        if (t.CanjeadaEn is not null) throw new InvalidOperationException($"La tarjeta ya se canjeó el {t.CanjeadaEn:dd/MM/yyyy}.");
        DateTime ahora = ConfiguracionRegional.AhoraLima();
        // The card is still valid on its expiry day and fails from the following day.
        if (t.Vence is { } vence && vence < DateOnly.FromDateTime(ahora)) throw new InvalidOperationException($"La tarjeta venció el {vence:dd/MM/yyyy}.");
        Cliente cliente = await bd.Clientes.FirstAsync(c => c.Id == clienteId, ct);
        t.CanjeadaEn = ahora; t.CanjeadaPorClienteId = clienteId;
        // The whole face value goes to the wallet; nothing is paid out in cash.
        cliente.SaldoMonedero += t.Monto;
        bd.MovimientosMonedero.Add(new MovimientoMonedero { ClienteId = clienteId, Fecha = ahora, Tipo = "tarjeta_regalo",
            Monto = t.Monto, Referencia = t.Codigo, UsuarioId = usuarioId, CreadoPor = usuarioId });
        await bd.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return t.Monto;
    }

    /// <summary>
    /// Latest 500 cards, newest first.
    /// </summary>
    public Task<List<TarjetaRegalo>> TarjetasAsync(CancellationToken ct = default) =>
        bd.TarjetasRegalo.AsNoTracking().OrderByDescending(t => t.EmitidaEn).Take(500).ToListAsync(ct);

    // ── Promociones con vencimiento y descuentos por cliente (S3) ──

    public Task<List<PromocionDescuento>> PromocionesAsync(CancellationToken ct = default) =>
        bd.PromocionesDescuento.AsNoTracking().Include(p => p.Producto).Include(p => p.Categoria)
            .OrderByDescending(p => p.Activa).ThenByDescending(p => p.Desde).ToListAsync(ct);

    /// <summary>
    /// Returns an error message for the screen, or null when saved.
    /// </summary>
    public async Task<string?> GuardarPromocionAsync(PromocionDescuento p, CancellationToken ct = default)
    {
        p.Nombre = p.Nombre.Trim();
        if (p.Nombre.Length == 0) return "Escriba el nombre de la promoción.";
        // Percent must be strictly between 0 and 100, so a promotion can never make an item free
        // by itself.
        if (p.Porcentaje <= 0 || p.Porcentaje >= 100) return "El descuento va de 0.01 % a 99.99 %.";
        if (p.Hasta < p.Desde) return "La fecha final es anterior a la inicial.";
        // Both empty is allowed and makes the promotion apply to every product.
        if (p.ProductoId is not null && p.CategoriaId is not null) return "Elija producto o departamento, no ambos.";

        // A fresh entity with only scalar fields is attached, so navigation objects loaded on the
        // input are not sent with it.
        PromocionDescuento fila = new()
        {
            Id = p.Id, Nombre = p.Nombre, ProductoId = p.ProductoId, CategoriaId = p.CategoriaId,
            Porcentaje = p.Porcentaje, Desde = p.Desde, Hasta = p.Hasta,
            SoloClientes = p.SoloClientes, Activa = p.Activa,
            CreadoPor = p.CreadoPor,
        };
        // Id 0 inserts; otherwise Update marks every copied column as modified and overwrites the
        // stored row.
        if (p.Id == 0) bd.PromocionesDescuento.Add(fila); else bd.PromocionesDescuento.Update(fila);
        await bd.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Vigentes hoy; el filtro por cliente se aplica al leer el producto (<see cref="Aplicar"/>).</summary>
    public Task<List<PromocionDescuento>> VigentesAsync(DateOnly hoy, CancellationToken ct = default) =>
        bd.PromocionesDescuento.AsNoTracking()
            .Where(p => p.Activa && p.Desde <= hoy && p.Hasta >= hoy).ToListAsync(ct);

    /// <summary>Si una promoción aplica a este producto y cliente, deja el precio con descuento (mínimo 0.01).</summary>
    public static (ProductoVenta Producto, PromocionDescuento? Promocion) Aplicar(
        ProductoVenta producto, long? categoriaId, IReadOnlyList<PromocionDescuento> vigentes, bool conCliente)
    {
        // VARIOS y la bolsa ICBPER no se rebajan (mismo criterio que el precio de lista y los mayoristas).
        if (producto.EsVarios || producto.EsBolsaIcbper) return (producto, null);
        // Customer-only promotions are skipped when no customer is on the sale.
        PromocionDescuento? p = vigentes
            .Where(p => !p.SoloClientes || conCliente)
            .Where(p => (p.ProductoId == producto.Id && p.ProductoId is not null) || (p.ProductoId is null && (p.CategoriaId is null || p.CategoriaId == categoriaId)))
            .OrderByDescending(p => p.ProductoId is not null ? 1 : 0)   // gana la promo del producto exacto
            .ThenByDescending(p => p.Porcentaje).FirstOrDefault();
        if (p is null) return (producto, null);
        // Example: 19.90 with 15% off gives 16.915, rounded half away from zero to 16.92; the
        // result is never below 0.01.
        decimal nuevo = Math.Max(0.01m, Math.Round(producto.PrecioVenta * (100 - p.Porcentaje) / 100, 2, MidpointRounding.AwayFromZero));
        // Returns a copy with wholesale pricing cleared, so the discounted unit price is not
        // replaced by the wholesale tier.
        return (producto with { PrecioVenta = nuevo, PrecioMayoreo = null, CantidadMayoreo = null }, p);
    }

    // ── Bonos a vendedores (motivacion de venta) ─────────────

    public Task<List<ReglaBono>> ReglasBonoAsync(CancellationToken ct = default) =>
        bd.ReglasBono.AsNoTracking().Include(r => r.Producto).Include(r => r.Categoria)
            .OrderByDescending(r => r.Activa).ThenBy(r => r.Id).ToListAsync(ct);

    public async Task<string?> GuardarReglaBonoAsync(ReglaBono r, CancellationToken ct = default)
    {
        if (r.PuntosPorUnidad <= 0) return "Los puntos por unidad deben ser mayores a cero.";
        // Exactly one of product or department must be set.
        if ((r.ProductoId is null) == (r.CategoriaId is null)) return "Elija un producto o un departamento.";
        // Only active rules are checked for duplicates, excluding the rule itself, so several
        // inactive rules may share a target.
        if (r.Activa && await bd.ReglasBono.AnyAsync(x => x.Id != r.Id && x.Activa
            && x.ProductoId == r.ProductoId && x.CategoriaId == r.CategoriaId, ct))
            return "Ya existe una regla activa para eso.";
        ReglaBono fila = new()
        {
            Id = r.Id, ProductoId = r.ProductoId, CategoriaId = r.CategoriaId,
            PuntosPorUnidad = r.PuntosPorUnidad, Activa = r.Activa, CreadoPor = r.CreadoPor,
        };
        // Same insert-or-overwrite pattern as promotions, writing only the copied scalar fields.
        if (r.Id == 0) bd.ReglasBono.Add(fila); else bd.ReglasBono.Update(fila);
        await bd.SaveChangesAsync(ct);
        return null;
    }

    public async Task<List<FilaBonoVendedor>> BonosAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        List<ReglaBono> reglas = await bd.ReglasBono.AsNoTracking().Where(r => r.Activa).ToListAsync(ct);
        // Without active rules no seller can earn anything, so the queries are skipped.
        if (reglas.Count == 0) return new List<FilaBonoVendedor>();
        // Half-open range from the start of the first day to the start of the day after the last,
        // so the whole final day is included.
        DateTime d = desde.ToDateTime(TimeOnly.MinValue), h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);

        // Unidades vendidas menos las devueltas con nota de crédito (07) no anulada.
        var netoVenta = await bd.VentaDetalles.AsNoTracking()
            .Where(x => x.Venta.Estado == "completada" && x.Venta.FechaHora >= d && x.Venta.FechaHora < h)
            .Select(x => new { x.Venta.UsuarioId, x.ProductoId, CategoriaId = x.Producto.CategoriaId, x.Cantidad, x.Factor })
            .ToListAsync(ct);
        // Credit notes count against the seller of the original sale when they are not voided or
        // their voiding was rejected; lines without a product are left out.
        var netoNota = await bd.ComprobanteDetalles.AsNoTracking()
            .Where(x => x.Comprobante.Tipo == "07" && x.Comprobante.FechaEmision >= d && x.Comprobante.FechaEmision < h
                && x.ProductoId != null
                && (x.Comprobante.EstadoAnulacion == null || x.Comprobante.EstadoAnulacion == "rechazada"))
            .Select(x => new { UsuarioId = x.Comprobante.Venta!.UsuarioId, ProductoId = x.ProductoId!.Value,
                x.Producto!.CategoriaId, x.Cantidad, x.Factor })
            .ToListAsync(ct);

        // Un producto puede cumplir varias reglas: gana la del producto puntual; si no, la del departamento.
        decimal Puntos(long productoId, long? categoriaId, decimal unidades)
        {
            // Rule lookup: a rule for the exact product first, else a rule for its department;
            // with neither the line earns 0.
            decimal u = unidades;
            ReglaBono? r = reglas.FirstOrDefault(r => r.ProductoId == productoId)
                ?? reglas.FirstOrDefault(r => r.CategoriaId is not null && r.CategoriaId == categoriaId);
            return (r?.PuntosPorUnidad ?? 0) * u;
        }

        // Units are quantity times factor; credit-note lines enter negated, so 6 units sold and 2
        // returned under a rule of 0.5 per unit net 2 points.
        var netoPuntos = netoVenta.Select(v => new { v.UsuarioId, v.ProductoId, v.CategoriaId, Unidades = v.Cantidad * v.Factor })
            .Concat(netoNota.Select(n => new { n.UsuarioId, n.ProductoId, n.CategoriaId, Unidades = -n.Cantidad * n.Factor }))
            .Select(x => new { x.UsuarioId, Unidades = x.Unidades, Puntos = Puntos(x.ProductoId, x.CategoriaId, x.Unidades) })
            .Where(x => x.Puntos != 0);

        Dictionary<long, string> usuarios = await bd.Usuarios.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Nombre, ct);
        // Only settlements lying entirely inside the queried period are summed as already paid.
        Dictionary<long, decimal> liquidado = (await bd.LiquidacionesBono.AsNoTracking()
                .Where(l => l.Desde >= desde && l.Hasta <= hasta)
                .Select(l => new { l.UsuarioId, l.Monto }).ToListAsync(ct))
            .GroupBy(l => l.UsuarioId).ToDictionary(g => g.Key, g => g.Sum(x => x.Monto));
        List<FilaBonoVendedor> filas = netoPuntos.GroupBy(x => x.UsuarioId)
            .Select(g =>
            {
                // The report's point total is rounded to cents and converted to money with the
                // configured value per seller point.
                decimal bono = Math.Round(g.Sum(x => x.Puntos), 2);
                // An unknown user id shows as "?".
                return new FilaBonoVendedor(g.Key, usuarios.GetValueOrDefault(g.Key, "?"),
                    g.Sum(x => x.Unidades), bono, Math.Round(bono * cfg.ValorPuntoVendedor, 2),
                    liquidado.GetValueOrDefault(g.Key));
            })
            .OrderByDescending(f => f.Puntos).ToList();
        return filas;
    }

    public async Task<LiquidacionBono> LiquidarBonoAsync(long usuarioId, DateOnly desde, DateOnly hasta, long? cuentaId, long registradoPor, CancellationToken ct = default)
    {
        // Any settlement that overlaps the period blocks a new one: an existing 1–15 blocks 10–20.
        if (await bd.LiquidacionesBono.AnyAsync(l => l.UsuarioId == usuarioId && l.Desde <= hasta && l.Hasta >= desde, ct))
            throw new InvalidOperationException("Ya hay una liquidación de bonos de ese vendedor que se cruza con el periodo.");
        // The amount is taken from the bonus report before the transaction opens; sellers with
        // zero or negative totals cannot be settled.
        FilaBonoVendedor? fila = (await BonosAsync(desde, hasta, ct)).FirstOrDefault(f => f.UsuarioId == usuarioId);
        if (fila is null || fila.Monto <= 0) throw new InvalidOperationException("El vendedor no tiene bonos en el periodo.");
        // The optional account expense and the settlement row share this transaction, so they are
        // stored together or not at all.
        await using IDbContextTransaction tx = await bd.Database.BeginTransactionAsync(ct);
        DateTime ahora = ConfiguracionRegional.AhoraLima();
        long? movId = null;
        // El pago se registra como egreso de la cuenta elegida.
        if (cuentaId is { } c)
            movId = (await new ServicioFinanzas(bd).RegistrarAsync(c, ahora, "egreso", CategoriaEgresoBonos,
                $"Bono {fila.Vendedor} del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}", fila.Monto, null, registradoPor, ct)).Id;
        LiquidacionBono liq = new()
        {
            UsuarioId = usuarioId, Desde = desde, Hasta = hasta, Puntos = fila.Puntos, Monto = fila.Monto,
            PagadaEn = ahora, MovimientoFinancieroId = movId, RegistradaPor = registradoPor, CreadoPor = registradoPor,
        };
        bd.LiquidacionesBono.Add(liq);
        await bd.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return liq;
    }

    /// <summary>
    /// Latest 300 settlements with their user loaded, newest payment first.
    /// </summary>
    public Task<List<LiquidacionBono>> LiquidacionesBonoAsync(CancellationToken ct = default) =>
        bd.LiquidacionesBono.AsNoTracking().Include(l => l.Usuario).OrderByDescending(l => l.PagadaEn).Take(300).ToListAsync(ct);
}
