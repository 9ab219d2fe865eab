using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace PuntoVenta.Data;

/// <summary>
/// Cadena de conexión y ajustes de la base SQLite del punto de venta.
///
/// <para><b>Concurrencia.</b> SQLite admite un solo escritor a la vez.
/// Usamos WAL con <c>busy_timeout</c> como red de contención: asi dos instancias
/// apuntando al mismo archivo no se cuelgan, esperan.</para>
/// </summary>
public static class ConexionSqlite
{
    /// <summary>Cadena de conexión con los modos que necesita el punto de venta.</summary>
    public static string CadenaConexion(string rutaBaseDatos) => new SqliteConnectionStringBuilder
    {
        DataSource = rutaBaseDatos,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Default,
        ForeignKeys = true,
        DefaultTimeout = 30,
        Pooling = true
    }.ToString();

    /// <summary>
    /// Ajusta los PRAGMA de cada conexión: <c>journal_mode</c>, <c>synchronous</c>,
    /// <c>foreign_keys</c> y <c>busy_timeout</c>.
    /// </summary>
    public sealed class PragmasAlAbrir : DbConnectionInterceptor
    {
        /// <summary>
        /// The same batch runs on every connection that opens, pooled or new, so each one ends up
        /// with WAL, FULL sync, foreign keys on and a 30000 ms busy wait. That wait matches
        /// DefaultTimeout = 30 seconds in the connection string.
        /// </summary>
        private const string Pragmas =
            // synchronous=FULL; busy_timeout espera en vez de devolver SQLITE_BUSY cuando dos procesos tocan el archivo.
            "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=30000;";

        // Sync (no solo Async): EF llama a esto en la ruta sync y no hay paridad automatica.
        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = Pragmas;
            cmd.ExecuteNonQuery();
        }

        public override async Task ConnectionOpenedAsync(
            DbConnection connection,
            ConnectionEndEventData eventData,
            CancellationToken cancellationToken = default)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = Pragmas;
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
