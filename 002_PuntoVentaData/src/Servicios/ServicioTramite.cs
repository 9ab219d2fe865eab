using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Texto;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Mesa de partes: recepción y seguimiento interno de documentos y expedientes.
/// </summary>
public sealed class ServicioTramite
{
    private readonly PuntoVentaDbContext _db;
    private readonly ConfiguracionSistema _cfg;

    public ServicioTramite(PuntoVentaDbContext db, ConfiguracionSistema cfg)
    {
        _db = db;
        _cfg = cfg;
    }

    /// <summary>Áreas por las que puede circular un documento.</summary>
    public IReadOnlyList<string> Areas => _cfg.AreasTramite.Split(',', StringSplitOptions.RemoveEmptyEntries
        | StringSplitOptions.TrimEntries);

    /// <summary>Tipos de documento que se ofrecen al registrar.</summary>
    public static readonly string[] TiposDocumento =
        ["Solicitud", "Carta", "Oficio", "Memorando", "Informe", "Reclamo", "Queja", "Factura", "Otro"];

    public async Task<Expediente> RegistrarAsync(Expediente datos, long usuarioId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(datos.RemitenteNombre))
            throw new InvalidOperationException("Escriba el nombre del remitente.");
        if (string.IsNullOrWhiteSpace(datos.Asunto))
            throw new InvalidOperationException("Escriba el asunto.");
        // A null Folios does not match this pattern and passes the check.
        if (datos.Folios is < 1 or > 9999) throw new InvalidOperationException("Folios entre 1 y 9999.");

        // DNI y RUC del remitente se validan con el validador de documentos.
        if (!string.IsNullOrWhiteSpace(datos.RemitenteNumDoc))
        {
            string? error = ValidadorDocumento.Validar(datos.RemitenteTipoDoc,
                datos.RemitenteNumDoc.Trim());
            if (error is not null) throw new InvalidOperationException(error);
        }

        // Sin área indicada, el documento entra a la primera área configurada.
        string area = !string.IsNullOrWhiteSpace(datos.AreaActual)
            ? datos.AreaActual.Trim()
            : Areas.FirstOrDefault() ?? "Mesa de partes";

        DateTime ahora = ConfiguracionRegional.AhoraLima();
        // The transaction covers reading the highest number and saving the new expediente together
        // with its first movimiento.
        using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The yearly number is the highest Numero already stored for the current year plus one, so
        // it starts again at 1 each year. With numbers 1 to 41 used this year, the next one is 42.
        // The read and the insert share the transaction opened just above.
        Expediente e = new()
        {
            Anio = ahora.Year,
            Numero = (await _db.Expedientes.Where(x => x.Anio == ahora.Year)
                                           .MaxAsync(x => (long?)x.Numero, ct)).GetValueOrDefault() + 1,
            Fecha = ahora,
            TipoDocumento = datos.TipoDocumento,
            NumeroDocumento = Limpio(datos.NumeroDocumento),
            RemitenteTipoDoc = datos.RemitenteTipoDoc,
            RemitenteNumDoc = Limpio(datos.RemitenteNumDoc),
            RemitenteNombre = datos.RemitenteNombre.Trim(),
            RemitenteTelefono = Limpio(datos.RemitenteTelefono),
            RemitenteCorreo = Limpio(datos.RemitenteCorreo),
            TipoTramite = Limpio(datos.TipoTramite),
            Asunto = datos.Asunto.Trim(),
            Folios = datos.Folios,
            Prioridad = datos.Prioridad == "alta" ? "alta" : "normal",
            FechaLimite = datos.FechaLimite,
            AreaActual = area,
            Estado = "registrado",
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        };

        // El primer movimiento registra la recepción.
        e.Movimientos.Add(new ExpedienteMovimiento
        {
            Fecha = ahora,
            AreaDestino = area,
            Estado = "registrado",
            Comentario = "Recepción del documento",
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        });

        _db.Expedientes.Add(e);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return e;
    }

    /// <summary>Mueve un expediente a otra área anotando quién, cuándo, de dónde a dónde
    /// y por qué. Cada paso queda en el histórico: nunca se sobrescribe la anterior.</summary>
    public async Task MoverAsync(long expedienteId, string areaDestino, string estado,
        string comentario, string? adjunto, long usuarioId, CancellationToken ct = default)
    {
        // «registrado» is only for the first movimiento written by RegistrarAsync, so it is
        // refused here even though it is a listed state.
        if (EstadoExpediente.Todos.All(x => x.Item1 != estado) || estado == "registrado")
            throw new InvalidOperationException("Estado no válido.");
        if (string.IsNullOrWhiteSpace(areaDestino))
            throw new InvalidOperationException("Elija el área.");

        // FirstAsync throws if the id does not exist. The entity is tracked because AreaActual and
        // Estado are changed below.
        Expediente e = await _db.Expedientes.FirstAsync(x => x.Id == expedienteId, ct);
        // Un expediente archivado cierra su trámite.
        if (e.Estado == "archivado")
            throw new InvalidOperationException("El expediente está archivado.");
        // An «observado» step must say what was observed. Other states may have an empty comment,
        // which is stored as null.
        if (estado == "observado" && string.IsNullOrWhiteSpace(comentario))
            throw new InvalidOperationException("Indique la observación.");

        _db.ExpedienteMovimientos.Add(new ExpedienteMovimiento
        {
            ExpedienteId = e.Id,
            Fecha = ConfiguracionRegional.AhoraLima(),
            AreaOrigen = e.AreaActual,
            AreaDestino = areaDestino.Trim(),
            Estado = estado,
            Comentario = Limpio(comentario),
            Adjunto = Limpio(adjunto),
            UsuarioId = usuarioId,
            CreadoPor = usuarioId,
        });

        // El expediente guarda dónde está y en qué estado: así la lista no tiene que
        // recorrer los movimientos para saber en qué área se encuentra.
        e.AreaActual = areaDestino.Trim();
        // AreaOrigen was already copied from the old AreaActual above, so that assignment must
        // come before this update.
        e.Estado = estado;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Lista de expedientes con los filtros habituales de la mesa de partes.
    /// Acepta escribir solo un tramo del número: basta con "00042".</summary>
    public async Task<List<Expediente>> BuscarAsync(string texto, string? area, string? estado,
        DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        // The upper bound is midnight after hasta and is excluded, so the whole last day is
        // included. With desde and hasta on the same date, the range is exactly that one day.
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var consulta = _db.Expedientes.AsNoTracking().Where(e => e.Fecha >= d && e.Fecha < h);
        if (!string.IsNullOrWhiteSpace(area)) consulta = consulta.Where(e => e.AreaActual == area);
        if (!string.IsNullOrWhiteSpace(estado)) consulta = consulta.Where(e => e.Estado == estado);

        // El texto se filtra en memoria, normalizado con TextoBusqueda.Normalizar.
        var lista = await consulta.OrderByDescending(e => e.Fecha).Take(1000).ToListAsync(ct);

        // The text filter only narrows the first 1000 most recent matches of the date, area and
        // state filters.
        if (string.IsNullOrWhiteSpace(texto)) return lista;

        // The text is split into words, and every word has to appear somewhere in the combined
        // fields. The order of the words does not matter.
        string[] palabras = TextoBusqueda.Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return lista.Where(e =>
        {
            string normal = TextoBusqueda.Normalizar($"{e.NumeroTexto} {e.RemitenteNombre} {e.RemitenteNumDoc} {e.Asunto} {e.NumeroDocumento}");
            return palabras.All(normal.Contains);
        }).ToList();
    }

    public Task<Expediente> ObtenerAsync(long id, CancellationToken ct = default) =>
        _db.Expedientes.AsNoTracking()
            .Include(e => e.Movimientos)
                .ThenInclude(m => m.Usuario)
            .FirstAsync(e => e.Id == id, ct);

    /// <summary>Expedientes que pasaron su fecha límite sin atenderse.</summary>
    public Task<int> VencidosAsync(CancellationToken ct = default)
    {
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        // Only open expedientes with a deadline strictly before today in Lima count. A deadline of
        // today is not yet overdue.
        return _db.Expedientes.CountAsync(e => e.FechaLimite != null
            && e.FechaLimite < hoy
            && e.Estado != "atendido"
            && e.Estado != "archivado", ct);
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, never an empty string.
    /// </summary>
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ── Catálogo de trámites ───────────────────────────────────────────

    /// <summary>Catálogo de tipos de trámite; los inactivos solo si se piden.</summary>
    public Task<List<TipoTramite>> TiposAsync(bool incluirInactivos = false,
        CancellationToken ct = default) =>
        _db.TiposTramite.AsNoTracking()
            .Where(t => incluirInactivos || t.Activo)
            .OrderBy(t => t.Nombre)
            .ToListAsync(ct);

    /// <summary>Null si se guardó; si no, por qué no.</summary>
    public async Task<string?> GuardarTipoAsync(TipoTramite t, CancellationToken ct = default)
    {
        // The nombre is trimmed before the length check and the duplicate check, so "  X " and "X"
        // count as the same nombre.
        t.Nombre = t.Nombre.Trim();
        if (t.Nombre.Length == 0) return "Escriba el nombre del trámite.";
        if (t.PlazoDias is < 0 or > 365) return "El plazo de atención va de 0 a 365 días.";
        if (t.Costo < 0) return "El costo no puede ser negativo.";

        // The nombre must be unique among all tipos, active or not. The comparison excludes the
        // tipo being edited by its own Id.
        if (await _db.TiposTramite.AnyAsync(x => x.Id != t.Id && x.Nombre == t.Nombre, ct))
            return "Ya existe un trámite con ese nombre.";

        t.AreaInicial = Limpio(t.AreaInicial);
        // Cada línea no vacía de Requisitos es un requisito.
        t.Requisitos = string.IsNullOrWhiteSpace(t.Requisitos)
            ? null
            : string.Join('\n', t.Requisitos.Split('\n')
                .Select(r => r.Trim())
                .Where(r => r.Length > 0));

        // Id 0 means a new tipo. Any other Id updates every column of the existing row.
        if (t.Id == 0) _db.TiposTramite.Add(t);
        else _db.TiposTramite.Update(t);
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Conteo de un grupo (tipo de trámite o área) con lo que importa en un informe:
    /// total, cuántos siguen abiertos, cuántos están atendidos y cuántos se pasaron de la fecha
    /// límite. <see cref="DiasPromedioAtencion"/> es el tiempo que tarda la mesa en resolver, no
    /// la antigüedad media: un expediente archivado sin pasar por «atendido» no cuenta.</summary>
    public sealed record Conteo(string Grupo, int Total, int Pendientes, int Atendidos,
        int Vencidos, double? DiasPromedioAtencion);

    /// <summary>Ya no hay que resolverlo: está atendido o archivado.</summary>
    private static bool EstaCerrado(Expediente e) =>
        e.Estado is "atendido" or "archivado";

    /// <summary>Días entre recibir el expediente y el primer movimiento en «atendido».
    /// Null si todavía no se atendió: no hay nada que promediar.</summary>
    private static double? DiasPromedioAtencion(IEnumerable<Expediente> grupo)
    {
        var dias = grupo.Select(e =>
        {
            var atendido = e.Movimientos.Where(m => m.Estado == "atendido")
                .OrderBy(m => m.Fecha).FirstOrDefault();
            // The time is measured from registration to the earliest movimiento in «atendido». Two
            // movimientos in «atendido» count once, by the earlier date. Fractions of a day are
            // kept, so 36 hours is 1.5 days.
            return atendido is null ? (double?)null : (atendido.Fecha - e.Fecha).TotalDays;
        }).Where(x => x.HasValue).Select(x => x!.Value).ToList();

        // The average is rounded to one decimal. For example, 1.5, 2 and 3.25 days average to
        // 2.25, which rounds to 2.2 under the default banker's rounding. An empty group gives
        // null, not 0.
        return dias.Count == 0 ? null : Math.Round(dias.Average(), 1);
    }

    /// <summary>Estadísticas del periodo para el informe de mesa de partes.
    /// Trae los movimientos de cada expediente porque el tiempo de atención se toma del
    /// primero a «atendido»: el estado del expediente dice que terminó, no cuándo.
    /// <paramref name="porTipo"/> y <paramref name="porArea"/> salen de la misma consulta,
    /// así el informe no recorre los expedientes dos veces.</summary>
    public async Task<(List<Conteo> porTipo, List<Conteo> porArea, List<(string Estado, int Cantidad)> porEstado)>
        EstadisticasAsync(DateOnly desde, DateOnly hasta, CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Today is taken in Lima time so the overdue count agrees with VencidosAsync.
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());

        var lista = await _db.Expedientes.AsNoTracking()
            .Include(e => e.Movimientos)
            .Where(e => e.Fecha >= d && e.Fecha < h)
            .ToListAsync(ct);

        // Agrupar is a local function over the single list already loaded, so the by-type and
        // by-area reports make no extra database query. Groups come out largest first.
        List<Conteo> Agrupar(Func<Expediente, string> clave) =>
            lista.GroupBy(clave).OrderByDescending(g => g.Count()).Select(g => new Conteo(
                g.Key,
                g.Count(),
                g.Count(e => !EstaCerrado(e)),
                g.Count(EstaCerrado),
                g.Count(e => !EstaCerrado(e) && e.FechaLimite < hoy),
                DiasPromedioAtencion(g))).ToList();

        return (
            Agrupar(e => e.TipoTramite ?? e.TipoDocumento),
            Agrupar(e => e.AreaActual),
            EstadoExpediente.Todos.Select(x => (x.Item2, lista.Count(e => e.Estado == x.Item1))).ToList());
    }
}
