using Microsoft.EntityFrameworkCore;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Mantenimiento de la base de datos del sistema.
///
/// "EMPEZAR DE 0" deja la BD como recién creada: elimina todas las tablas de la
/// aplicación (datos + migrations) y vuelve a aplicar el esquema y los datos semilla. Al
/// terminar, la base de datos queda limpia con su cuenta por defecto
/// (<see cref="InicializadorBaseDatos"/>).
///
/// Es deliberadamente genérico: recorre lo que haya en el esquema en vez de una lista fija,
/// así no hay que tocarlo cuando se añadan tablas.
/// </summary>
public static class ServicioMantenimiento
{
    /// <summary>
    /// Borra todo el esquema y lo recrea. DESTRUCTIVO: pierde ventas, catálogo, clientes y
    /// usuarios. El llamador es responsable de pedir confirmación.
    /// </summary>
    public static async Task EmpezarDeCeroAsync(PuntoVentaDbContext db, CancellationToken ct = default)
    {
        await db.Database.OpenConnectionAsync(ct);
        try
        {
            // Se capturan los nombres antes de tocar nada.
            var triggers = LeerNombres(db, "trigger");
            // Names are read up front because dropping while iterating sqlite_master would change
            // what the query returns.
            var tablas = LeerNombres(db, "table");

            // Se borra sin comprobar llaves foráneas y se vuelven a activar al final.
            await Ejecutar(db, "PRAGMA foreign_keys=OFF", ct);
            // Triggers go first so no trigger fires or breaks while its tables are being removed.
            foreach (var trigger in triggers)
                await Ejecutar(db, $"DROP TRIGGER IF EXISTS \"{trigger.Replace("\"", "\"\"")}\"", ct);
            foreach (var tabla in tablas)
                await Ejecutar(db, $"DROP TABLE IF EXISTS \"{tabla.Replace("\"", "\"\"")}\"", ct);
            await Ejecutar(db, "PRAGMA foreign_keys=ON", ct);
        }
        finally
        {
            // Closing in finally releases the connection even if a DROP fails; the schema may then
            // be left partly dropped.
            await db.Database.CloseConnectionAsync();
        }

        // Las entidades en memoria siguen vivas tras el borrado: se descartan antes de
        // recrear el esquema para que ningún objeto viejo sobreviva.
        db.ChangeTracker.Clear();

        // The schema is rebuilt only after the connection is closed and the tracker is empty.
        await InicializadorBaseDatos.PrepararAsync(db, "admin", ct);
    }

    private static List<string> LeerNombres(PuntoVentaDbContext db, string tipo)
    {
        var nombres = new List<string>();
        using var cmd = db.Database.GetDbConnection().CreateCommand();
        // Names starting with sqlite_ are internal to SQLite and cannot be dropped, so they are
        // excluded.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type=$tipo AND name NOT LIKE 'sqlite_%'";
        var parametro = cmd.CreateParameter();
        parametro.ParameterName = "$tipo";
        parametro.Value = tipo;
        cmd.Parameters.Add(parametro);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            nombres.Add(reader.GetString(0));
        return nombres;
    }

    private static async Task Ejecutar(PuntoVentaDbContext db, string sql, CancellationToken ct)
    {
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
