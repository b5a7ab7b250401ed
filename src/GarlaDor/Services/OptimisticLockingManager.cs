using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VALRELIO.Entities;
using System.Collections.Generic;
using System.Data;

namespace GarlaDor.Services
{
    /// <summary>
    /// Manages optimistic locking setup with automatic repair and monitoring
    /// </summary>
    public class OptimisticLockingManager
    {
        private readonly DbContext _context;
        private readonly ILogger<OptimisticLockingManager> _logger;

        public OptimisticLockingManager(DbContext context, ILogger<OptimisticLockingManager> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Gets all table names from entities that inherit from BaseEntity
        /// </summary>
        private Dictionary<string, Type> GetEntityTables()
        {
            var entityTables = new Dictionary<string, Type>();
            
            foreach (var entityType in _context.Model.GetEntityTypes())
            {
                var clrType = entityType.ClrType;
                
                // Check if the entity inherits from BaseEntity
                if (typeof(BaseEntity).IsAssignableFrom(clrType))
                {
                    var tableName = entityType.GetTableName();
                    if (!string.IsNullOrEmpty(tableName))
                    {
                        entityTables[tableName] = clrType;
                        _logger.LogDebug("Found BaseEntity table: {TableName} ({EntityType})", tableName, clrType.Name);
                    }
                }
            }
            
            return entityTables;
        }
        
        /// <summary>
        /// Ensures all BaseEntity tables the context maps have RowVersion columns; adds missing ones.
        /// Das Oeffnen der Verbindung wird bei Fehlern wiederholt. Fehler werden protokolliert
        /// und an den Aufrufer weitergegeben.
        /// </summary>
        public async Task EnsureOptimisticLockingAsync()
        {
            const int maxAttempts = 3;
            try
            {
                _logger.LogInformation(
                    "Checking and ensuring optimistic locking columns...");

                var connection = _context.Database.GetDbConnection();
                var wasOpen = connection.State == ConnectionState.Open;

                if (!wasOpen)
                {
                    // Kurze Pause und erneuter Versuch, falls ein anderer Prozess
                    // die DB kurz haelt.
                    await OpenConnectionWithRetryAsync(connection, maxAttempts);
                }

                try
                {
                    // Holen Sie sich alle Entitätstabellen aus dem Kontext
                    var entityTables = GetEntityTables();
                    
                    _logger.LogInformation("Found {TableCount} entity tables to check for optimistic locking", entityTables.Count);
                    
                    foreach (var tableInfo in entityTables)
                    {
                        await EnsureRowVersionColumnAsync(connection, tableInfo.Key);
                    }

                    _logger.LogInformation("Optimistic locking setup completed successfully");
                }
                finally
                {
                    if (!wasOpen && connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error ensuring optimistic locking columns");
                throw;
            }
        }

        /// <summary>
        /// Opens a DB connection with up to <paramref name="maxRetries"/> attempts.
        /// </summary>
        private async Task OpenConnectionWithRetryAsync(IDbConnection connection, int maxRetries = 3)
        {
            var currentRetry = 0;

            while (currentRetry < maxRetries)
            {
                try
                {
                    await ((System.Data.Common.DbConnection)connection).OpenAsync();
                    return;
                }
                catch (Exception ex) when (currentRetry < maxRetries - 1)
                {
                    currentRetry++;
                    _logger.LogWarning(ex, "Failed to open database connection (attempt {CurrentRetry}/{MaxRetries}). Retrying...",
                        currentRetry, maxRetries);
                    await Task.Delay(TimeSpan.FromMilliseconds(500 * currentRetry));
                }
            }

            // Letzter Versuch; eine Exception hier propagiert an den Aufrufer.
            await ((System.Data.Common.DbConnection)connection).OpenAsync();
        }

        /// <summary>
        /// Ensures a single table has a RowVersion column
        /// </summary>
        private async Task EnsureRowVersionColumnAsync(IDbConnection connection, string tableName)
        {
            try
            {
                // Prüfen, ob die Spalte bereits existiert
                var hasColumn = await HasRowVersionColumnAsync(connection, tableName);
                
                if (hasColumn)
                {
                    _logger.LogDebug("Table {TableName} already has RowVersion column", tableName);
                    return;
                }

                // Spalte hinzufügen - mit Standardwert 1
                _logger.LogInformation("Adding RowVersion column to table {TableName}", tableName);
                await AddRowVersionColumnAsync(connection, tableName);
                
                _logger.LogInformation("Successfully added RowVersion column to table {TableName}", tableName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error ensuring RowVersion column for table {TableName}", tableName);
                throw;
            }
        }

        /// <summary>
        /// Checks if a table has a RowVersion column
        /// </summary>
        private async Task<bool> HasRowVersionColumnAsync(IDbConnection connection, string tableName)
        {
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
                
                using var reader = await ((System.Data.Common.DbCommand)command).ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var columnName = reader["name"]?.ToString();
                    if (columnName == "RowVersion")
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not check for RowVersion column in table {TableName}", tableName);
                throw;
            }
        }

        /// <summary>
        /// Adds a RowVersion column to a table
        /// </summary>
        private async Task AddRowVersionColumnAsync(IDbConnection connection, string tableName)
        {
            try
            {
                using var transaction = connection.BeginTransaction();
                
                try
                {
                    // Zuerst die Spalte als NULLABLE hinzufügen
                    using var addColumnCommand = connection.CreateCommand();
                    addColumnCommand.Transaction = transaction;
                    addColumnCommand.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN RowVersion INTEGER DEFAULT 1";
                    
                    await ((System.Data.Common.DbCommand)addColumnCommand).ExecuteNonQueryAsync();
                    
                    // Aktualisieren Sie alle vorhandenen Datensätze auf den Standardwert
                    using var updateCommand = connection.CreateCommand();
                    updateCommand.Transaction = transaction;
                    updateCommand.CommandText = $"UPDATE {QuoteIdentifier(tableName)} SET RowVersion = 1 WHERE RowVersion IS NULL";
                    
                    var updatedRows = await ((System.Data.Common.DbCommand)updateCommand).ExecuteNonQueryAsync();
                    
                    transaction.Commit();
                    
                    _logger.LogInformation("Added RowVersion column to {TableName}, updated {UpdatedRows} existing rows", 
                        tableName, updatedRows);
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add RowVersion column to table {TableName}", tableName);
                throw;
            }
        }

        private static string QuoteIdentifier(string name) =>
            "\"" + name.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Gets the status of optimistic locking for all tables
        /// </summary>
        public async Task<OptimisticLockingStatus> GetStatusAsync()
        {
            var status = new OptimisticLockingStatus();

            try
            {
                var connection = _context.Database.GetDbConnection();
                var wasOpen = connection.State == ConnectionState.Open;

                if (!wasOpen)
                {
                    await connection.OpenAsync();
                }

                try
                {
                    var entityTables = GetEntityTables();

                    foreach (var tableInfo in entityTables)
                    {
                        var hasColumn = await HasRowVersionColumnAsync(connection, tableInfo.Key);
                        status.TableStatus[tableInfo.Key] = hasColumn;

                        if (hasColumn)
                        {
                            status.TablesWithOptimisticLocking++;
                        }
                        else
                        {
                            status.TablesMissingOptimisticLocking++;
                        }
                    }
                }
                finally
                {
                    if (!wasOpen)
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting optimistic locking status");
                status.HasError = true;
                status.ErrorMessage = ex.Message;
            }

            return status;
        }
    }

    /// <summary>
    /// Represents the status of optimistic locking for a database
    /// </summary>
    public class OptimisticLockingStatus
    {
        /// <summary>
        /// Gets whether all tables support optimistic locking
        /// </summary>
        public bool IsFullySupported => TablesMissingOptimisticLocking == 0 && !HasError;
        
        /// <summary>
        /// Gets the number of tables with optimistic locking
        /// </summary>
        public int TablesWithOptimisticLocking { get; set; }
        
        /// <summary>
        /// Gets the number of tables missing optimistic locking
        /// </summary>
        public int TablesMissingOptimisticLocking { get; set; }
        
        /// <summary>
        /// Gets whether there was an error during status check
        /// </summary>
        public bool HasError { get; set; }
        
        /// <summary>
        /// Gets the error message if any
        /// </summary>
        public string? ErrorMessage { get; set; }
        
        /// <summary>
        /// Gets the status of individual tables
        /// </summary>
        public Dictionary<string, bool> TableStatus { get; set; } = new();

        public override string ToString()
        {
            if (HasError)
            {
                return $"Error: {ErrorMessage}";
            }

            return $"Optimistic Locking: {TablesWithOptimisticLocking} supported, {TablesMissingOptimisticLocking} missing";
        }
    }
}
