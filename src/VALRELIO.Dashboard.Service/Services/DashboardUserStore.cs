/*
 * Reads and writes dashboard users in the SQLite table DashboardUsers. Every public method reads
 * the current options, normalizes the database path and runs its work inside
 * DashboardDatabaseAccess.RunWithConfiguredIdentityAsync, checking that the file exists before it
 * opens a connection of its own. Login and password change do this inline, while listing,
 * creating, changing and deleting go through RunAsync with a fallback result. Writes run through
 * SqliteRetryHelper. Every public method catches all exceptions and turns them into null, false,
 * an empty list or a failed DashboardUserWriteResult, so callers never see a raw SQLite error.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Helpers;
using GarlaDor.Extensions;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Verwaltet Dashboard-Nutzer in der gemeinsamen VALRELIO Datenbank (Tabelle DashboardUsers).
/// </summary>
public sealed class DashboardUserStore
{
    /// <summary>
    /// Each call reads CurrentValue, so a changed DatabasePath takes effect on the next call
    /// without restarting the service; the store keeps no connection or cache between calls.
    /// </summary>
    private readonly IOptionsMonitor<DashboardOptions> _options;
    private readonly ILogger<DashboardUserStore> _logger;

    // Neutraler Hinweis statt Roh-SQLite-Fehler, wenn die Datenbank temporaer nicht erreichbar ist.
    private const string DatabaseUnavailableMessage = "Die VALRELIO-Datenbank ist nicht erreichbar. Bitte versuchen Sie es erneut.";
    /// <summary>
    /// Returned when an UPDATE or DELETE by Id affects a row count other than one, which happens
    /// when the row was removed after the page was loaded.
    /// </summary>
    private const string UserGoneMessage = "Dieser Benutzer existiert nicht mehr. Bitte laden Sie die Seite neu.";

    public DashboardUserStore(IOptionsMonitor<DashboardOptions> options, ILogger<DashboardUserStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Anmeldung: liest einen Benutzer. Alle Fehler (Datenbank fehlt/nicht erreichbar,
    /// Tabelle fehlt) liefern null; die Anmeldung gibt einen neutralen Hinweis aus. So gibt
    /// die Anmeldeseite nie Roh-SQLite-Fehler preis.
    /// </summary>
    public async Task<DashboardUser?> FindByLoginNameAsync(string loginName, CancellationToken cancellationToken)
    {
        // A blank login name returns null before any options are read or the database is touched.
        if (string.IsNullOrWhiteSpace(loginName))
        {
            return null;
        }

        // Options are read once per call, so the path check, the identity switch and the
        // connection all use the same settings even if the configuration changes mid-call.
        DashboardOptions options = _options.CurrentValue;
        string databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);
        // A path that is blank after normalization is treated like an unknown user, and the
        // database is never opened.
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            return null;
        }

        // The try also encloses the identity switch, so failures there end in the catch blocks
        // below and return null rather than throwing.
        try
        {
            // Alle Datenbankzugriffe (Pruefung und Lesen) laufen unter der konfigurierten
            // Windows-Identitaet als DatabaseUsername unter Wasser.
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                options, databasePath, async () =>
                {
                    // The existence check runs inside the identity scope, so it is done with the
                    // same account that later opens the file. A missing file gives the same null
                    // as an unknown user.
                    if (!File.Exists(databasePath))
                    {
                        _logger.LogWarning(
                            "Anmeldung: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                        return null;
                    }

                    // Read-only mode means a login lookup never writes to the database.
                    string connectionString = new SqliteConnectionStringBuilder
                    {
                        DataSource = databasePath,
                        Mode = SqliteOpenMode.ReadOnly
                    }.ToString();

                    await using SqliteConnection connection = new SqliteConnection(connectionString);
                    await connection.OpenAsync(cancellationToken);

                    await using SqliteCommand command = connection.CreateCommand();
                    command.CommandText =
                        """
                        SELECT Id, LoginName, DisplayName, PasswordHash, Role
                        FROM DashboardUsers
                        WHERE LoginName = $login COLLATE NOCASE
                        LIMIT 1;
                        """;
                    // Trimming and COLLATE NOCASE make " Admin " match a stored "admin". SQLite's
                    // NOCASE folds only ASCII letters, so umlauts must match exactly. LIMIT 1
                    // means at most one row is read.
                    command.Parameters.AddWithValue("$login", loginName.Trim());

                    await using SqliteDataReader reader =
                        await command.ExecuteReaderAsync(cancellationToken);
                    // No matching row returns null, the same result the caller gets for every
                    // failure.
                    if (!await reader.ReadAsync(cancellationToken))
                    {
                        return null;
                    }

                    // The ordinals follow the SELECT column order. A NULL in any of these columns
                    // makes GetString throw, which the general catch turns into null.
                    return new DashboardUser(
                        reader.GetInt64(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.GetString(4));
                });
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 1) // table missing
        {
            // SQLite error code 1 is the generic SQLITE_ERROR, which a missing table raises. It is
            // logged as a warning, not an error, because the table is created by the configuration
            // app.
            _logger.LogWarning(
                "Anmeldung: Tabelle DashboardUsers existiert noch nicht. Benutzer werden über die Konfigurations-App angelegt. ({Message})", exception.Message);
            return null;
        }
        catch (Exception exception)
        {
            // Every other failure, including cancellation, is logged with the login name and also
            // returns null.
            _logger.LogError(exception, "Anmeldung: Benutzer {LoginName} konnte nicht gelesen werden.", loginName);
            return null;
        }
    }

    /// <summary>
    /// Passwortänderung: speichert einen bereits gehashten neuen Wert. Das Passwort wird
    /// nie im Klartext übergeben. Liefert false bei fehlendem Hash oder Datenbankfehlern.
    /// </summary>
    public async Task<bool> UpdatePasswordHashAsync(
        long userId, string newPasswordHash, CancellationToken cancellationToken)
    {
        // A blank hash returns false without a database call, so an empty value can never
        // overwrite a stored hash.
        if (string.IsNullOrWhiteSpace(newPasswordHash))
        {
            return false;
        }

        DashboardOptions options = _options.CurrentValue;
        string databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            return false;
        }

        try
        {
            bool changed = await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                options, databasePath, async () =>
                {
                    if (!File.Exists(databasePath))
                    {
                        _logger.LogWarning(
                            "Passwort ändern: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                        return false;
                    }

                    // No Mode is set, so the connection is read-write. The file was already
                    // checked above, so it is not created here.
                    string connectionString = new SqliteConnectionStringBuilder
                    {
                        DataSource = databasePath
                    }.ToString();

                    await using SqliteConnection connection = new SqliteConnection(connectionString);
                    await connection.OpenAsync(cancellationToken);

                    await using SqliteCommand command = connection.CreateCommand();
                    command.CommandText =
                        """
                        UPDATE DashboardUsers
                        SET PasswordHash = $hash, UpdatedAt = datetime('now')
                        WHERE Id = $id;
                        """;
                    command.Parameters.AddWithValue("$hash", newPasswordHash);
                    // The row is matched only by Id. An unknown Id affects 0 rows and gives false
                    // below.
                    command.Parameters.AddWithValue("$id", userId);

                    // Only the statement is retried; opening the connection is not wrapped in the
                    // retry helper.
                    int affected = await SqliteRetryHelper.ExecuteWithRetryAsync(
                        () => command.ExecuteNonQueryAsync(cancellationToken),
                        _logger,
                        cancellationToken: cancellationToken);
                    return affected == 1;
                });

            return changed;
        }
        catch (Exception exception)
        {
            // Any exception, including cancellation, is logged with the user Id and reported as
            // false.
            _logger.LogError(
                exception,
                "Passwort ändern: Passwort-Hash für Benutzer {UserId} konnte nicht gespeichert werden.", userId);
            return false;
        }
    }

    /// <summary>
    /// Alle Dashboard-Nutzer ohne Passwort-Hash (Benutzerverwaltung). Liefert bei
    /// fehlender DB oder fehlender Tabelle eine leere Liste.
    /// </summary>
    public async Task<IReadOnlyList<DashboardUserSummary>> GetAllAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The explicit type argument is needed because the fallback is an array and the lambda
            // returns a List; without it the compiler could not infer one T for both. The fallback
            // covers a blank path or a missing file.
            return await RunAsync<IReadOnlyList<DashboardUserSummary>>(readOnly: true, fallback: Array.Empty<DashboardUserSummary>(), async connection =>
            {
                await using SqliteCommand command = connection.CreateCommand();
                // PasswordHash is deliberately not selected. Sorting with NOCASE puts "anna"
                // before "Bernd", where plain binary order would put uppercase first.
                command.CommandText =
                    """
                    SELECT Id, LoginName, DisplayName, Role, UpdatedAt
                    FROM DashboardUsers
                    ORDER BY DisplayName COLLATE NOCASE;
                    """;

                var users = new List<DashboardUserSummary>();
                await using SqliteDataReader reader =
                    await command.ExecuteReaderAsync(cancellationToken);

                while (await reader.ReadAsync(cancellationToken))
                {
                    // A NULL UpdatedAt is passed to ParseTimestamp as null and yields a null
                    // timestamp instead of throwing.
                    users.Add(new DashboardUserSummary(
                        reader.GetInt64(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        ParseTimestamp(reader.IsDBNull(4) ? null : reader.GetString(4))));
                }

                return users;
            }, cancellationToken);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 1)
        {
            // A missing table gives an empty list with a warning, just as a missing database does.
            _logger.LogWarning(
                "Benutzerverwaltung: Tabelle DashboardUsers existiert noch nicht. ({Message})", exception.Message);
            return Array.Empty<DashboardUserSummary>();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Benutzerverwaltung: Benutzerliste konnte nicht gelesen werden.");
            return Array.Empty<DashboardUserSummary>();
        }
    }

    public async Task<DashboardUserWriteResult> CreateAsync(
        string loginName,
        string displayName,
        string passwordHash,
        string role,
        CancellationToken cancellationToken)
    {
        try
        {
            // The fallback message is returned when the path is blank or the file is missing. In
            // either case no INSERT is tried.
            return await RunAsync(readOnly: false, fallback: DashboardUserWriteResult.Fail(DatabaseUnavailableMessage), async connection =>
            {
                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText =
                    """
                    INSERT INTO DashboardUsers (LoginName, DisplayName, PasswordHash, Role, CreatedAt, UpdatedAt)
                    VALUES ($login, $display, $hash, $role, datetime('now'), datetime('now'));
                    """;
                // The values are stored exactly as passed; this method neither trims nor validates
                // them.
                command.Parameters.AddWithValue("$login", loginName);
                command.Parameters.AddWithValue("$display", displayName);
                command.Parameters.AddWithValue("$hash", passwordHash);
                command.Parameters.AddWithValue("$role", role);

                // The affected row count is ignored. The success message depends only on
                // ExecuteNonQuery not throwing.
                await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => command.ExecuteNonQueryAsync(cancellationToken),
                    _logger,
                    cancellationToken: cancellationToken);

                _logger.LogInformation("Benutzer angelegt: {LoginName} (Rolle {Role}).", loginName, role);
                return DashboardUserWriteResult.Ok($"Benutzer „{loginName}“ wurde angelegt (Rolle {role}).");
            }, cancellationToken);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19) // UNIQUE constraint
        {
            // Code 19 is SQLite's constraint-violation code, which a duplicate LoginName raises.
            // It becomes a user-facing message and is not logged as an error.
            return DashboardUserWriteResult.Fail($"Der Anmeldename „{loginName}“ ist bereits vergeben. Bitte wählen Sie einen anderen.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Benutzerverwaltung: Benutzer {LoginName} konnte nicht angelegt werden.", loginName);
            return DashboardUserWriteResult.Fail(DatabaseUnavailableMessage);
        }
    }

    public async Task<DashboardUserWriteResult> UpdateAsync(
        long userId,
        string displayName,
        string role,
        CancellationToken cancellationToken)
    {
        try
        {
            // Unlike CreateAsync, there is no constraint-specific catch here, so every exception
            // ends in DatabaseUnavailableMessage.
            return await RunAsync(readOnly: false, fallback: DashboardUserWriteResult.Fail(DatabaseUnavailableMessage), async connection =>
            {
                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText =
                    """
                    UPDATE DashboardUsers
                    SET DisplayName = $display, Role = $role, UpdatedAt = datetime('now')
                    WHERE Id = $id;
                    """;
                command.Parameters.AddWithValue("$display", displayName);
                command.Parameters.AddWithValue("$role", role);
                command.Parameters.AddWithValue("$id", userId);

                int affected = await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => command.ExecuteNonQueryAsync(cancellationToken),
                    _logger,
                    cancellationToken: cancellationToken);

                // 0 rows means the Id no longer exists. That is reported as a failure rather than
                // as a successful save.
                if (affected != 1)
                {
                    return DashboardUserWriteResult.Fail(UserGoneMessage);
                }

                _logger.LogInformation(
                    "Benutzer geändert: Id={UserId}, Rolle={Role}.", userId, role);
                return DashboardUserWriteResult.Ok($"Die Angaben zu „{displayName}“ wurden gespeichert.");
            }, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Benutzerverwaltung: Benutzer {UserId} konnte nicht geändert werden.", userId);
            return DashboardUserWriteResult.Fail(DatabaseUnavailableMessage);
        }
    }

    /// <summary>
    /// loginName is used only for the log entry and the message text; the row is deleted by userId
    /// alone.
    /// </summary>
    public async Task<DashboardUserWriteResult> DeleteAsync(
        long userId, string loginName, CancellationToken cancellationToken)
    {
        try
        {
            return await RunAsync(readOnly: false, fallback: DashboardUserWriteResult.Fail(DatabaseUnavailableMessage), async connection =>
            {
                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText =
                    """
                    DELETE FROM DashboardUsers WHERE Id = $id;
                    """;
                command.Parameters.AddWithValue("$id", userId);

                int affected = await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => command.ExecuteNonQueryAsync(cancellationToken),
                    _logger,
                    cancellationToken: cancellationToken);

                // Deleting an Id that is already gone affects 0 rows and returns UserGoneMessage,
                // not success.
                if (affected != 1)
                {
                    return DashboardUserWriteResult.Fail(UserGoneMessage);
                }

                _logger.LogInformation("Benutzer gelöscht: {LoginName} (Id={UserId}).", loginName, userId);
                return DashboardUserWriteResult.Ok($"Benutzer „{loginName}“ wurde gelöscht.");
            }, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Benutzerverwaltung: Benutzer {UserId} konnte nicht gelöscht werden.", userId);
            return DashboardUserWriteResult.Fail(DatabaseUnavailableMessage);
        }
    }

    /// <summary>
    /// Führt eine Aktion mit geöffneter Verbindung aus. Alle Datenbankzugriffe laufen
    /// unter der konfigurierten Windows-Identität als DatabaseUsername unter Wasser.
    /// </summary>
    private async Task<T> RunAsync<T>(
        bool readOnly,
        T fallback,
        Func<SqliteConnection, Task<T>> action,
        CancellationToken cancellationToken)
    {
        // Shared by the management methods. It repeats the path and existence checks that the
        // login and password methods do inline, and returns the caller's fallback instead of
        // throwing in those cases.
        DashboardOptions options = _options.CurrentValue;
        string databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            return fallback;
        }

        return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
            options, databasePath, async () =>
            {
                if (!File.Exists(databasePath))
                {
                    // A missing file is logged as a warning and produces the caller's fallback. No
                    // connection is opened.
                    _logger.LogWarning(
                        "Benutzerverwaltung: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                    return fallback;
                }

                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
                {
                    DataSource = databasePath
                };
                // Read-only is applied only on request. Otherwise the connection is read-write, as
                // the INSERT, UPDATE and DELETE callers need.
                if (readOnly)
                {
                    builder.Mode = SqliteOpenMode.ReadOnly;
                }

                // The connection lives only for this lambda. The action must finish all use of it,
                // including its readers, before its task completes, because the connection is
                // disposed right after.
                await using SqliteConnection connection = new SqliteConnection(builder.ToString());
                await connection.OpenAsync(cancellationToken);

                // Exceptions from the action are not caught here; they reach the calling method's
                // catch blocks.
                return await action(connection);
            });
    }

    /// <summary>
    /// Turns stored UpdatedAt text into a display time. Null, empty or unparseable text returns
    /// null instead of throwing.
    /// </summary>
    private static DateTime? ParseTimestamp(string? text)
    {
        // SQLite's datetime('now') writes UTC text with a space between date and time, which
        // invariant-culture parsing accepts. DateTimeStyles.None leaves the Kind unspecified
        // before the value goes to GermanTime.FromUtc.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
        {
            return null;
        }

        return GermanTime.FromUtc(parsed);
    }
}
