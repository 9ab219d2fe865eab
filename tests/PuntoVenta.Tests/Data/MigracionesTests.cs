/*
 * Checks the database lifecycle of PuntoVentaDbContext on SQLite files. Applying every migration
 * must give the same tables, keys and indexes as EnsureCreated, plus four named triggers.
 * Migrating a database that already has rows at an earlier migration must fill the newly added
 * columns with valid values. InicializadorBaseDatos.PrepararAsync must seed users, permissions,
 * catalog and settings only once. Each test opens its own file in a per-instance temporary folder
 * through Contexto, and the static helpers Esquema, Filas and Lista read schema and row counts
 * with raw commands on the context's own connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using Xunit;

namespace PuntoVenta.Tests.Data;

public sealed class MigracionesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and the fixed
    /// file names used inside it cannot collide.
    /// </summary>
    private readonly string carpeta = Directory.CreateTempSubdirectory("pv-mig-").FullName;

    private PuntoVentaDbContext Contexto(string nombre) =>
        new(PuntoVentaDbContext.CrearOpciones(Path.Combine(carpeta, nombre)));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, so the pools are cleared
        // before the recursive delete.
        SqliteConnection.ClearAllPools();
        Directory.Delete(carpeta, true);
    }

    [Fact]
    public async Task Migrar_DaElEsquemaDelModelo_ConLosTriggers()
    {
        await using var migrada = Contexto("migrada.db");
        await migrada.Database.MigrateAsync();
        await using var creada = Contexto("creada.db");
        // EnsureCreated builds the schema straight from the current model without migrations,
        // which makes it the reference the migrated file is compared against.
        await creada.Database.EnsureCreatedAsync();

        Assert.Empty(await migrada.Database.GetPendingMigrationsAsync());
        var esperado = await Esquema(creada);
        // Guards against a trivial pass: if the schema read returned nothing, both lists would be
        // empty and still equal.
        Assert.True(esperado.Count > 90);
        Assert.Equal(esperado, await Esquema(migrada));
        // Esquema collects no triggers, so the migrated file's triggers are checked here by name,
        // in sorted order.
        Assert.Equal(
            ["trg_auditoria_sin_delete", "trg_auditoria_sin_update", "trg_kardex_sin_delete", "trg_kardex_sin_update"],
            await Lista(migrada, "SELECT name FROM sqlite_master WHERE type = 'trigger' ORDER BY name"));
    }

    [Fact]
    public async Task Migrar_BaseConDatos_DaValoresValidosALasColumnasNuevas()
    {
        await using var db = Contexto("vieja.db");
        // IMigrator stops at a named earlier migration, so the tables exist in their older shape
        // before the later migrations add columns.
        await db.GetService<IMigrator>().MigrateAsync("20260913062349_Restaurante");
        await db.Database.OpenConnectionAsync();
        await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys = OFF"); // rows with no parents
        foreach (var t in new[] { "producto", "cliente", "venta_detalle", "comprobante_detalle", "guia_remision" })
        {
            // Only NOT NULL, non-key columns are filled, and each gets 0. That is the smallest row
            // the old constraints accept, and SQLite assigns the key.
            var cols = await Lista(db, "SELECT name FROM pragma_table_info($t) WHERE \"notnull\" = 1 AND pk = 0", t);
            await db.Database.ExecuteSqlRawAsync(
                $"INSERT INTO {t} ({string.Join(", ", cols)}) VALUES ({string.Join(", ", cols.Select(_ => "0"))})");
        }

        // Applies the remaining migrations over the rows just inserted; the assertions then read
        // what those migrations put into the columns they added.
        await db.Database.MigrateAsync();

        // SingleAsync also proves that exactly one row per table survived the migration.
        Assert.Equal(1m, await db.VentaDetalles.Select(d => d.Factor).SingleAsync());
        Assert.Equal(1m, await db.ComprobanteDetalles.Select(d => d.Factor).SingleAsync());
        Assert.Equal(TipoGuiaRemision.Remitente, await db.GuiasRemision.Select(g => g.Tipo).SingleAsync());
        Assert.Equal("cantidad", await db.Productos.Select(p => p.Seguimiento).SingleAsync());
        Assert.Null(await db.Clientes.Select(c => c.TipoClienteId).SingleAsync());
    }

    [Fact]
    public async Task Preparar_SiembraUnaVez()
    {
        await using var db = Contexto("pv.db");
        // On an empty file the call is expected to seed and return true.
        Assert.True(await InicializadorBaseDatos.PrepararAsync(db, "clave-admin"));

        Assert.Equal(["admin", "almacen", "cajero", "contabilidad"],
            await db.Usuarios.Select(u => u.NombreUsuario).OrderBy(n => n).ToListAsync());
        var cajero = await db.Usuarios.SingleAsync(u => u.NombreUsuario == "cajero");
        Assert.Contains("vender", await db.UsuarioPermisos.Where(p => p.UsuarioId == cajero.Id).Select(p => p.Permiso).ToListAsync());
        Assert.Equal("General", (await db.Categorias.SingleAsync()).Nombre);
        Assert.Equal(["BOLSA", "VARIOS"], await db.Productos.Select(p => p.CodigoInterno).OrderBy(c => c).ToListAsync());
        Assert.True(await db.Configuraciones.AnyAsync());
        Assert.True(await db.Correlativos.AnyAsync());

        // Row counts per table are taken after the first seeding. A second call with a different
        // admin password must return false and leave every count as it was.
        var filas = await Filas(db);
        Assert.False(await InicializadorBaseDatos.PrepararAsync(db, "otra"));
        Assert.Equal(filas, await Filas(db));
    }

    [Fact]
    public async Task UsuarioSembrado_IngresaConSuClave()
    {
        // The seeding context is disposed before a second one opens the same file, so
        // authentication reads saved rows and not entities tracked by the first context.
        await using (var db = Contexto("pv.db"))
            await InicializadorBaseDatos.PrepararAsync(db, "clave-admin");

        await using var otra = Contexto("pv.db");
        var usuarios = new ServicioUsuarios(otra);
        // Login is expected to ignore case and a trailing space in the user name. The admin
        // password is the one passed to PrepararAsync, not "admin".
        Assert.NotNull(await usuarios.AutenticarAsync("ADMIN ", "clave-admin"));
        Assert.Null(await usuarios.AutenticarAsync("admin", "admin"));
        // The seeded cajero logs in with its own name as password and holds "vender" but not
        // "reportes_ver".
        var cajero = await usuarios.AutenticarAsync("cajero", "cajero");
        Assert.True(cajero!.Puede("vender"));
        Assert.False(cajero.Puede("reportes_ver"));
    }

    // Columns (name, type, not null, pk), foreign keys, indexes and AUTOINCREMENT of every table.
    // Defaults are left out: AddColumn leaves them behind and EF never reads them.
    private static async Task<List<string>> Esquema(PuntoVentaDbContext db)
    {
        var filas = new List<string>();
        // SQLite's internal tables and EF's migration history table are skipped, because
        // EnsureCreated does not create the history table.
        foreach (var t in await Lista(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name <> '__EFMigrationsHistory'"))
        {
            filas.AddRange(await Lista(db, "SELECT $t || ' col ' || name || ' ' || type || ' ' || \"notnull\" || ' ' || pk FROM pragma_table_info($t)", t));
            filas.AddRange(await Lista(db, "SELECT $t || ' fk ' || \"from\" || ' ' || \"table\" || '.' || \"to\" || ' ' || on_delete FROM pragma_foreign_key_list($t)", t));
            // origin 'c' keeps only indexes made by CREATE INDEX and leaves out the automatic ones
            // behind UNIQUE and PRIMARY KEY constraints; group_concat lists each index's columns.
            filas.AddRange(await Lista(db, "SELECT $t || ' ix ' || l.name || ' ' || l.\"unique\" || ' ' || (SELECT group_concat(name) FROM pragma_index_info(l.name)) FROM pragma_index_list($t) l WHERE l.origin = 'c'", t));
            // AUTOINCREMENT appears only in the table's CREATE text, so it is found by a text
            // match on sqlite_master.sql.
            filas.AddRange(await Lista(db, "SELECT $t || ' autoincrement' FROM sqlite_master WHERE name = $t AND sql LIKE '%AUTOINCREMENT%'", t));
        }
        filas.Sort(StringComparer.Ordinal);
        return filas;
    }

    private static async Task<Dictionary<string, long>> Filas(PuntoVentaDbContext db)
    {
        var r = new Dictionary<string, long>();
        // Unlike Esquema, internal and history tables are counted too, so any write by the second
        // PrepararAsync call anywhere would show.
        foreach (var t in await Lista(db, "SELECT name FROM sqlite_master WHERE type = 'table'"))
            r[t] = long.Parse((await Lista(db, $"SELECT count(*) FROM \"{t}\""))[0]);
        return r;
    }

    private static async Task<List<string>> Lista(PuntoVentaDbContext db, string sql, string? t = null)
    {
        var con = db.Database.GetDbConnection();
        if (con.State != System.Data.ConnectionState.Open) await db.Database.OpenConnectionAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        // Only queries that use $t get a parameter; the others pass no name and run without one.
        if (t != null) cmd.Parameters.Add(new SqliteParameter("$t", t));
        var r = new List<string>();
        await using var lector = await cmd.ExecuteReaderAsync();
        while (await lector.ReadAsync()) r.Add(Convert.ToString(lector.GetValue(0))!);
        return r;
    }
}
