using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Suscripciones para negocios recurrentes: cada plan, para cada cliente, se cobra periódicamente.
/// El sistema lista los próximos cobros pendientes y los carga al carrito, y la venta se cobra
/// normalmente: al cobrarla se registra el cobro del periodo y se adelanta la fecha.
///
/// <c>ProximoCobro</c> es la fecha de VENCIMIENTO (primer día del periodo) y se adelanta con los
/// meses enteros del plan.
/// </summary>
public sealed class ServicioSuscripciones
{
    private PuntoVentaDbContext _db;

    public const string Vinculo = "suscripcion";

    public ServicioSuscripciones(PuntoVentaDbContext db) => _db = db;

    // ---------------- Planes ----------------

    public Task<List<PlanSuscripcion>> PlanesAsync(bool incluirInactivos = false, CancellationToken ct = default)
        => _db.PlanesSuscripcion.AsNoTracking()
            .Where(p => incluirInactivos || p.Activo)
            .OrderBy(p => p.Nombre)
            .ToListAsync(ct);

    /// <summary>Crea o actualiza un plan. Devuelve un mensaje de error o <c>null</c> si se guardó.</summary>
    public async Task<string?> GuardarPlanAsync(PlanSuscripcion p, CancellationToken ct = default)
    {
        p.Nombre = p.Nombre.Trim();
        if (p.Nombre.Length == 0) return "Escriba el nombre del plan.";
        if (p.Precio <= 0) return "El precio debe ser mayor a cero.";
        if (!PeriodicidadSuscripcion.Todas.Any(x => x.Codigo == p.Periodicidad))
            return "Elija la periodicidad.";
        // The comparison excludes the plan's own Id, so renaming to the same name on update is not
        // a duplicate. With Id 0, every existing plan is checked.
        if (await _db.PlanesSuscripcion.AnyAsync(x => x.Id != p.Id && x.Nombre == p.Nombre, ct))
            return "Ya existe un plan con ese nombre.";

        // Id 0 means a new plan; any other Id is written over the existing row.
        if (p.Id == 0) _db.PlanesSuscripcion.Add(p);
        else _db.PlanesSuscripcion.Update(p);
        await _db.SaveChangesAsync(ct);
        return null;
    }

    // ---------------- Suscripciones ----------------

    /// <param name="inicio">
    /// Primer vencimiento: el primer cobro cae en esta fecha.
    /// </param>
    /// <param name="grado">Grado del alumno (opcional); se guarda en mayúsculas y sirve para
    /// agrupar las suscripciones en el tablero por grado y sección.</param>
    public async Task<Suscripcion> SuscribirAsync(long clienteId, long planId, DateOnly inicio,
                                                  decimal? precio, string? referencia, string? nota,
                                                  long usuarioId, string? grado = null, string? seccion = null,
                                                  CancellationToken ct = default)
    {
        // FirstAsync throws when the plan does not exist; the same happens on the next line for a
        // missing client, whose value is discarded.
        var plan = await _db.PlanesSuscripcion.AsNoTracking().FirstAsync(x => x.Id == planId, ct);
        if (!plan.Activo) throw new InvalidOperationException("El plan está desactivado.");
        _ = await _db.Clientes.AsNoTracking().FirstAsync(x => x.Id == clienteId, ct);
        // A null price is allowed and falls back to the plan's price; only an explicit zero or
        // negative price is rejected.
        if (precio is <= 0) throw new InvalidOperationException("El precio debe ser mayor a cero.");

        referencia = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim();
        // Se impide el duplicado al operar.
        bool duplicado = await _db.Suscripciones.AnyAsync(s => s.ClienteId == clienteId
            && s.PlanId == planId && s.Referencia == referencia && s.Estado != EstadoSuscripcion.Cancelada, ct);
        if (duplicado) throw new InvalidOperationException(
            "El cliente ya tiene ese plan vigente (use otra referencia si es para otra persona o servicio).");

        // The first due date is the start date itself, so the first charge falls on 'inicio' and
        // not one period later.
        var s = new Suscripcion
        {
            ClienteId = clienteId,
            PlanId = planId,
            FechaInicio = inicio,
            ProximoCobro = inicio,
            Precio = precio ?? plan.Precio,
            Referencia = referencia,
            Nota = string.IsNullOrWhiteSpace(nota) ? null : nota.Trim(),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
            Grado = string.IsNullOrWhiteSpace(grado) ? null : grado.Trim().ToUpperInvariant(),
            Seccion = string.IsNullOrWhiteSpace(seccion) ? null : seccion.Trim().ToUpperInvariant(),
        };
        _db.Suscripciones.Add(s);
        await _db.SaveChangesAsync(ct);
        return s;
    }

    /// <summary>
    /// Suscripciones activas con grado, agrupadas por grado y sección, con cuántas están al día,
    /// cuántas vencidas y el monto vencido. <c>Vencidos</c> son las que ya pasaron su fecha de cobro.
    /// </summary>
    public async Task<List<FilaGrado>> PorGradoAsync(CancellationToken ct = default)
    {
        // Lima's clock fixes "today", so due dates are compared against the local date and not the
        // server's.
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        var activas = await _db.Suscripciones.AsNoTracking().Include(s => s.Plan)
            .Where(s => s.Estado == EstadoSuscripcion.Activa && s.Grado != null).ToListAsync(ct);

        // Cuántos periodos debe cada uno: arrancando en la fecha de vencimiento y avanzando con los
        // meses del plan hasta pasar la fecha de hoy. Para uno al día devuelve 0.
        static int Deuda(Suscripcion s, DateOnly hoy)
        {
            int n = 0;
            // Counts the periods owed, stepping from the due date by the plan's months while the
            // date is still on or before today. Example: a monthly plan due 01/05 with today 15/07
            // visits 01/05, 01/06 and 01/07, so n = 3. The cap of 120 stops the loop after 120
            // steps; a plan whose month count is zero would otherwise never move d.
            for (var d = s.ProximoCobro; d <= hoy && n < 120; n++, d = d.AddMonths(PeriodicidadSuscripcion.Meses(s.Plan.Periodicidad))) { }
            return n;
        }

        // A null section is grouped as "", so subscriptions with and without a section in the same
        // grade collapse into one row when the section is empty.
        return activas.GroupBy(s => (s.Grado!, (s.Seccion ?? "")))
            .OrderBy(g => g.Key.Item1).ThenBy(g => g.Key.Item2)
            .Select(g => new FilaGrado(
                g.Key.Item1, g.Key.Item2,
                Alumnos: g.Count(),
                AlDia: g.Count(s => s.ProximoCobro > hoy),
                Vencidos: g.Count(s => s.ProximoCobro <= hoy),
                MontoVencido: g.Sum(s => s.Precio * Deuda(s, hoy))))
            .ToList();
    }

    /// <summary>Registro de un grado para el tablero: cuántos alumnos, cuántos al día y cuánto se debe en lo vencido.</summary>
    public sealed record FilaGrado(string Grado, string Seccion, int Alumnos, int AlDia, int Vencidos, decimal MontoVencido);

    public Task<List<Suscripcion>> ListarAsync(bool incluirCanceladas = false, CancellationToken ct = default)
        => _db.Suscripciones.AsNoTracking().Include(s => s.Cliente).Include(s => s.Plan)
            .Where(s => incluirCanceladas || s.Estado != EstadoSuscripcion.Cancelada)
            .OrderBy(s => s.ProximoCobro)
            .ToListAsync(ct);

    /// <summary>
    /// Suscripciones activas cuyo próximo cobro vence dentro de <paramref name="diasAnticipacion"/>
    /// (incluye las atrasadas). Es lo que se le muestra al negocio para cobrar.
    /// </summary>
    public async Task<List<Suscripcion>> PendientesAsync(int diasAnticipacion, CancellationToken ct = default)
    {
        // A negative diasAnticipacion moves the limit into the past and shows only charges overdue
        // by at least that many days.
        var limite = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()).AddDays(diasAnticipacion);
        return await _db.Suscripciones.AsNoTracking().Include(s => s.Cliente).Include(s => s.Plan)
            .Where(s => s.Estado == EstadoSuscripcion.Activa && s.ProximoCobro <= limite)
            .OrderBy(s => s.ProximoCobro)
            .ToListAsync(ct);
    }

    /// <summary>Pasa una suscripción a activa, pausada o cancelada.</summary>
    public async Task CambiarEstadoAsync(long suscripcionId, string estado, CancellationToken ct = default)
    {
        if (estado is not (EstadoSuscripcion.Activa or EstadoSuscripcion.Pausada or EstadoSuscripcion.Cancelada))
            throw new InvalidOperationException("Estado no válido.");
        var s = await _db.Suscripciones.FirstAsync(x => x.Id == suscripcionId, ct);
        // Cancellation is final: once cancelled, the state cannot be changed again.
        if (s.Estado == EstadoSuscripcion.Cancelada) throw new InvalidOperationException("La suscripción está cancelada.");
        s.Estado = estado;
        await _db.SaveChangesAsync(ct);
    }

    // ---------------- Cobro (vía la venta) ----------------

    /// <summary>
    /// La fecha de vencimiento que sigue: el vencimiento dado más los meses del plan. El periodo
    /// cobrado llega hasta el día anterior a este nuevo vencimiento.
    /// </summary>
    public static DateOnly Siguiente(DateOnly desde, string periodicidad)
        => desde.AddMonths(PeriodicidadSuscripcion.Meses(periodicidad));

    /// <summary>
    /// Carga al carrito el cobro del próximo periodo de una suscripción. Se agrega con el producto
    /// de sistema «Varios» y queda ligado a la suscripción para que, al cobrarla, se avance el
    /// calendario. Se carga siempre la <b>próxima pendiente</b>: si hubiera varias sin cobrar, se
    /// atiende una por una.
    /// </summary>
    public async Task CargarEnCarritoAsync(long suscripcionId, CarritoVenta carrito, CancellationToken ct = default)
    {
        // The subscription is read without tracking; only its values are copied into the cart, and
        // the calendar advances later through AlCobrarAsync.
        var s = await _db.Suscripciones.AsNoTracking().Include(x => x.Cliente).Include(x => x.Plan)
            .FirstAsync(x => x.Id == suscripcionId, ct);
        if (s.Estado != EstadoSuscripcion.Activa)
            throw new InvalidOperationException("La suscripción está " + EstadoSuscripcion.Nombre(s.Estado).ToLowerInvariant() + ".");

        var productos = await new ServicioProductos(_db).VariosAsync(ct)
            ?? throw new InvalidOperationException("Falta el producto de sistema \"Varios\".");

        // El periodo cubre desde el vencimiento hasta el día anterior al próximo cobro.
        var hasta = Siguiente(s.ProximoCobro, s.Plan.Periodicidad).AddDays(-1);

        // El descriptivo lleva el plan y el periodo exacto: «MENSUALIDAD 01/07/2026 AL 31/07/2026».
        carrito.AgregarVarios(productos, $"{s.Plan.Nombre} {s.ProximoCobro:dd/MM/yyyy} AL {hasta:dd/MM/yyyy}"
            + (s.Referencia is null ? "" : " - " + s.Referencia), s.Precio, 1);
        carrito.Cliente = ServicioClientes.AVenta(s.Cliente);
        // The link type and id let the sale close call AlCobrarAsync for this subscription once it
        // is paid.
        carrito.VinculoTipo = Vinculo;
        carrito.VinculoId = s.Id;
        // La referencia de la venta es el nombre del cliente, recortado a 16 caracteres.
        carrito.Referencia = s.Cliente.NombreRazonSocial.Length > 16
            ? s.Cliente.NombreRazonSocial[..16] : s.Cliente.NombreRazonSocial;
    }

    /// <summary>
    /// Cuando se paga la venta que cobra una suscripción, se avanza el calendario: se registra el
    /// cobro del periodo y el próximo cobro pasa al siguiente. Se llama desde el cierre de la venta.
    /// </summary>
    internal static async Task AlCobrarAsync(PuntoVentaDbContext db, long suscripcionId, Venta venta, CancellationToken ct)
    {
        var s = await db.Suscripciones.Include(x => x.Plan).FirstOrDefaultAsync(x => x.Id == suscripcionId, ct);
        // A missing or non-active subscription is skipped silently, so closing the sale never
        // fails because of it. The sale is then kept without any period being recorded.
        if (s is null || s.Estado != EstadoSuscripcion.Activa) return;

        // El periodo cobrado es [el vencimiento, el siguiente vencimiento).
        var desde = s.ProximoCobro;
        // The period covers [desde, n). With a monthly plan due 01/07/2026, n is 01/08/2026 and
        // PeriodoHasta is 31/07/2026.
        var n = Siguiente(desde, s.Plan.Periodicidad);
        db.SuscripcionCobros.Add(new SuscripcionCobro
        {
            SuscripcionId = s.Id,
            PeriodoDesde = desde,
            PeriodoHasta = n.AddDays(-1),
            Monto = s.Precio,
            VentaId = venta.Id,
            Fecha = venta.FechaHora,
            CreadoPor = venta.UsuarioId,
        });
        // Only the tracked entity changes and the charge is only added. Nothing is saved here, so
        // the caller's SaveChanges persists the charge and the new due date together with the
        // sale.
        s.ProximoCobro = n;
    }

    /// <summary>Cobros registrados de una suscripción (historial del calendario).</summary>
    public Task<List<SuscripcionCobro>> CobrosAsync(long suscripcionId, CancellationToken ct = default)
        => _db.SuscripcionCobros.AsNoTracking()
            .Where(c => c.SuscripcionId == suscripcionId)
            .OrderByDescending(c => c.PeriodoDesde)
            .ToListAsync(ct);
}
