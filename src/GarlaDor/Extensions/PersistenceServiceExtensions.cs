using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VALRELIO.Persistence;
using VALRELIO.Persistence.Context;
using GarlaDor.Repositories;
using GarlaDor.Repositories.Context;
using GarlaDor.Services;
using System.Data.Common;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Data.SQLite;           // Für SQLite-Provider-Registrierung
using System.Data.SQLite.EF6;       // Für SQLite EF6-Provider-Registrierung
namespace GarlaDor.Extensions;

/// <summary>
/// Extension-Methoden für die Registrierung der GarlaDor-Services
/// </summary>
public static class PersistenceServiceExtensions
{
    #region Netzlaufwerk-Erkennung

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnectionW(string localName, StringBuilder remoteName, ref int length);

    /// <summary>
    /// Steuert, ob die persistenten bzw. schreibenden PRAGMAs (journal_mode/optimize) übersprungen werden,
    /// damit der Journal-Modus nicht von diesem Prozess umgeschaltet wird.
    /// </summary>
    public static bool SuppressJournalModeSwitch { get; set; }

    private static bool IsPersistentOrWritingPragma(string pragma) =>
        pragma.Contains("journal_mode", StringComparison.OrdinalIgnoreCase) ||
        pragma.Contains("optimize",     StringComparison.OrdinalIgnoreCase);

    // Cache verhindert, dass bei jedem Aufruf ein P/Invoke WNetGetConnectionW gemacht wird.
    // Nur endgültige Ergebnisse werden dauerhaft gecacht.
    private static readonly ConcurrentDictionary<string, bool> WebDavPathCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Erkennt ob der übergebene Pfad auf einem WebDAV-Laufwerk liegt (aufgelöst über WNetGetConnection).
    /// Anders als <see cref="IsNetworkPath"/> (prüft nur ob Netzwerk-DriveType) unterscheidet diese Methode
    /// zwischen SMB und WebDAV — relevant weil WebDAV-Verbindungen ein Cycling benötigen um sichtbar zu werden.
    /// </summary>
    public static bool IsWebDavPath(string path, ILogger? logger = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (WebDavPathCache.TryGetValue(path, out bool cached))
            return cached;

        bool result = DetectWebDavPath(path, logger, out bool conclusive);
        if (conclusive)
            WebDavPathCache[path] = result;
        return result;
    }

    /// <summary>
    /// conclusive=false wenn das Ergebnis vorübergehend falsch sein kann (Laufwerk nicht auflösbar
    /// oder Fehler bei der Erkennung) — dann nicht cachen, sonst bleibt
    /// nach einem fehlgeschlagenen Check dauerhaft „kein WebDAV" gesetzt.
    /// </summary>
    private static bool DetectWebDavPath(string path, ILogger? logger, out bool conclusive)
    {
        conclusive = true;
        try
        {
            // UNC-Pfad: WebDAV-Server enthalten typischerweise einen Port mit '@' im ersten Segment
            // (\\server@ssl\... oder \\server@80\...), oder den DavWWWRoot-Marker.
            string? uncPath = path;
            if (!path.StartsWith("\\\\", StringComparison.Ordinal))
            {
                if (Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
                {
                    uncPath = ResolveDriveToUncPath(path[0]);
                    if (string.IsNullOrEmpty(uncPath))
                    {
                        conclusive = false;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(uncPath))
                return false;

            var serverPart = uncPath.TrimStart('\\').Split('\\')[0];
            bool isWebDav = serverPart.Contains('@') ||
                            uncPath.Contains("DavWWWRoot", StringComparison.OrdinalIgnoreCase);

            logger?.LogInformation("WebDAV-Erkennung für {Path}: UNC={UncPath} -> {IsWebDav}",
                path, uncPath, isWebDav ? "WebDAV" : "kein WebDAV");

            return isWebDav;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "WebDAV-Erkennung fehlgeschlagen für {Path}", path);
            conclusive = false;
            return false;
        }
    }

    /// <summary>
    /// Löst einen Laufwerksbuchstaben (z. B. 'Z') in seinen zugehörigen UNC-Pfad auf — das verbundene
    /// Remote-Ziel (SMB oder WebDAV) laut Windows-Redirector. Gibt null zurück wenn der Laufwerksbuchstabe
    /// nicht aufgelöst werden kann.
    /// </summary>
    public static string? TryGetMappedUncPath(char driveLetter)
        => ResolveDriveToUncPath(driveLetter);

    private static string? ResolveDriveToUncPath(char driveLetter)
    {
        try
        {
            var sb = new StringBuilder(1024);
            int length = sb.Capacity;
            int result = WNetGetConnectionW($"{driveLetter}:", sb, ref length);
            return result == 0 ? sb.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Erzwingt bei Datenbanken auf WebDAV-Laufwerken einen Verbindungszyklus: Die Verbindung wird
    /// geschlossen, per <see cref="SqliteConnection.ClearPool"/> aus dem Pool entfernt und über
    /// <see cref="ApplySqliteOptimizationsAsync"/> im Reconnect-Modus neu geöffnet.
    /// Gibt false zurück, wenn kein WebDAV-Pfad vorliegt oder der Zyklus fehlschlägt.
    /// </summary>
    public static async Task<bool> CycleWebDavConnectionAsync(this DbContext context, ILogger? logger = null)
    {
        try
        {
            var connection = context.Database.GetDbConnection();
            if (!IsWebDavPath(connection.DataSource, logger))
                return false;

            var sw = Stopwatch.StartNew();

            if (connection.State != ConnectionState.Closed)
                await connection.CloseAsync();

            if (connection is SqliteConnection sqliteConn)
                SqliteConnection.ClearPool(sqliteConn);

            // Verbindung neu öffnen (im Reconnect-Modus nur verbindungsbezogene PRAGMAs)
            await ApplySqliteOptimizationsAsync(context, logger, isReconnect: true);

            sw.Stop();
            logger?.LogInformation(
                "WebDAV-Verbindungszyklus abgeschlossen in {ElapsedMs}ms (Upload/Refresh durch Redirector)",
                sw.ElapsedMilliseconds);
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex,
                "WebDAV-Verbindungszyklus fehlgeschlagen - fahre mit bestehender Verbindung fort");
            return false;
        }
    }

    /// <summary>
    /// PRAGMAs für lokale Laufwerke — max. Performance, WAL erlaubt.
    /// Reihenfolge: journal_mode zuerst (WAL muss vor synchronous gesetzt werden).
    /// </summary>
    private static readonly string[] SqliteLocalOptimizationPragmas =
    [
        "PRAGMA journal_mode = WAL;",       // Write-Ahead-Logging für optimale Parallelität (nur lokal!)
        "PRAGMA synchronous = NORMAL;",     // Bessere Performance mit WAL
        "PRAGMA cache_size = -64000;",      // 64MB Cache (negativ = KB)
        "PRAGMA temp_store = MEMORY;",      // Temp-Tabellen im RAM
        "PRAGMA mmap_size = 268435456;",    // 256MB Memory-Mapped I/O
        "PRAGMA busy_timeout = 30000;",     // 30 Sekunden Timeout bei Sperren
        "PRAGMA foreign_keys = ON;",        // Foreign Key Constraints aktivieren
        "PRAGMA optimize;"                  // Datenbank-Optimierung
    ];

    /// <summary>
    /// PRAGMAs für Netzlaufwerke — Rollback-Journal statt WAL, da WAL auf Netzlaufwerken
    /// nicht zuverlässig funktioniert. synchronous=FULL dient der Datensicherheit über das Netzwerk.
    /// </summary>
    private static readonly string[] SqliteNetworkOptimizationPragmas =
    [
        "PRAGMA journal_mode = DELETE;",    // Rollback-Journal Netzlaufwerk (NICHT WAL!)
        "PRAGMA synchronous = FULL;",       // Netzwerk-Datensicherheit
        "PRAGMA cache_size = -64000;",      // 64MB Cache (negativ = KB)
        "PRAGMA temp_store = MEMORY;",      // Temp-Tabellen im RAM
        "PRAGMA mmap_size = 0;",            // KEIN Memory-Mapping über Netzwerk!
        "PRAGMA busy_timeout = 5000;",      // 5 Sekunden Timeout bei Sperren
        "PRAGMA foreign_keys = ON;"         // Foreign Key Constraints aktivieren
    ];

    /// <summary>
    /// Prüft, ob der Datenbankpfad auf einem Netzlaufwerk liegt.
    /// Netzlaufwerke benötigen angepasste SQLite-PRAGMAs wegen NFS/SMB-Beschränkungen.
    /// </summary>
    public static bool IsNetworkPath(string path, ILogger? logger = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // UNC-Pfade (\\server\share\...)
            if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                return true;

            // Gemappte Netzlaufwerke
            if (Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
            {
                // GetDriveType für Netzlaufwerk prüfen
                var driveInfo = new DriveInfo(path[0].ToString());
                if (driveInfo.IsReady && driveInfo.DriveType == DriveType.Network)
                    return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Konnte nicht ermitteln, ob Pfad ein Netzwerkpfad ist: {Path}", path);
            return true; // Im Zweifel konservative Einstellungen verwenden
        }
    }

    /// <summary>
    /// Wendet SQLite-Performance-Optimierungen an.
    /// Muss nach EnsureCreated() aufgerufen werden.
    /// Erkennt automatisch Netzlaufwerke und verwendet angepasste PRAGMAs.
    ///
    /// isReconnect: beim Verbindungs-Reconnect (nach ClearPool/CloseAsync) werden nur
    /// verbindungsbezogene PRAGMAs gesetzt — persistente/Schreib-PRAGMAs liefen bereits
    /// beim Initialaufruf und brauchen nicht neu ausgeführt zu werden.
    /// </summary>
    public static async Task ApplySqliteOptimizationsAsync(DbContext context, ILogger? logger = null, bool isReconnect = false)
    {
        try
        {
            var connection = context.Database.GetDbConnection();

            // Connection muss möglicherweise geöffnet werden
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            // Prüfen, ob es sich um ein Netzlaufwerk handelt
            var isNetworkDrive = IsNetworkPath(connection.DataSource, logger);

            // Passende PRAGMAs auswählen
            var pragmas = isNetworkDrive
                ? SqliteNetworkOptimizationPragmas
                : SqliteLocalOptimizationPragmas;

            logger?.LogInformation("SQLite-Datenbank liegt auf {Location} ({DataSource}) - verwende {Mode}-PRAGMAs{Reconnect}",
                isNetworkDrive ? "Netzlaufwerk" : "lokalem Laufwerk",
                connection.DataSource,
                isNetworkDrive ? "Netzwerk" : "Lokal",
                isReconnect ? " (Reconnect: nur verbindungsbezogene PRAGMAs)" : string.Empty);

            foreach (var pragma in pragmas)
            {
                // Reconnect: persistente/Schreib-PRAGMAs (journal_mode/optimize) überspringen.
                if (isReconnect && IsPersistentOrWritingPragma(pragma))
                    continue;

                // Journal-Modus-Umschaltung unterdrückt: persistente/Schreib-PRAGMAs ebenfalls überspringen.
                if (SuppressJournalModeSwitch && IsPersistentOrWritingPragma(pragma))
                    continue;

                try
                {
                    // Erstelle einen SQLite-Command für das PRAGMA
                    using var command = connection.CreateCommand();
                    command.CommandText = pragma;
                    await command.ExecuteNonQueryAsync();
                    logger?.LogDebug("SQLite PRAGMA ausgeführt: {Pragma}", pragma);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Konnte SQLite PRAGMA nicht ausführen: {Pragma}", pragma);
                }
            }

            // Verifizieren: Prüfen, ob journal_mode tatsächlich geändert wurde (kein Reconnect).
            if (isNetworkDrive && !isReconnect)
            {
                try
                {
                    using var verifyCommand = connection.CreateCommand();
                    verifyCommand.CommandText = "PRAGMA journal_mode;";
                    var journalMode = (await verifyCommand.ExecuteScalarAsync())?.ToString();

                    if (SuppressJournalModeSwitch)
                    {
                        logger?.LogInformation(
                            "Dashboard-Service übernimmt den Journal-Modus nicht (SuppressJournalModeSwitch=true). Aktueller Modus: {JournalMode}. Die Ganztagsplaner-UI verwaltet den Journal-Modus.",
                            journalMode);
                    }
                    else if (string.Equals(journalMode, "wal", StringComparison.OrdinalIgnoreCase))
                    {
                        logger?.LogWarning("Datenbank auf Netzlaufwerk ist weiterhin im WAL-Modus - Änderungen anderer Clients sind ggf. nicht sichtbar! " +
                            "Vermutlich hält ein anderer Client die Datenbank noch offen. Bitte alle Clients schließen und neu starten.");
                    }
                    else
                    {
                        logger?.LogInformation("Journal-Modus für Netzlaufwerk-Datenbank: {JournalMode}", journalMode);
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Konnte journal_mode nicht verifizieren");
                }
            }

            logger?.LogInformation("SQLite-Optimierungen angewendet ({Count} PRAGMAs)", pragmas.Length);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Fehler beim Anwenden der SQLite-Optimierungen");
        }
    }
    #endregion
    #region Datenbankdatei-Prüfung

    private static string FormatSqliteConnectionString(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Database path cannot be null or empty", nameof(databasePath));
        }

        return $"Data Source=\"{databasePath}\"";
    }

    /// <summary>
    /// Prüft schnell, ob die SQLite-Datei geöffnet und gelesen werden kann. Eine fehlende Datei
    /// wird dabei nicht angelegt.
    /// </summary>
    public static bool TryOpenSqliteDatabase(string? databasePath, ILogger? logger = null)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            return false;
        }

        SqliteConnection? connection = null;

        try
        {
            connection = new SqliteConnection(FormatSqliteConnectionString(databasePath) + ";Mode=ReadWrite");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1;";
            command.ExecuteScalar();
            return true;
        }
        catch (Exception ex) when (SqliteRetryHelper.IsUnableToOpenError(ex))
        {
            logger?.LogWarning(ex,
                "SQLite-Datenbankdatei kann nicht geöffnet werden: {DatabasePath}",
                databasePath);
            return false;
        }
        finally
        {
            try
            {
                connection?.Close();
                connection?.Dispose();
                SqliteConnection.ClearAllPools();
            }
            catch
            {
                // Best effort prüfung
            }
        }
    }

    #endregion

    private static string CreateBackupDatabasePath(string mainDatabasePath)
    {
        var directory = Path.GetDirectoryName(mainDatabasePath);
        if (string.IsNullOrEmpty(directory))
        {
            return "backups.gtp";
        }

        return Path.Combine(directory, "backups.gtp");
    }

    /// <summary>
    /// Registriert alle Services der GarlaDor-Assembly
    /// </summary>
    /// <param name="services">Die ServiceCollection</param>
    /// <param name="databasePath">Der Pfad der Hauptdatenbank (ApplicationDbContext)</param>
    /// <returns>Die konfigurierte ServiceCollection für Method-Chaining</returns>
    public static IServiceCollection AddGanztagsplanerPersistence(this IServiceCollection services, string databasePath)
    {
        #region SQLite Provider-Registrierung
        
        // SQLite-Provider registrieren (Microsoft.Data.Sqlite wird über EF Core verwendet,
        // System.Data.SQLite und System.Data.SQLite.EF6 werden zusätzlich als Factories registriert).
        RegisterSQLiteProviders();
        
        #endregion

        #region SQLite Connection String Formatierung

        // Connection String für .gtp-Datenbank-Format anpassen - mit Anführungszeichen für Pfade mit Leerzeichen
        var formattedConnectionString = FormatSqliteConnectionString(databasePath);

        // backups.gtp im gleichen Datenbankverzeichnis
        var backupConnectionString = FormatSqliteConnectionString(CreateBackupDatabasePath(databasePath));
        
        #endregion

        #region Datenbank-Kontext-Registrierungen

        // Haupt-DbContext
        services.AddDbContext<ApplicationDbContext>((serviceProvider, options) =>
        {
            var logger = serviceProvider.GetService<ILogger<ApplicationDbContext>>();
            logger?.LogInformation("🔗 Konfiguriere ApplicationDbContext mit Connection String: {ConnectionString}", 
                formattedConnectionString);
            options.UseSqlite(formattedConnectionString);
        }, ServiceLifetime.Scoped);

        // BackupDbContext für backups.gtp  
        services.AddDbContext<BackupDbContext>(options =>
        {
            options.UseSqlite(backupConnectionString);
        }, ServiceLifetime.Scoped);

        // Unit of Work für .gtp-Datenbank-Zugriff registrieren
        services.AddScoped<IUnitOfWork, VALRELIO.Persistence.UnitOfWork>();

        // Einzelne Repositories registrieren
        services.AddScoped<TeacherRepository>();
        services.AddScoped<StudentRepository>();
        services.AddScoped<SchoolClassRepository>();
        services.AddScoped<BackupRepository>();
        services.AddScoped<CourseRecordRepository>();
        services.AddScoped<DocumentRepository>();
        services.AddScoped<TeacherDocumentRepository>();
        services.AddScoped<AppSettingsRepository>();

        // Generische Repositories registrieren
        services.AddScoped<Repository<VALRELIO.Entities.Offering, ApplicationDbContext>>();
        services.AddScoped<Repository<VALRELIO.Entities.AdHocOffering, ApplicationDbContext>>();

        // Optimistic Locking Manager registrieren (Transient)
        services.AddTransient(sp => new OptimisticLockingManager(sp.GetRequiredService<ApplicationDbContext>(), sp.GetRequiredService<ILogger<OptimisticLockingManager>>()));

        #endregion

        #region Schema-Upgrade-Service

        services.AddTransient<SchemaUpgradeService>();

        #endregion

        return services;
    }

    /// <summary>
    /// Registriert alle Services der GarlaDor-Assembly mit getrennten Connection Strings
    /// </summary>
    /// <param name="services">Die ServiceCollection</param>
    /// <param name="mainDatabasePath">Der Pfad der Hauptdatenbank (ApplicationDbContext)</param>
    /// <param name="backupDatabasePath">Der Pfad der Backup-Datenbank (BackupDbContext)</param>
    /// <returns>Die konfigurierte ServiceCollection für Method-Chaining</returns>
    public static IServiceCollection AddGanztagsplanerPersistence(this IServiceCollection services, string mainDatabasePath, string? backupDatabasePath = null)
    {
        #region SQLite Connection String Formatierung

        // Connection Strings für .gtp-Datenbank-Format anpassen - mit Anführungszeichen für Pfade mit Leerzeichen
        var formattedMainConnectionString = FormatSqliteConnectionString(mainDatabasePath);

        // Backup connection string mit Standard-Pfad falls nicht angegeben
        var formattedBackupConnectionString = backupDatabasePath != null
            ? FormatSqliteConnectionString(backupDatabasePath)
            : FormatSqliteConnectionString(CreateBackupDatabasePath(mainDatabasePath));

        #endregion

        #region Datenbank-Kontext-Registrierungen

        // Haupt-DbContext
        services.AddDbContext<ApplicationDbContext>((serviceProvider, options) =>
        {
            var logger = serviceProvider.GetService<ILogger<ApplicationDbContext>>();
            logger?.LogInformation("🔗 Konfiguriere ApplicationDbContext mit Connection String: {ConnectionString}", 
                formattedMainConnectionString);
            options.UseSqlite(formattedMainConnectionString);
        }, ServiceLifetime.Scoped);

        // BackupDbContext für backups.gtp  
        services.AddDbContext<BackupDbContext>(options =>
        {
            options.UseSqlite(formattedBackupConnectionString);
        }, ServiceLifetime.Scoped);

        // Unit of Work für .gtp-Datenbank-Zugriff registrieren mit korrekten Dependencies
        services.AddScoped<IUnitOfWork>(serviceProvider =>
        {
            var applicationContext = serviceProvider.GetRequiredService<ApplicationDbContext>();
            var unitOfWorkLogger = serviceProvider.GetRequiredService<ILogger<VALRELIO.Persistence.UnitOfWork>>();
            var teacherLogger = serviceProvider.GetRequiredService<ILogger<TeacherRepository>>();
            var schoolClassLogger = serviceProvider.GetRequiredService<ILogger<SchoolClassRepository>>();
            var studentLogger = serviceProvider.GetRequiredService<ILogger<StudentRepository>>();
            var offeringLogger = serviceProvider.GetRequiredService<ILogger<Repository<VALRELIO.Entities.Offering, ApplicationDbContext>>>();
            var offeringTypeLabelsLogger = serviceProvider.GetRequiredService<ILogger<Repository<VALRELIO.Entities.OfferingTypeLabels, ApplicationDbContext>>>();
            var adHocOfferingLogger = serviceProvider.GetRequiredService<ILogger<Repository<VALRELIO.Entities.AdHocOffering, ApplicationDbContext>>>();
            return new VALRELIO.Persistence.UnitOfWork(applicationContext, unitOfWorkLogger, teacherLogger, schoolClassLogger, studentLogger, offeringLogger, offeringTypeLabelsLogger, adHocOfferingLogger);
        });

        // Repositories explizit mit ApplicationDbContext registrieren
        services.AddScoped<TeacherRepository>();
        services.AddScoped<StudentRepository>();
        services.AddScoped<SchoolClassRepository>();
        services.AddScoped<BackupRepository>();
        services.AddScoped<CourseRecordRepository>();
        services.AddScoped<DocumentRepository>();
        services.AddScoped<TeacherDocumentRepository>();
        services.AddScoped<AppSettingsRepository>();

        // Generische Repositories registrieren
        services.AddScoped<Repository<VALRELIO.Entities.Offering, ApplicationDbContext>>();
        services.AddScoped<Repository<VALRELIO.Entities.AdHocOffering, ApplicationDbContext>>();

        // Optimistic Locking Manager registrieren (Transient)
        services.AddTransient(sp => new OptimisticLockingManager(sp.GetRequiredService<ApplicationDbContext>(), sp.GetRequiredService<ILogger<OptimisticLockingManager>>()));

        #endregion

        #region Schema-Upgrade-Service

        services.AddTransient<SchemaUpgradeService>();

        #endregion

        return services;
    }

    /// <summary>
    /// Initialisiert die SQLite-Datenbank und wendet Optimierungen an.
    /// Muss nach dem Build des ServiceProviders aufgerufen werden.
    /// </summary>
    public static async Task InitializeDatabaseAsync(this IServiceProvider serviceProvider)
    {
        try
        {
            using var scope = serviceProvider.CreateScope();
            var loggerFactory = scope.ServiceProvider.GetService<ILoggerFactory>();
            var logger = loggerFactory?.CreateLogger("GarlaDor.Extensions.PersistenceServiceExtensions");

            // Datenbank erstellen
            var appContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            await appContext.Database.EnsureCreatedAsync();
            logger?.LogInformation("Datenbank initialisiert");

            // SQLite-Optimierungen anwenden
            await ApplySqliteOptimizationsAsync(appContext, logger);

            // BackupDbContext auch initialisieren
            try
            {
                var backupContext = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
                await backupContext.Database.EnsureCreatedAsync();
                await ApplySqliteOptimizationsAsync(backupContext, logger);
            }
            catch (Exception backupEx)
            {
                logger?.LogWarning(backupEx, "BackupDbContext konnte nicht initialisiert werden");
            }
        }
        catch (Exception ex)
        {
            var logger = serviceProvider.GetService<ILoggerFactory>()?
                .CreateLogger("GarlaDor.Extensions.PersistenceServiceExtensions");
            logger?.LogError(ex, "Kritischer Fehler bei der Datenbankinitialisierung");
            throw;
        }
    }

    /// <summary>
    /// Initialisiert das Optimistic Locking System
    /// </summary>
    public static async Task EnsureOptimisticLockingAsync(this IServiceProvider serviceProvider)
    {
        try
        {
            using var scope = serviceProvider.CreateScope();
            var loggerFactory = scope.ServiceProvider.GetService<ILoggerFactory>();
            var logger = loggerFactory?.CreateLogger("GarlaDor.Extensions.PersistenceServiceExtensions");

            // ApplicationDbContext Optimistic Locking
            try
            {
                var appContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                var appLockingLogger = scope.ServiceProvider.GetRequiredService<ILogger<OptimisticLockingManager>>();
                var appLockingManager = new OptimisticLockingManager(appContext, appLockingLogger);
                await appLockingManager.EnsureOptimisticLockingAsync();
            }
            catch (Exception appEx)
            {
                logger?.LogError(appEx, "Failed to ensure optimistic locking for ApplicationDbContext");
            }

            // BackupDbContext Optimistic Locking
            try
            {
                var backupContext = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
                var backupLockingLogger = scope.ServiceProvider.GetRequiredService<ILogger<OptimisticLockingManager>>();
                var backupLockingManager = new OptimisticLockingManager(backupContext, backupLockingLogger);
                await backupLockingManager.EnsureOptimisticLockingAsync();
            }
            catch (Exception backupEx)
            {
                logger?.LogError(backupEx, "Failed to ensure optimistic locking for BackupDbContext");
            }
        }
        catch (Exception ex)
        {
            var logger = serviceProvider.GetService<ILoggerFactory>()?
                .CreateLogger("GarlaDor.Extensions.PersistenceServiceExtensions");
            logger?.LogError(ex, "Critical error during optimistic locking setup");
        }
    }

    #region SQLite Provider-Registrierung

    /// <summary>
    /// Registriert die System.Data.SQLite-Provider-Factories.
    /// WICHTIG: Muss VOR dem Erstellen von DbContext-Instanzen aufgerufen werden!
    /// </summary>
    /// <remarks>
    /// Registriert "System.Data.SQLite" und "System.Data.SQLite.EF6" bei den DbProviderFactories.
    /// Fehler bei der Registrierung werden ignoriert.
    /// </remarks>
    public static void RegisterSQLiteProviders()
    {
        try
        {
            System.Data.Common.DbProviderFactories.RegisterFactory("System.Data.SQLite", System.Data.SQLite.SQLiteFactory.Instance);
            System.Data.Common.DbProviderFactories.RegisterFactory("System.Data.SQLite.EF6", System.Data.SQLite.EF6.SQLiteProviderFactory.Instance);
        }
        catch (Exception)
        {
            // Falls Provider-Registrierung fehlschlägt: Ignorierung
        }
    }

    #endregion
}
