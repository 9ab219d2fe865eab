/*
 * Keeps a local table of authorized medicines that is loaded from a spreadsheet, searched, and
 * copied onto products, and it builds regulatory reports from sales and products. ImportarAsync
 * reads rows through LectorTabla and finds columns by their normalized header text. It builds
 * entities from the rows and inserts them in batches inside one transaction, after either emptying
 * the table or deleting rows whose codes arrive again. BuscarAsync and the reports read without
 * tracking, while Unidades, Completar and Plantilla are static and never touch the database. Every
 * instance method uses the one injected context, so calls on one instance must not run
 * concurrently.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Texto;

namespace PuntoVenta.Data.Servicios;

/// <summary>Catálogo local de medicamentos autorizados por el MINSA (DIGEMID).</summary>
public sealed partial class ServicioCatalogoDigemid
{
    /// <summary>Columnas del DS-016-2011-SA ("Listado de Medicamentos").</summary>
    public static readonly string[] Columnas =
    [
        "Código DIGEMID", "Nombre Comercial", "Principio Activo", "Concentración",
        "Forma Farmacéutica", "Laboratorio", "Presentación", "Registro Sanitario",
        "Estado", "Genérico", "Requiere Receta Médica", "Sustancia Controlada",
        "Es Psicotrópico/Estupefaciente?", "Requiere Cadena de Frío", "Descripcion",
    ];

    /// <summary>
    /// Shared by every query and by the import transaction, which toggles change detection on it.
    /// </summary>
    private readonly PuntoVentaDbContext _db;

    public ServicioCatalogoDigemid(PuntoVentaDbContext db) => _db = db;

    public Task<int> TotalAsync(CancellationToken ct = default)
        => _db.CatalogoDigemid.CountAsync(ct);

    /// <summary>Importa el Excel oficial. Con <paramref name="reemplazar"/> vacía la tabla;
    /// sin él actualiza por código y agrega los nuevos.</summary>
    public async Task<ResultadoImportacionDigemid> ImportarAsync(string ruta, bool reemplazar,
        IProgress<int>? progreso = null, CancellationToken ct = default)
    {
        // The enumerator is disposed on exit, and its first row is taken as the header.
        using var filas = LectorTabla.Leer(ruta).GetEnumerator();
        if (!filas.MoveNext()) throw new InvalidOperationException("El archivo está vacío.");
        // Headers are normalized so that the lowercase, accent-free keys passed to Col below can
        // be found by substring.
        var cabecera = filas.Current.Select(TextoBusqueda.Normalizar).ToArray();

        // Returns the first column, scanning left to right, whose header contains any of the keys,
        // or -1 if none does. The leftmost matching column wins, whatever the order of the keys.
        int Col(params string[] claves)
        {
            for (var i = 0; i < cabecera.Length; i++)
                if (claves.Any(k => cabecera[i].Contains(k))) return i;
            return -1;
        }

        var cCodigo = Col("codigo digemid", "codigo");
        var cNombre = Col("nombre comercial", "nombre");
        if (cCodigo < 0 || cNombre < 0) throw new InvalidOperationException(
            "No se encontraron las columnas \"Código DIGEMID\" y \"Nombre Comercial\". Use la plantilla.");
        var cPrincipio = Col("principio");
        var cConc = Col("concentracion");
        var cForma = Col("forma");
        var cLab = Col("laboratorio", "titular");
        var cPres = Col("presentacion");
        var cReg = Col("registro");
        var cEstado = Col("estado");
        var cGen = Col("generico");
        // Every column whose header contains "receta" is collected, and a row requires a
        // prescription when any of them reads as yes.
        var aExcluir = Enumerable.Range(0, cabecera.Length).Where(i => cabecera[i].Contains("receta")).ToArray();
        var cControlada = Col("controlada");
        var cPsico = Col("psicotropico", "estupefaciente");
        var cFrio = Col("frio");
        var cDesc = Col("descripcion");

        // Yields null for -1 (absent column), for an index past the end of a short row and for
        // blank cells, so missing data never throws.
        string? V(string[] f, int i) => i >= 0 && i < f.Length && !string.IsNullOrWhiteSpace(f[i])
            ? f[i].Trim() : null;
        // Counts as yes any text starting with "s" (so "Si" or "Sí"), "1", "true" or "x". Null,
        // "No" and anything else count as no.
        static bool Si(string? v)
            => v is not null && (v.StartsWith("s", StringComparison.OrdinalIgnoreCase)
                 || v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                 || v.Equals("x", StringComparison.OrdinalIgnoreCase));

        var nuevos = new List<CatalogoDigemid>();
        var omitidos = 0;
        while (filas.MoveNext())
        {
            var f = filas.Current;
            var codigo = V(f, cCodigo);
            var nombre = V(f, cNombre);
            // Rows lacking a code or a name are only counted as skipped and never abort the
            // import.
            if (codigo is null || nombre is null) { omitidos++; continue; }

            // Each text is cut to its length cap by Recortar, and flags come from Si.
            var c = new CatalogoDigemid
            {
                Codigo = Recortar(codigo, 40),
                NombreComercial = Recortar(nombre, 200),
                PrincipioActivo = Recortar(V(f, cPrincipio), 300),
                Concentracion = Recortar(V(f, cConc), 100),
                FormaFarmaceutica = Recortar(V(f, cForma), 100),
                Laboratorio = Recortar(V(f, cLab), 200),
                Presentacion = Recortar(V(f, cPres), 200),
                RegistroSanitario = Recortar(V(f, cReg), 60),
                Estado = Recortar(V(f, cEstado), 30),
                Generico = Si(V(f, cGen)),
                RequiereReceta = aExcluir.Any(i => Si(V(f, i))),
                SustanciaControlada = Si(V(f, cControlada)),
                Psicotropico = Si(V(f, cPsico)),
                CadenaFrio = Si(V(f, cFrio)),
                Descripcion = Recortar(V(f, cDesc), 400),
            };
            // Without a description, the non-null parts are joined. The template row gives "A
            // FOLIC 0.5mg Tableta Lab IQ FARMA Caja Tab. (30 und/caja)".
            c.Descripcion ??= string.Join(' ', new[]
            {
                c.NombreComercial, c.Concentracion, c.FormaFarmaceutica,
                c.Laboratorio is null ? null : "Lab " + c.Laboratorio, c.Presentacion,
            }.Where(s => s is not null));
            // Presentation and description are left out of the search text. Null parts interpolate
            // as empty, and BuscarAsync matches single words, so the extra spaces do no harm.
            c.TextoBusqueda = TextoBusqueda.Normalizar($"{c.Codigo} {c.NombreComercial} {c.PrincipioActivo} " +
                $"{c.Concentracion} {c.FormaFarmaceutica} {c.Laboratorio} {c.RegistroSanitario}");
            nuevos.Add(c);
        }
        // Thrown before any database write, so an unusable file leaves the table untouched.
        if (nuevos.Count == 0) throw new InvalidOperationException("El archivo no tiene medicamentos válidos.");

        // Volcado masivo en una transacción: sin detección de cambios y guardando por lotes.
        var detectar = _db.ChangeTracker.AutoDetectChangesEnabled;
        // Restored in the finally block even when the import fails.
        _db.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            // Leaving the block without CommitAsync rolls back, which also undoes the deletes
            // below.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            List<string> avisos = [];
            // ExecuteDeleteAsync runs straight in the database inside the transaction, bypassing
            // the change tracker.
            if (reemplazar) await _db.CatalogoDigemid.ExecuteDeleteAsync(ct);
            else
            {
                // Actualizar: se borran de una vez los que llegan con el mismo código.
                var codigos = nuevos.Select(n => n.Codigo).ToHashSet();
                // Codes repeated within the file are not merged: each of those rows is still
                // inserted.
                var existentes = await _db.CatalogoDigemid.Where(c => codigos.Contains(c.Codigo))
                    .Select(c => c.Id).ToListAsync(ct);
                if (existentes.Count > 0)
                    await _db.CatalogoDigemid.Where(c => existentes.Contains(c.Id)).ExecuteDeleteAsync(ct);
                // The notice is added even when zero rows matched.
                avisos.Add($"{existentes.Count} medicamento(s) actualizados.");
            }
            const int lote = 2000;
            for (var i = 0; i < nuevos.Count; i += lote)
            {
                // Inserts 2000 rows per save and clears the tracker after each save to keep memory
                // flat. With 4500 rows, progress reports 2000, 4000 and 4500.
                _db.CatalogoDigemid.AddRange(nuevos.Skip(i).Take(lote));
                await _db.SaveChangesAsync(ct);
                _db.ChangeTracker.Clear();
                progreso?.Report(Math.Min(nuevos.Count, i + lote));
            }
            await tx.CommitAsync(ct);
            return new ResultadoImportacionDigemid(nuevos.Count, omitidos, avisos);
        }
        finally { _db.ChangeTracker.AutoDetectChangesEnabled = detectar; }
    }

    /// <summary>
    /// Null passes through, and longer strings keep their first maximo characters.
    /// </summary>
    private static string? Recortar(string? s, int maximo)
        => s is null ? null : s.Length <= maximo ? s : s[..maximo];

    /// <summary>Búsqueda por todas las palabras contra la descripción precompuesta.</summary>
    public async Task<List<CatalogoDigemid>> BuscarAsync(string? texto, bool soloVigentes,
        int maximo = 300, CancellationToken ct = default)
    {
        var q = _db.CatalogoDigemid.AsNoTracking().AsQueryable();
        // Each word adds its own Contains filter, so every word must appear. Empty or null text
        // adds none and returns the first maximo rows by name.
        foreach (var palabra in TextoBusqueda.Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            q = q.Where(c => c.TextoBusqueda!.Contains(palabra));
        // A null state counts as current, and only the exact text "Vigente" matches otherwise.
        if (soloVigentes) q = q.Where(c => c.Estado == null || c.Estado == "Vigente");
        return await q.OrderBy(c => c.NombreComercial).ThenBy(c => c.Concentracion).Take(maximo).ToListAsync(ct);
    }

    /// <summary>Formas farmacéuticas distintas, para el filtro.</summary>
    public Task<List<string>> FormasFarmaceuticasAsync(CancellationToken ct = default)
        => _db.CatalogoDigemid.AsNoTracking().Where(c => c.FormaFarmaceutica != null)
            .Select(c => c.FormaFarmaceutica!).Distinct().OrderBy(f => f).ToListAsync(ct);

    /// <summary>"Caja Tab. (30 und/caja)" → 30; null si no se reconoce.</summary>
    [GeneratedRegex(@"\((\d+)\s*und", RegexOptions.IgnoreCase)]
    private static partial Regex UnidadesPorEnvase();

    /// <summary>
    /// Reads the digits inside the parentheses before "und". Values of 1 or less, and digit runs
    /// too large for int, give null.
    /// </summary>
    public static int? Unidades(string? presentacion)
    {
        if (presentacion is null) return null;
        var m = UnidadesPorEnvase().Match(presentacion);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 1 ? n : null;
    }

    /// <summary>Rellena los datos sanitarios de un producto a partir del catálogo.
    /// El nombre comercial no se toca: el operador decide cómo llama al bien en su negocio.</summary>
    public static void Completar(Producto p, CatalogoDigemid c)
    {
        // The name is filled only when blank, taken from the upper-cased description or, failing
        // that, the commercial name.
        if (string.IsNullOrWhiteSpace(p.Nombre))
            p.Nombre = (c.Descripcion ?? c.NombreComercial).ToUpperInvariant();
        p.EsMedicamento = true;
        p.MedicamentoDigemid = c.NombreComercial;
        p.CodigoDigemid = c.Codigo;
        // Kept if already set, just like TitularRegistro below.
        p.CodigoOppf ??= c.Codigo; // el código DIGEMID es también el SISMED
        p.RegistroSanitario = c.RegistroSanitario;
        p.PrincipioActivo = c.PrincipioActivo;
        p.Concentracion = c.Concentracion;
        p.FormaFarmaceutica = c.FormaFarmaceutica;
        p.Laboratorio = c.Laboratorio;
        p.TitularRegistro ??= c.Laboratorio;
        p.Presentacion = c.Presentacion;
        p.EsGenerico = c.Generico;
        p.SustanciaControlada = c.SustanciaControlada;
        p.EsPsicotropico = c.Psicotropico;
        p.RequiereCadenaFrio = c.CadenaFrio;
        // Controlled or psychotropic status takes precedence over RequiereReceta and yields
        // "receta_retenida".
        p.CondicionVenta = c.Psicotropico || c.SustanciaControlada ? "receta_retenida"
            : c.RequiereReceta ? "receta" : "libre";
        p.ActualizadoDigemidEn = ConfiguracionRegional.AhoraLima();
    }

    /// <summary>Plantilla para que el cliente llene su catálogo (misma estructura que el Excel
    /// oficial del DS-016-2011-SA, que se importa directo también).</summary>
    public static TablaReporte Plantilla()
    {
        // The header is built from Columnas, so an exported template imports back through the same
        // Col lookups.
        var plantilla = new TablaReporte("Catálogo DIGEMID", "Plantilla de importación",
            Columnas.Select(c => new ColumnaReporte(c)).ToList());
        plantilla.Agregar("N21715", "A FOLIC", "Ácido fólico", "0.5mg", "Tableta", "IQ FARMA",
            "Caja Tab. (30 und/caja)", "N21715", "Vigente", "No", "No", "No", "No", "No",
            "A FOLIC 0.5mg Tableta Lab IQ FARMA Caja Tab. (30 und/caja)");
        return plantilla;
    }

    // ---------------------------------------------------------------- reportes

    /// <summary>Productos activos con control de stock que están en cero o en negativo.</summary>
    public Task<List<Producto>> StockCeroAsync(CancellationToken ct = default)
        => _db.Productos.AsNoTracking()
            .Where(p => p.Activo && p.ControlaStock && !p.EsVarios && p.Stock <= 0)
            .OrderBy(p => p.Stock).ThenBy(p => p.Nombre).ToListAsync(ct);

    /// <summary>Libro de fiscalizadas MINSA, una línea por producto vendido.
    /// <paramref name="hasta"/> es inclusivo.</summary>
    public async Task<List<FilaFiscalizada>> LibroFiscalizadasAsync(DateOnly desde, DateOnly hasta,
        CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        // The day after hasta, used with < below, makes hasta inclusive: 1 Mar to 1 Mar covers [1
        // Mar 00:00, 2 Mar 00:00).
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var lineas = await _db.VentaDetalles.AsNoTracking()
            .Where(x => x.Venta!.Estado == "completada"
                && x.Venta.FechaHora >= d && x.Venta.FechaHora < h
                && (x.Producto!.SustanciaControlada || x.Producto.EsPsicotropico))
            .Select(x => new
            {
                x.VentaId, x.Venta!.FechaHora, x.Descripcion, x.Producto!.PrincipioActivo,
                x.Cantidad, x.Factor, x.Producto.SustanciaFiscalizadaMg, x.Producto.CondicionVenta,
            }).ToListAsync(ct);
        var ids = lineas.Select(l => l.VentaId).Distinct().ToList();
        // Vouchers of types "07" and "08" are ignored, and when a sale has several vouchers only
        // the first is kept.
        var comprobantes = (await _db.Comprobantes.AsNoTracking()
            .Where(c => ids.Contains(c.VentaId) && c.Tipo != "07" && c.Tipo != "08")
            .Select(c => new { c.VentaId, c.Serie, c.Correlativo, c.ClienteNombre, c.ClienteNumDoc })
            .ToListAsync(ct)).GroupBy(c => c.VentaId).ToDictionary(g => g.Key, g => g.First());

        // Lines are sorted by sale time. A sale without a voucher shows "Venta #id" and an empty
        // client.
        return [.. lineas.OrderBy(l => l.FechaHora).Select(l =>
        {
            comprobantes.TryGetValue(l.VentaId, out var cp);
            return new FilaFiscalizada(l.FechaHora,
                cp is null ? $"Venta #{l.VentaId}" : $"{cp.Serie}-{cp.Correlativo}",
                cp is null ? "" : $"{cp.ClienteNumDoc} {cp.ClienteNombre}".Trim(),
                l.Descripcion, l.PrincipioActivo,
                l.Cantidad * l.Factor,
                Math.Round(l.Cantidad * l.Factor * l.SustanciaFiscalizadaMg, 3),
                CondicionVenta.Nombre(l.CondicionVenta));
        })];
    }

    public sealed record FilaFiscalizada(DateTime Fecha, string Documento, string Cliente, string Producto,
        string? PrincipioActivo, decimal Unidades, decimal MgTotal, string Condicion);

    /// <summary>Archivo OPPF/SISMED: una línea por presentación con precio, bajo el código DIGEMID.</summary>
    public async Task<List<FilaOppf>> PreciosOppfAsync(CancellationToken ct = default)
    {
        // The filter ensures that at least one of the two codes is non-null and loads
        // presentations for the extra rows.
        var productos = await _db.Productos.AsNoTracking().Include(p => p.Presentaciones)
            .Where(p => p.Activo && (p.CodigoOppf != null || p.CodigoDigemid != null)
                && (p.ReportarDigemid || p.EsMedicamento))
            .OrderBy(p => p.Nombre).ToListAsync(ct);

        var filas = new List<FilaOppf>();
        foreach (var p in productos)
        {
            // CodigoOppf is preferred, and the filter above guarantees a fallback code.
            var codigo = p.CodigoOppf ?? p.CodigoDigemid!;
            // The base-unit row uses the product price, and presentations with a factor other than
            // 1 follow in ascending factor, labelled for example "Caja x30".
            filas.Add(new FilaOppf(codigo, p.Nombre, p.RegistroSanitario, "Unidad", p.PrecioVenta));
            filas.AddRange(p.Presentaciones.OrderBy(x => x.Factor).Where(x => x.Factor != 1)
                .Select(x => new FilaOppf(codigo, p.Nombre, p.RegistroSanitario,
                    $"{x.Nombre} x{x.Factor:0.###}", x.Precio)));
        }
        return filas;
    }

    public sealed record FilaOppf(string CodigoOppf, string Producto, string? RegistroSanitario,
        string Presentacion, decimal Precio);
}
