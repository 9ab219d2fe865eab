/*
 * Keeps the presale pipeline of sales opportunities and the portfolio of contracts on top of the
 * EF Core context. Save methods trim and validate an incoming entity, give new rows the next
 * sequential Numero, and either Add or Update it before one SaveChangesAsync. Stage changes and
 * activities write ActividadOportunidad rows, and an opportunity in a closed stage refuses new
 * activities. Read methods return untracked lists; Embudo and ProximaAccion are static and work on
 * lists already loaded, such as the one from OportunidadesAsync. A contract stored as resuelto can
 * no longer be saved, renewed or resolved again.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Servicios;

/// <summary>Oportunidades resumidas por etapa para el embudo.</summary>
public sealed record ResumenEtapa(string Etapa, string Nombre, int Cantidad, decimal Monto, decimal Ponderado);

/// <summary>
/// Preventa: embudo de oportunidades y cartera de contratos.
/// </summary>
public sealed class ServicioPreventa
{
    /// <summary>
    /// Shared context: each write method ends in a single SaveChangesAsync, so every change a
    /// method stages is saved in that one call.
    /// </summary>
    private readonly PuntoVentaDbContext _db;

    public ServicioPreventa(PuntoVentaDbContext db) => _db = db;

    /// <summary>
    /// Turns empty or whitespace-only text into null and trims the rest, so optional fields never
    /// hold blanks.
    /// </summary>
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ---------------------------------------------------------------
    // Oportunidades
    // ---------------------------------------------------------------
    
    public async Task<OportunidadVenta> GuardarOportunidadAsync(OportunidadVenta o, long usuarioId,
        CancellationToken ct = default)
    {
        o.Titulo = o.Titulo.Trim();
        o.ClienteNombre = o.ClienteNombre.Trim().ToUpperInvariant();
        if (o.Titulo.Length == 0)
            throw new InvalidOperationException("Escriba qué se quiere vender (título de la oportunidad).");
        if (o.ClienteNombre.Length == 0)
            throw new InvalidOperationException("Indique el cliente o prospecto.");
        if (o.MontoEstimado < 0)
            throw new InvalidOperationException("El monto estimado no puede ser negativo.");
        if (o.Probabilidad is < 0 or > 100)
            throw new InvalidOperationException("La probabilidad va de 0 a 100 %.");
        if (EtapaOportunidad.Todas.All(e => e.Codigo != o.Etapa))
            throw new InvalidOperationException("Etapa no válida.");

        o.Descripcion = Limpio(o.Descripcion);
        o.Contacto = Limpio(o.Contacto);
        o.Telefono = Limpio(o.Telefono);
        o.Origen = Limpio(o.Origen);

        if (o.Id == 0)
        {
            // Numbering is the current maximum plus one; with no rows the max is null, so the
            // first opportunity gets 1.
            o.Numero = (await _db.Oportunidades.MaxAsync(x => (long?)x.Numero, ct) ?? 0) + 1;
            // A responsible user already chosen is kept; only a missing one (0) falls back to the
            // user who saves.
            if (o.ResponsableId == 0) o.ResponsableId = usuarioId;
            o.CreadoPor = usuarioId;
            _db.Oportunidades.Add(o);
        }
        else
        {
            _db.Oportunidades.Update(o);
        }

        await _db.SaveChangesAsync(ct);
        return o;
    }

    /// <summary>Cambia la etapa de una oportunidad y registra la actividad automática.</summary>
    public async Task MoverEtapaAsync(long oportunidadId, string etapa, string? motivoPerdida, long usuarioId,
        CancellationToken ct = default)
    {
        // FirstAsync throws when the id does not exist, so an unknown opportunity stops here
        // before any change.
        var o = await _db.Oportunidades.FirstAsync(x => x.Id == oportunidadId, ct);
        var e = EtapaOportunidad.Todas.FirstOrDefault(x => x.Codigo == etapa);
        // An unknown code yields the default element, whose Codigo is null; that is how an invalid
        // stage is rejected.
        if (e.Codigo == null) throw new InvalidOperationException("Etapa no válida.");
        if (etapa == "perdida" && string.IsNullOrWhiteSpace(motivoPerdida))
            throw new InvalidOperationException("Indique por qué se perdió (precio, competencia, sin respuesta…).");

        // The previous stage is read before it is overwritten because the activity note below
        // shows both names.
        var anterior = o.Etapa;
        o.Etapa = etapa;
        // Moving a stage replaces any hand-set probability with the stage's own value.
        o.Probabilidad = e.Probabilidad;
        // Closing stamps today's Lima date; moving back to an open stage clears the close date.
        o.FechaCierre = EtapaOportunidad.Abierta(etapa)
            ? (DateOnly?)null
            : DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        // The loss reason is kept only for "perdida"; any other stage erases it.
        o.MotivoPerdida = etapa == "perdida" ? motivoPerdida!.Trim() : null;

        // La actividad queda como constancia del cambio.
        _db.ActividadesOportunidad.Add(new ActividadOportunidad
        {
            OportunidadId = o.Id,
            Fecha = ConfiguracionRegional.AhoraLima(),
            Tipo = "Nota",
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
            Nota = "Etapa: " + EtapaOportunidad.Nombre(anterior) + " → " + e.Nombre
                 + (o.MotivoPerdida == null ? "" : " (" + o.MotivoPerdida + ")"),
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task RegistrarActividadAsync(long oportunidadId, string tipo, string nota,
        DateOnly? proximaAccion, long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(nota)) throw new InvalidOperationException("Escriba qué se conversó o hizo.");
        // Read untracked because the opportunity is only checked here; the activity is linked by
        // id, not through the entity.
        var o = await _db.Oportunidades.AsNoTracking().FirstAsync(x => x.Id == oportunidadId, ct);
        // A closed stage cannot take new activities, while MoverEtapaAsync can still reopen it.
        if (!EtapaOportunidad.Abierta(o.Etapa)) throw new InvalidOperationException("La oportunidad ya está cerrada.");

        _db.ActividadesOportunidad.Add(new ActividadOportunidad
        {
            OportunidadId = oportunidadId,
            Fecha = ConfiguracionRegional.AhoraLima(),
            Tipo = tipo,
            Nota = nota.Trim(),
            ProximaAccion = proximaAccion,
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        });
        // Every activity adds a row; earlier ones are never changed.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Oportunidades con sus actividades, para el tablero. Las cerradas solo si se piden.</summary>
    public Task<List<OportunidadVenta>> OportunidadesAsync(bool incluirCerradas, DateOnly desde, DateOnly hasta,
        CancellationToken ct = default)
        => _db.Oportunidades.AsNoTracking()
            .Include(o => o.Responsable).Include(o => o.Actividades)
            .Where(o => o.Etapa != "ganada" && o.Etapa != "perdida"
                        || (incluirCerradas && o.Fecha >= desde && o.Fecha <= hasta))
            .OrderByDescending(o => o.Numero)
            .ToListAsync(ct);

    /// <summary>Totales por etapa para el embudo.</summary>
    public static List<ResumenEtapa> Embudo(IEnumerable<OportunidadVenta> oportunidades) =>
        EtapaOportunidad.Todas.Select(e =>
        {
            // Each stage in Todas gets one row in that order, even with zero opportunities (sums
            // of an empty list are 0); opportunities with a code outside Todas are left out.
            var lista = oportunidades.Where(o => o.Etapa == e.Codigo).ToList();
            return new ResumenEtapa(e.Codigo, e.Nombre, lista.Count,
                lista.Sum(o => o.MontoEstimado), lista.Sum(o => o.MontoPonderado));
        }).ToList();

    /// <summary>Próxima acción de una oportunidad (la de su última actividad).</summary>
    public static DateOnly? ProximaAccion(OportunidadVenta o) =>
        o.Actividades.OrderByDescending(a => a.Fecha).FirstOrDefault()?.ProximaAccion;

    // ---------------------------------------------------------------
    // Contratos
    // ---------------------------------------------------------------
    
    public async Task<Contrato> GuardarContratoAsync(Contrato c, long usuarioId, CancellationToken ct = default)
    {
        c.Objeto = c.Objeto.Trim();
        c.ClienteNombre = c.ClienteNombre.Trim().ToUpperInvariant();
        if (c.ClienteNombre.Length == 0) throw new InvalidOperationException("Indique el cliente.");
        if (c.Objeto.Length == 0) throw new InvalidOperationException("Describa el objeto del contrato.");
        if (c.Monto < 0) throw new InvalidOperationException("El monto no puede ser negativo.");
        // A missing end date means an open-ended contract and skips this check.
        if (c.FechaFin is { } ff && ff < c.FechaInicio)
            throw new InvalidOperationException("La fecha de fin es anterior al inicio.");
        if (c.DiasAviso is < 0 or > 365) throw new InvalidOperationException("Los días de aviso van de 0 a 365.");
        if (PeriodicidadContrato.Todas.All(p => p.Codigo != c.Periodicidad))
            throw new InvalidOperationException("Elija la periodicidad de pago.");

        // Reads the stored row, not c.Estado, so a resolved contract stays locked whatever state
        // the incoming object carries.
        if (c.Id != 0 && await _db.Contratos.AsNoTracking().AnyAsync(x => x.Id == c.Id && x.Estado == "resuelto", ct))
            throw new InvalidOperationException("El contrato está resuelto.");

        c.Condiciones = Limpio(c.Condiciones);
        c.Garantia = Limpio(c.Garantia);
        c.ClienteNumDoc = Limpio(c.ClienteNumDoc);
        c.RutaArchivo = Limpio(c.RutaArchivo);

        if (c.Id == 0)
        {
            // Same max-plus-one numbering as opportunities, starting at 1 for an empty table.
            c.Numero = (await _db.Contratos.MaxAsync(x => (long?)x.Numero, ct) ?? 0) + 1;
            c.UsuarioId = usuarioId;
            c.CreadoPor = usuarioId;
            _db.Contratos.Add(c);
        }
        else
        {
            _db.Contratos.Update(c);
        }

        await _db.SaveChangesAsync(ct);
        return c;
    }

    /// <summary>Renueva un contrato: nuevo plazo encadenado al anterior.</summary>
    public async Task RenovarAsync(long contratoId, int? meses, decimal? nuevoMonto, CancellationToken ct = default)
    {
        // Works on a tracked entity: the same contract row is moved forward, with no new contract
        // created.
        var c = await _db.Contratos.FirstAsync(x => x.Id == contratoId, ct);
        if (c.Estado == "resuelto") throw new InvalidOperationException("No se renueva un contrato resuelto.");
        if (c.FechaFin is not { } finAnterior)
            throw new InvalidOperationException("El contrato no tiene fecha de fin: es de plazo indeterminado.");

        // Si no se indica el plazo, se repiten los meses del plazo anterior (mínimo uno), contados
        // hasta el día siguiente al fin: 01/01–31/12 son 12 meses.
        var siguiente = finAnterior.AddDays(1);
        // Example: start on day 1 of month 1 and end on the last day of month 12 of the same year;
        // siguiente is day 1 of month 1 a year later, so (1)*12 + 1 - 1 = 12 months. Math.Max
        // keeps a zero or negative count at 1.
        var duracion = meses ?? Math.Max(1, (siguiente.Year - c.FechaInicio.Year) * 12
                           + siguiente.Month - c.FechaInicio.Month);
        // An explicit meses value is checked against the same 1..120 range.
        if (duracion is < 1 or > 120)
            throw new InvalidOperationException("La renovación va de 1 a 120 meses.");

        // The new term starts the day after the old end, so terms chain without a gap or overlap.
        c.FechaInicio = finAnterior.AddDays(1);
        c.FechaFin = finAnterior.AddMonths(duracion);
        // Without a new amount the previous Monto carries over.
        if (nuevoMonto is { } m)
        {
            if (m < 0) throw new InvalidOperationException("El monto no puede ser negativo.");
            c.Monto = m;
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task ResolverAsync(long contratoId, DateOnly fecha, string motivo, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Indique el motivo de la resolución.");
        // FirstAsync throws for an unknown id, so nothing is marked when the contract is missing.
        var c = await _db.Contratos.FirstAsync(x => x.Id == contratoId, ct);
        if (c.Estado == "resuelto") throw new InvalidOperationException("El contrato ya está resuelto.");
        // The date of resolution comes from the caller and is not compared with the contract's
        // dates.
        c.Estado = "resuelto";
        c.FechaResolucion = fecha;
        c.MotivoResolucion = motivo.Trim();
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Contratos (los resueltos solo si se piden), ordenados por fecha de fin; los de plazo indeterminado al final.
    /// </summary>
    public Task<List<Contrato>> ContratosAsync(bool incluirResueltos, CancellationToken ct = default)
        => _db.Contratos.AsNoTracking()
            .Where(c => incluirResueltos || c.Estado != "resuelto")
            .OrderBy(c => c.FechaFin == null).ThenBy(c => c.FechaFin)
            .ToListAsync(ct);

    /// <summary>Los que necesitan atención: vencidos o por vencer (semáforo), sobre la fecha de Lima.</summary>
    public async Task<List<Contrato>> PorVencerAsync(CancellationToken ct = default)
    {
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        // Resolved contracts are left out; the traffic-light filter runs in memory because
        // EstadoContrato.Mostrar is ordinary C# called per contract.
        var todos = await ContratosAsync(false, ct);
        return todos.Where(c => EstadoContrato.Mostrar(c, hoy) is "Por vencer" or "Vencido").ToList();
    }
}
