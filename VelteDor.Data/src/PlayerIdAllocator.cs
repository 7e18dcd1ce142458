using Microsoft.EntityFrameworkCore;
using System.Data;

namespace VelteDor.Data;

/// <summary>
/// Asignación monotónica de player_id vía la secuencia Postgres
/// `player_id_seq`.
///
/// Garantías:
///  - `nextval` es atómico: dos transacciones concurrentes
///    siempre reciben distinto valor.
///  - Aunque Postgres haga rollback de la transacción, la secuencia no se “devuelve”
///    (la secuencia avanza siempre).
/// </summary>
public static class PlayerIdAllocator
{
    /// <summary>
    /// Devuelve el próximo player_id consumiendo la secuencia.
    /// </summary>
    public static async Task<int> AllocateNextAsync(GameAuthDbContext db, CancellationToken cancellationToken = default)
    {
        // The connection belongs to the context; opening it here leaves it open, and the context
        // closes it when disposed.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        // nextval advances even if the surrounding transaction rolls back, so gaps in player ids
        // are expected.
        command.CommandText = "SELECT nextval('player_id_seq')";

        var raw = await command.ExecuteScalarAsync(cancellationToken);
        // The sequence returns a bigint; values above int.MaxValue make Convert.ToInt32 throw
        // OverflowException.
        return Convert.ToInt32(raw);
    }
}
