// =============================================================
//  PuntoVenta.Data/Servicios/ServicioHotel.cs
//  Ciclo de vida de la estadía y tablero de habitaciones.
//
//  Espejo de ServicioMesas (restaurante), con dos diferencias a propósito:
//  el cobro es por noches y el consumo vive en la estadía, no en la venta.
// =============================================================
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

public sealed class ServicioHotel(PuntoVentaDbContext db)
{
    private PuntoVentaDbContext _db = db;

    public const string Vinculo = "estadia";

    public static readonly string[] Tipos =
        ["Simple", "Doble", "Matrimonial", "Triple", "Familiar", "Suite"];

    /// <summary>Estados que ocupan físicamente la habitación y no dejan cruzar fechas.</summary>
    private static readonly string[] Vigentes = ["reservada", "activa"];

    // ---------------------------------------------------------------
    //  Habitaciones
    // ---------------------------------------------------------------

    public Task<List<Habitacion>> HabitacionesAsync(bool incluirInactivas = false,
        CancellationToken ct = default) =>
        _db.Habitaciones.AsNoTracking()
            .Where(h => incluirInactivas || h.Activa)
            .OrderBy(h => h.Piso).ThenBy(h => h.Numero)
            .ToListAsync(ct);

    /// <summary>null si guardó; texto con el motivo si no validó.</summary>
    public async Task<string?> GuardarHabitacionAsync(Habitacion h, CancellationToken ct = default)
    {
        h.Numero = h.Numero.Trim();
        if (h.Numero.Length == 0) return "Escriba el número de la habitación.";
        if (h.TarifaNoche <= 0m) return "La tarifa por noche debe ser mayor a cero.";
        if (h.Capacidad is < 1 or > 20) return "Capacidad entre 1 y 20.";

        // Room numbers are compared after trimming. Excluding its own Id lets a room be saved
        // again without flagging it as a duplicate of itself.
        bool repetida = await _db.Habitaciones
            .AnyAsync(x => x.Id != h.Id && x.Numero == h.Numero, ct);
        if (repetida) return "Ya existe esa habitación.";

        if (h.Id == 0) _db.Habitaciones.Add(h);
        else _db.Habitaciones.Update(h);
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Cada habitación activa para el tablero, con la estadía en curso
    /// y la reserva más próxima.
    /// </summary>
    public async Task<List<EstadoRack>> RackAsync(CancellationToken ct = default)
    {
        var habitaciones = await HabitacionesAsync(ct: ct);
        var estadias = await _db.Estadias.AsNoTracking()
            .Include(e => e.Consumos)
            .Where(e => Vigentes.Contains(e.Estado))
            .ToListAsync(ct);

        return habitaciones.Select(h =>
        {
            Estadia? activa = estadias.FirstOrDefault(e =>
                e.HabitacionId == h.Id && e.Estado == "activa");
            Estadia? reserva = estadias
                .Where(e => e.HabitacionId == h.Id && e.Estado == "reservada")
                .OrderBy(e => e.FechaIngresoPrevista)
                .FirstOrDefault();
            return new EstadoRack(h, activa, reserva);
        }).ToList();
    }

    public Task<Estadia> ObtenerAsync(long id, CancellationToken ct = default) =>
        _db.Estadias.AsNoTracking()
            .Include(e => e.Habitacion)
            .Include(e => e.Consumos)
            .FirstAsync(e => e.Id == id, ct);

    public Task<List<Estadia>> ReservasAsync(CancellationToken ct = default) =>
        _db.Estadias.AsNoTracking()
            .Include(e => e.Habitacion)
            .Where(e => e.Estado == "reservada")
            .OrderBy(e => e.FechaIngresoPrevista)
            .ToListAsync(ct);

    // ---------------------------------------------------------------
    //  Reserva
    // ---------------------------------------------------------------

    /// <summary>
    /// Reserva una habitación. La tarifa se toma de la habitación (precio
    /// tentativo por noche); si se pasa otra se guarda como pactada.
    /// Rango de fechas es [ingreso, salida): salida y entrada pueden caer
    /// el mismo día.
    /// </summary>
    public async Task<Estadia> ReservarAsync(long habitacionId, Estadia datos,
        long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(datos.HuespedNombre))
            throw new InvalidOperationException("Escriba el nombre del huésped.");
        // The document number is trimmed here and again when stored, so validation and storage see
        // the same value. A null HuespedNumDoc would throw here before any validation message.
        string? errDoc = ValidadorDocumento.Validar(datos.HuespedTipoDoc, datos.HuespedNumDoc.Trim());
        if (errDoc != null) throw new InvalidOperationException(errDoc);
        if (datos.FechaSalidaPrevista <= datos.FechaIngresoPrevista)
            throw new InvalidOperationException("La salida debe ser posterior al ingreso.");

        // Dates are compared in Lima time, so the day boundary does not depend on the server's
        // clock zone.
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        if (datos.FechaIngresoPrevista < hoy)
            throw new InvalidOperationException("La fecha de ingreso ya pasó.");

        Habitacion hab = await _db.Habitaciones.AsNoTracking()
            .FirstAsync(x => x.Id == habitacionId, ct);
        if (!hab.Activa)
            throw new InvalidOperationException($"La habitación {hab.Numero} está desactivada.");
        if (datos.Personas > hab.Capacidad)
            throw new InvalidOperationException(
                $"La habitación {hab.Numero} es para {hab.Capacidad} persona(s).");

        await ValidarCruceAsync(habitacionId, datos.FechaIngresoPrevista,
            datos.FechaSalidaPrevista, excepto: null, ct);

        var estadia = new Estadia
        {
            Numero = await _db.Estadias.MaxAsync(x => (long?)x.Numero, ct) + 1 ?? 1,
            HabitacionId = habitacionId,
            Estado = "reservada",
            HuespedTipoDoc = datos.HuespedTipoDoc,
            HuespedNumDoc = datos.HuespedNumDoc.Trim(),
            HuespedNombre = datos.HuespedNombre.Trim().ToUpperInvariant(),
            Telefono = Limpio(datos.Telefono),
            Procedencia = Limpio(datos.Procedencia),
            Personas = Math.Max(1, datos.Personas),
            FechaIngresoPrevista = datos.FechaIngresoPrevista,
            FechaSalidaPrevista = datos.FechaSalidaPrevista,
            TarifaNoche = datos.TarifaNoche > 0m ? datos.TarifaNoche : hab.TarifaNoche,
            Observacion = Limpio(datos.Observacion),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        };
        _db.Estadias.Add(estadia);
        await _db.SaveChangesAsync(ct);
        return estadia;
    }

    private async Task ValidarCruceAsync(long habitacionId, DateOnly ingreso,
        DateOnly salida, long? excepto, CancellationToken ct)
    {
        Estadia? cruce = await _db.Estadias.AsNoTracking()
            .Where(x => x.HabitacionId == habitacionId
                        && x.Id != excepto
                        && Vigentes.Contains(x.Estado)
                        && x.FechaIngresoPrevista < salida
                        && x.FechaSalidaPrevista > ingreso)
            .FirstOrDefaultAsync(ct);
        if (cruce != null)
            throw new InvalidOperationException(
                $"La habitación ya está tomada del {cruce.FechaIngresoPrevista:dd/MM} al " +
                $"{cruce.FechaSalidaPrevista:dd/MM} ({cruce.HuespedNombre}).");
    }

    public async Task CheckInAsync(long estadiaId, CancellationToken ct = default)
    {
        // The room state and the stay state change together, so either both are committed or
        // neither is.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        Estadia estadia = await _db.Estadias.Include(x => x.Habitacion)
            .FirstAsync(x => x.Id == estadiaId, ct);
        if (estadia.Estado != "reservada")
            throw new InvalidOperationException("La reserva no está pendiente.");
        DateOnly hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        if (estadia.FechaIngresoPrevista > hoy)
            throw new InvalidOperationException(
                $"La reserva es para el {estadia.FechaIngresoPrevista:dd/MM/yyyy}.");
        // Only a room marked disponible can receive a guest; limpieza and mantenimiento block the
        // check-in even when the dates are free.
        if (estadia.Habitacion.Estado != "disponible")
            throw new InvalidOperationException(
                $"La habitación {estadia.Habitacion.Numero} está " +
                $"{EstadoHabitacion.Nombre(estadia.Habitacion.Estado).ToLowerInvariant()}.");

        estadia.Estado = "activa";
        estadia.IngresoEn = ConfiguracionRegional.AhoraLima();
        estadia.Habitacion.Estado = "ocupada";
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    public async Task CancelarAsync(long estadiaId, CancellationToken ct = default)
    {
        Estadia estadia = await _db.Estadias.FirstAsync(x => x.Id == estadiaId, ct);
        if (estadia.Estado != "reservada")
            throw new InvalidOperationException("Solo se cancelan reservas que aún no ingresaron.");
        estadia.Estado = "cancelada";
        await _db.SaveChangesAsync(ct);
    }

    // ---------------------------------------------------------------
    //  Consumo a la habitación
    // ---------------------------------------------------------------

    /// <summary>
    /// Agrega al hospedaje lo que el huésped llevó del almacén: gaseosas,
    /// galleta… El precio y la cantidad quedan fijos al cargar. Viaja en
    /// la venta del check-out.
    /// </summary>
    public async Task AgregarConsumoAsync(long estadiaId, long productoId,
        decimal cantidad, long usuarioId, CancellationToken ct = default)
    {
        if (cantidad <= 0m) throw new InvalidOperationException("Cantidad mayor a cero.");

        Estadia estadia = await _db.Estadias.FirstAsync(x => x.Id == estadiaId, ct);
        if (estadia.Estado != "activa")
            throw new InvalidOperationException("El huésped no está hospedado.");

        Producto p = await _db.Productos.AsNoTracking().FirstAsync(x => x.Id == productoId, ct);
        // Generic "Varios" items, ICBPER bags and inactive products cannot be charged to a room.
        if (p.EsVarios || p.EsBolsaIcbper || !p.Activo)
            throw new InvalidOperationException("Ese producto no puede cargarse a la habitación.");

        _db.EstadiaConsumos.Add(new EstadiaConsumo
        {
            EstadiaId = estadia.Id,
            ProductoId = p.Id,
            Descripcion = p.Nombre,
            Cantidad = cantidad,
            PrecioUnitario = p.PrecioVenta,
            Importe = Math.Round(cantidad * p.PrecioVenta, 2),
            Fecha = ConfiguracionRegional.AhoraLima(),
            CreadoPor = usuarioId,
        });
        await _db.SaveChangesAsync(ct);
    }

    // ---------------------------------------------------------------
    //  Pendiente y check-out
    // ---------------------------------------------------------------

    /// <summary>
    /// Noches de la estadía contadas desde el ingreso real (o el previsto
    /// si aún no ingresó) hasta <paramref name="dia"/>, o hasta la salida
    /// prevista si <paramref name="previstas"/>.
    /// Mínimo 1: la noche ya comenzó apenas ingresó.
    /// </summary>
    public static int NochesAl(Estadia e, DateOnly dia, bool previstas)
    {
        DateOnly desde = e.IngresoEn is { } i
            ? DateOnly.FromDateTime(i)
            : e.FechaIngresoPrevista;
        DateOnly hasta = previstas ? e.FechaSalidaPrevista : dia;
        // The range is [desde, hasta), so a same-day stay still counts 1 night. For example,
        // entering on day 10 and leaving on day 13 gives 3 nights. The real entry date takes
        // precedence over the planned one.
        return Math.Max(1, hasta.DayNumber - desde.DayNumber);
    }

    public static PendienteEstadia Pendiente(Estadia e, bool previstas)
    {
        // Subtracting NochesCobradas lets nights that were paid in advance offset later counts;
        // the result is never negative. For example, a stay that entered on day 10, had 5 nights
        // prepaid and checks out on day 12 counts max(1, 2) − 5 = −3, so 0 nights remain.
        int noches = Math.Max(0, NochesAl(e,
            DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()), previstas) - e.NochesCobradas);
        // The night amount uses the tariff fixed on the stay, and only consumos that have not yet
        // been linked to a sale are still pending.
        return new PendienteEstadia(noches, Math.Round(noches * e.TarifaNoche, 2),
            e.Consumos.Where(c => c.VentaId == null).ToList());
    }

    /// <summary>
    /// Verifica lo pendiente. Si no hay nada por cobrar cierra al tiro y
    /// pasa la habitación a limpieza; si hay, el cierre se hace al cobrar
    /// (<see cref="AlCobrarAsync"/>).
    /// </summary>
    public async Task<PendienteEstadia> CheckOutAsync(long estadiaId,
        CancellationToken ct = default)
    {
        Estadia estadia = await _db.Estadias
            .Include(x => x.Consumos).Include(x => x.Habitacion)
            .FirstAsync(x => x.Id == estadiaId, ct);
        if (estadia.Estado != "activa")
            throw new InvalidOperationException("El huésped no está hospedado.");

        PendienteEstadia pendiente = Pendiente(estadia, false);
        // With nothing to charge, the stay closes immediately. Otherwise it is only flagged, and
        // AlCobrarAsync closes it once payment clears the balance.
        if (pendiente.Total == 0m) Cerrar(estadia);
        else estadia.SalidaAlCobrar = true;
        await _db.SaveChangesAsync(ct);
        return pendiente;
    }

    private static void Cerrar(Estadia e)
    {
        e.Estado = "cerrada";
        e.SalidaEn = ConfiguracionRegional.AhoraLima();
        e.Habitacion.Estado = "limpieza";
    }

    public async Task CambiarEstadoHabitacionAsync(long habitacionId, string estado,
        CancellationToken ct = default)
    {
        if (estado is not ("disponible" or "limpieza" or "mantenimiento"))
            throw new InvalidOperationException("Estado no válido.");
        Habitacion h = await _db.Habitaciones.FirstAsync(x => x.Id == habitacionId, ct);
        // An occupied room cannot be changed by hand; only the stay's closing path releases it,
        // moving it to limpieza.
        if (h.Estado == "ocupada")
            throw new InvalidOperationException("La habitación está ocupada: haga el check-out.");
        h.Estado = estado;
        await _db.SaveChangesAsync(ct);
    }

    // ---------------------------------------------------------------
    //  Al carrito de cobro
    // ---------------------------------------------------------------

    /// <summary>
    /// Pone las noches pendientes, el consumo no cobrado y la vinculación
    /// en el carrito abierto. Lo cobrado se marca al guardar la venta.
    /// </summary>
    /// <param name="adelantarNochesPrevistas">
    /// Cobrar la estadía completa (hasta la salida prevista) aunque
    /// todavía no pase. El cobro NO cierra la estadía si no se pidió el
    /// check-out: la estadía sigue abierta, pudiendo crecer con más consumo.
    /// </param>
    public async Task CargarEnCarritoAsync(long estadiaId, CarritoVenta carrito,
        bool adelantarNochesPrevistas, CancellationToken ct = default)
    {
        Estadia estadia = await ObtenerAsync(estadiaId, ct);
        if (estadia.Estado is not ("activa" or "reservada"))
            throw new InvalidOperationException("La estadía ya está cerrada.");

        // A reservation that has not checked in yet can only be charged for its full planned stay,
        // because "today" would fall before the entry date.
        PendienteEstadia pendiente = Pendiente(estadia,
            adelantarNochesPrevistas || estadia.Estado == "reservada");
        if (pendiente.Total == 0m)
            throw new InvalidOperationException("No hay nada pendiente de cobro.");

        var servicio = new ServicioProductos(_db);
        if (pendiente.Noches > 0)
        {
            ProductoVenta varios = await servicio.VariosAsync(ct)
                ?? throw new InvalidOperationException("Falta el producto de sistema \"Varios\".");
            carrito.AgregarVarios(varios, DescripcionHospedaje(estadia.Habitacion),
                estadia.TarifaNoche, pendiente.Noches);
        }

        // El consumo viaja con el precio pactado al cargar, no con el vigente.
        var ids = pendiente.Consumos.Select(c => c.ProductoId).Distinct().ToList();
        Dictionary<long, Producto> productos = await _db.Productos.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        // Every ProductoId comes from the same query, so the dictionary lookup depends on those
        // products still existing in the table.
        foreach (EstadiaConsumo c in pendiente.Consumos)
            carrito.Agregar(ServicioProductos.AVenta(productos[c.ProductoId])
                with
                {
                    // The price that was fixed when the item was charged to the room replaces the
                    // current sale price. Wholesale pricing is cleared so the cart cannot reprice
                    // the line by quantity.
                    PrecioVenta = c.PrecioUnitario,
                    PrecioMayoreo = null,
                    CantidadMayoreo = null
                }, c.Cantidad);

        carrito.Cliente = new ClienteVenta(
            0L, estadia.HuespedTipoDoc, estadia.HuespedNumDoc, estadia.HuespedNombre, null)
        { Telefono = estadia.Telefono };
        // The link type and id are what send the saved sale back to AlCobrarAsync for this stay.
        carrito.VinculoTipo = Vinculo;
        carrito.VinculoId = estadia.Id;
        carrito.Referencia = $"Hab. {estadia.Habitacion.Numero}";
    }

    public static string DescripcionHospedaje(Habitacion h) =>
        $"HOSPEDAJE HAB. {h.Numero} ({h.Tipo.ToUpperInvariant()}) POR NOCHE";

    /// <summary>
    /// Se llama después de registrar una venta con vínculo "estadia".
    /// Suma las noches cobradas, marca el consumo cobrado y cierra la
    /// estadía si era check-out. No guarda los cambios.
    /// </summary>
    internal static async Task AlCobrarAsync(PuntoVentaDbContext db, long estadiaId,
        Venta venta, CancellationToken ct)
    {
        Estadia? estadia = await db.Estadias
            .Include(x => x.Consumos).Include(x => x.Habitacion)
            .FirstOrDefaultAsync(x => x.Id == estadiaId, ct);
        // A sale linked to a stay that no longer exists, or is already closed or cancelled,
        // changes nothing. The caller is responsible for saving the changes.
        if (estadia == null || estadia.Estado is "cerrada" or "cancelada") return;

        string descripcion = DescripcionHospedaje(estadia.Habitacion);
        // Noches are recognised only by matching the exact hospedaje description, so renaming a
        // room or changing its Tipo between loading the cart and saving the sale leaves those
        // nights uncounted. The sum is truncated to int: 2.5 sold becomes 2.
        estadia.NochesCobradas += (int)venta.Detalles
            .Where(d => d.Descripcion == descripcion).Sum(d => d.Cantidad);

        // Cantidad vendida por producto; cada consumo pendiente, del más
        // antiguo al más nuevo, se marca mientras alcance.
        var pool = venta.Detalles
            .Where(d => d.Descripcion != descripcion)
            .GroupBy(d => d.ProductoId)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Cantidad));
        foreach (EstadiaConsumo c in estadia.Consumos
                     .Where(c => c.VentaId == null).OrderBy(c => c.Id))
        {
            if (!(pool.TryGetValue(c.ProductoId, out decimal disponible)
                  && disponible >= c.Cantidad))
                continue;
            c.VentaId = venta.Id;
            pool[c.ProductoId] = disponible - c.Cantidad;
        }

        // The stay closes only if check-out was requested, and only once nights and consumos are
        // both fully settled. A partial payment leaves it active with SalidaAlCobrar still set, so
        // a later sale can close it.
        if (estadia.SalidaAlCobrar && estadia.Estado == "activa"
            && Pendiente(estadia, false).Total == 0m)
            Cerrar(estadia);
    }

    /// <summary>
    /// Blank text is stored as null, not as an empty string.
    /// </summary>
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
