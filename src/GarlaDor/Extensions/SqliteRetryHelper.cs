/*
 * Reruns an async database operation while SQLite reports a busy or locked database, waiting
 * longer after each failed attempt. Any other exception passes straight through. It also detects
 * the "unable to open" error. All error codes are found by walking the chain of inner exceptions.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Extensions;

/// <summary>
/// Wiederholt Datenbankzugriffe bei vorübergehenden SQLite-Sperren (BUSY/LOCKED), nicht bei Konkurrenzfehlern.
/// </summary>
public static class SqliteRetryHelper
{
    private const int SqliteBusy = 5;
    private const int SqliteLocked = 6;
    private const int SqliteCantOpen = 14;

    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        ILogger? logger = null,
        int maxRetries = 3,
        int delayMs = 200,
        CancellationToken cancellationToken = default)
    {
        // With maxRetries = 3 and delayMs = 200, the operation runs at most four times, waiting
        // 200, 400 and 600 ms in between. On the fourth failure the filter is false, so the
        // exception propagates. Cancelling the token during a wait ends the loop with an
        // exception.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex) when (attempt <= maxRetries && IsLockError(ex))
            {
                logger?.LogWarning(ex, "SQLite gesperrt – Versuch {Attempt} von {MaxRetries} wird wiederholt", attempt, maxRetries);
                await Task.Delay(delayMs * attempt, cancellationToken);
            }
        }
    }

    public static Task ExecuteWithRetryAsync(
        Func<Task> operation,
        ILogger? logger = null,
        int maxRetries = 3,
        int delayMs = 200,
        CancellationToken cancellationToken = default)
    {
        // Wraps the operation in a lambda that returns a dummy value so that the generic overload
        // can be reused.
        return ExecuteWithRetryAsync(async () => { await operation(); return true; }, logger, maxRetries, delayMs, cancellationToken);
    }

    public static bool IsUnableToOpenError(Exception ex) => HasSqliteError(ex, SqliteCantOpen);

    private static bool IsLockError(Exception ex) => HasSqliteError(ex, SqliteBusy) || HasSqliteError(ex, SqliteLocked);

    private static bool HasSqliteError(Exception? ex, int code)
    {
        for (; ex != null; ex = ex.InnerException)
        {
            // The low byte of an extended code is its primary code. For example, extended code 517
            // & 0xFF = 5, which counts as busy.
            if (ex is SqliteException sqlite && (sqlite.SqliteErrorCode == code || (sqlite.SqliteExtendedErrorCode & 0xFF) == code))
            {
                return true;
            }
        }
        return false;
    }
}
