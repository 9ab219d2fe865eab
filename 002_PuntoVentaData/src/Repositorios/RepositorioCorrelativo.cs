using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Repositorios;

/// <summary>
/// Reserva el siguiente número de una serie de comprobante, dentro de la transacción en curso.
/// </summary>
public sealed class RepositorioCorrelativo
{
    private readonly PuntoVentaDbContext _db;

    /// <summary>SUNAT: el correlativo de un comprobante tiene como máximo 8 dígitos.</summary>
    public const long MaximoCorrelativo = 99_999_999L;

    public RepositorioCorrelativo(PuntoVentaDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Incrementa y devuelve el siguiente número de la serie, en un UPDATE ... RETURNING atómico.
    /// El SQL se ejecuta dentro de la transacción abierta, por lo que es ATÓMICO con la venta.
    /// </summary>
    public async Task<long> ReservarSiguienteAsync(string tipo, string serie, CancellationToken ct = default)
    {
        // Reserving outside a transaction would consume a number that no sale commits, so the call
        // refuses to run without one.
        var transaccion = _db.Database.CurrentTransaction
            ?? throw new InvalidOperationException("El correlativo solo se reserva dentro de una transacción.");

        // El contexto abre y cierra la conexión en cada operación, pero NO dentro de una transacción
        // abierta a mano: la usamos y la dejamos abierta.
        var connection = _db.Database.GetDbConnection();
        await using var cmd = connection.CreateCommand();
        // SQLite commands do not join the open transaction on their own, so it is assigned
        // explicitly.
        cmd.Transaction = transaccion.GetDbTransaction();
        // Incrementing and reading in one statement means two sales cannot get the same number; a
        // rollback of the sale also returns the number.
        cmd.CommandText = "UPDATE correlativo SET ultimo_numero = ultimo_numero + 1, actualizado_en = $ahora " +
                          "WHERE tipo = $tipo AND serie = $serie RETURNING ultimo_numero";
        Parametro(cmd, "$tipo", tipo);
        Parametro(cmd, "$serie", serie);
        Parametro(cmd, "$ahora", ConfiguracionRegional.AhoraLima());

        // A null result means no row matched the type and series, so nothing was incremented.
        var scalar = await cmd.ExecuteScalarAsync(ct)
                     ?? throw new InvalidOperationException($"No existe la serie {serie} para el tipo de comprobante {tipo}.");
        var numero = Convert.ToInt64(scalar);
        // The counter has already passed the limit in the database, but throwing here lets the
        // caller roll back the transaction and undo it. Every later call fails the same way.
        if (numero > MaximoCorrelativo)
            throw new InvalidOperationException(
                $"La serie {serie} llegó al máximo de 8 dígitos. Configure una serie nueva.");
        return numero;
    }

    private static void Parametro(System.Data.Common.DbCommand cmd, string nombre, object valor)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = nombre;
        p.Value = valor;
        cmd.Parameters.Add(p);
    }
}
