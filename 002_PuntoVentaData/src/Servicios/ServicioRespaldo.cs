namespace PuntoVenta.Data.Servicios;

using Microsoft.Data.Sqlite;

/// <summary>Respaldo de la base de datos y restauración desde un archivo elegido.</summary>
/// <remarks>
/// El respaldo usa la API <see cref="SqliteConnection.BackupDatabase"/>, que copia la base
/// coherente aunque esté en uso. Antes de restaurar se guarda una copia de seguridad de la
/// base en uso, por si se elige el archivo equivocado.
/// </remarks>
public static class ServicioRespaldo
{
    /// <summary>Cuántos respaldos se conservan en la carpeta elegida; los más viejos se borran.</summary>
    public const int Conservar = 30;

    /// <summary>
    /// Guarda un respaldo coherente de la base en uso dentro de <paramref name="carpetaDestino"/>
    /// y verifica su integridad; si la verificación falla, avisa.
    /// </summary>
    /// <returns>La ruta del respaldo creado.</returns>
    public static string Respaldar(string rutaBaseDatos, string carpetaDestino)
    {
        // The timestamped name sorts by text in time order, so the pruning below can order by file
        // name; two backups in the same second land on the same name.
        Directory.CreateDirectory(carpetaDestino);
        var destino = Path.Combine(carpetaDestino, $"puntoventa_{DateTime.Now:yyyyMMdd_HHmmss}.db");

        // The connections are disposed before the check, so the new file is fully written and not
        // held open.
        using (var origen = new SqliteConnection(ConexionSqlite.CadenaConexion(rutaBaseDatos)))
        using (var copia = new SqliteConnection($"Data Source={destino};Pooling=False"))
        {
            origen.Open();
            copia.Open();
            origen.BackupDatabase(copia);
        }

        // Clearing the pools releases any pooled handle on the new file before it is reopened
        // read-only.
        SqliteConnection.ClearAllPools();
        var resultado = RevisarIntegridad(destino);
        if (resultado != "ok")
            throw new InvalidOperationException("El respaldo se creó pero no pasó la verificación de integridad: " + resultado);

        // Names sort newest first; everything past the first Conservar files is deleted, including
        // older ones created by hand with the same pattern.
        foreach (var viejo in Directory.GetFiles(carpetaDestino, "puntoventa_*.db")
                                       .OrderByDescending(f => f)
                                       .Skip(Conservar))
            File.Delete(viejo);

        return destino;
    }

    /// <summary>
    /// Reemplaza la base en uso con el archivo elegido. Verifica que el archivo sea una base
    /// SQLite íntegra, guarda una copia de la base actual en <paramref name="carpetaRespaldos"/>
    /// ("antes de restaurar") y copia el archivo elegido por encima. No cierra el programa.
    /// </summary>
    /// <returns>La ruta de la copia de seguridad de la base anterior.</returns>
    public static string Restaurar(string rutaRespaldo, string rutaBaseDatos, string carpetaRespaldos)
    {
        // 1) Que el archivo elegido sea una base SQLite sana, antes de tocar nada.
        if (RevisarIntegridad(rutaRespaldo) != "ok")
            throw new InvalidOperationException("El archivo elegido está dañado; no se restauró nada.");

        // The chosen file is copied aside first, because the pruning in step 2 may delete it.
        var rutaTemporal = Path.GetTempFileName();
        File.Copy(rutaRespaldo, rutaTemporal, true);
        try
        {
            // 2) Copia de seguridad de lo que hay ahora, por si se escogió el archivo equivocado.
            var copiaAnteriorRuta = Respaldar(rutaBaseDatos, Path.Combine(carpetaRespaldos, "antes-de-restaurar"));

            // 3) Reemplazar el contenido de la base con la API de respaldo (igual que el respaldo).
            SqliteConnection.ClearAllPools();
            // Opened read-only and without pooling so the copy is never modified and no handle to it
            // stays open when it is deleted.
            using (var origen = new SqliteConnection($"Data Source={rutaTemporal};Mode=ReadOnly;Pooling=False"))
            using (var destino = new SqliteConnection(ConexionSqlite.CadenaConexion(rutaBaseDatos)))
            {
                origen.Open();
                destino.Open();
                // This overwrites the live database page by page through SQLite rather than copying
                // the file, so open connections see the restored data.
                origen.BackupDatabase(destino);
            }
            // Pooled connections to the live database are dropped so later opens start from the
            // restored content.
            SqliteConnection.ClearAllPools();

            return copiaAnteriorRuta;
        }
        finally
        {
            File.Delete(rutaTemporal);
        }
    }

    /// <summary>Abre el archivo como base SQLite y devuelve el resultado de la verificación de integridad.</summary>
    private static string? RevisarIntegridad(string ruta)
    {
        using var cn = new SqliteConnection($"Data Source={ruta};Mode=ReadOnly;Pooling=False");
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single text "ok" when the file is sound; any other value, or
        // null, counts as failure for callers.
        return cmd.ExecuteScalar() as string;
    }
}
