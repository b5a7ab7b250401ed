/*
 * Removes duplicate rows from the SQLite "Participations" table, where duplicates are rows with
 * the same student and offering key columns, and then rebuilds the table's indexes. RepairAsync
 * opens the connection if needed and confirms the table exists. It then reads the column names,
 * resolves the two key columns and drops every non-system index on the table. Next it counts
 * duplicates as total rows minus distinct key pairs, deletes all but the lowest rowid of each
 * pair, and finally recreates a unique index on the pair and a plain index on the offering column.
 * TryBuildDeduplicatedInsert applies the same keep-lowest-rowid rule to copy rows into a target
 * table. Every command joins the caller's transaction when one is passed.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services
{
    /// <summary>
    /// Entfernt redundante Angebots-Zuweisungen: mehrere Participations-Zeilen für dasselbe Kind
    /// mit demselben Angebot. Ein Kind hat je Angebot nur EINE Teilnahme.
    ///
    /// Schluesselspalten: "Student_Id" und "OfferingId" (alternativ "StudentId" bzw. "Offering_Id").
    /// Danach werden der unique Index IX_Participations_Student_Id_OfferingId ueber genau diese
    /// zwei Spalten sowie der normale Index IX_Participations_OfferingId (nur OfferingId) angelegt.
    /// </summary>
    public static class RedundantParticipationRepair
    {
        /// <summary>
        /// Matched case-insensitively by IsParticipationsTable; the two index names are the ones
        /// RecreateParticipationsIndexesAsync creates.
        /// </summary>
        public const string TableName = "Participations";
        public const string UniqueIndexName = "IX_Participations_Student_Id_OfferingId";
        public const string OfferingIndexName = "IX_Participations_OfferingId";

        /// <summary>
        /// Baut ein INSERT ... SELECT, das pro (KindId, AngebotId) nur die erste Zeile nach Rowid übernimmt.
        /// </summary>
        public static bool TryBuildDeduplicatedInsert(
            IReadOnlyList<string> compatibleColumns,
            string targetTable,
            string sourceTableQualified,
            out string insertSql)
        {
            // insertSql stays empty on every false return, so callers must check the result before
            // using it.
            insertSql = string.Empty;
            if (!IsParticipationsTable(targetTable)) return false;

            var studentCol = ResolveStudentColumn(compatibleColumns);
            var offeringCol = ResolveOfferingColumn(compatibleColumns);
            // Without both key columns in the compatible list there is no grouping key, so no
            // deduplicating insert is produced.
            if (studentCol == null || offeringCol == null) return false;

            // The same column list, in the same order, feeds both the INSERT target list and the
            // SELECT list, so values line up by position.
            var cols = string.Join(", ", compatibleColumns.Select(QuoteIdent));
            // sourceTableQualified is inserted verbatim and must already be quoted. NOT INDEXED
            // makes SQLite scan the table without using indexes. Example: rows with rowid 3 and 5
            // that share student 7 and offering 2 yield MIN(rowid)=3, so only row 3 is copied.
            insertSql =
                $"INSERT INTO {QuoteIdent(targetTable)} ({cols}) " +
                $"SELECT {cols} FROM {sourceTableQualified} NOT INDEXED " +
                $"WHERE rowid IN (" +
                $"SELECT MIN(rowid) FROM {sourceTableQualified} NOT INDEXED " +
                $"GROUP BY {QuoteIdent(studentCol)}, {QuoteIdent(offeringCol)})";
            return true;
        }

        /// <summary>
        /// Returns 0 when either key column cannot be resolved. tableQualified is used verbatim, so
        /// RepairAsync passes it already quoted.
        /// </summary>
        public static async Task<int> CountRedundantRowsAsync(
            DbConnection connection,
            DbTransaction? transaction,
            IReadOnlyList<string> columns,
            string tableQualified)
        {
            var studentCol = ResolveStudentColumn(columns);
            var offeringCol = ResolveOfferingColumn(columns);
            if (studentCol == null || offeringCol == null) return 0;

            var total = await ExecuteScalarIntAsync(connection, transaction,
                $"SELECT COUNT(*) FROM {tableQualified} NOT INDEXED");
            var distinct = await ExecuteScalarIntAsync(connection, transaction,
                $"SELECT COUNT(*) FROM (SELECT 1 FROM {tableQualified} NOT INDEXED " +
                $"GROUP BY {QuoteIdent(studentCol)}, {QuoteIdent(offeringCol)})");
            // Redundant rows equal total rows minus distinct groups; for example, 5 rows in 3
            // groups give 2. The value is clamped so it never goes below 0.
            return Math.Max(0, total - distinct);
        }

        /// <summary>
        /// Entfernt redundante Zeilen; dazu werden die Indizes auf Participations entfernt
        /// und danach die zwei Indizes (Unique + OfferingId) neu angelegt.
        /// </summary>
        public static async Task<int> RepairAsync(DbConnection connection, DbTransaction? transaction, ILogger? logger)
        {
            // The connection is opened here but not closed, so it stays open when the method
            // returns.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // A missing table is not an error; it counts as zero repaired rows.
            if (!await TableExistsAsync(connection, transaction, TableName))
            {
                return 0;
            }

            var columns = await GetColumnNamesAsync(connection, transaction, TableName);
            var studentCol = ResolveStudentColumn(columns);
            var offeringCol = ResolveOfferingColumn(columns);
            if (studentCol == null || offeringCol == null)
            {
                logger?.LogDebug("Participations ohne Kind-/Angebotsspalte – überspringe Doppel-Bereinigung");
                return 0;
            }

            // Eindeutigkeit-Index / Indizes könnten Kollision melden
            await DropParticipationsIndexesAsync(connection, transaction);

            // Counting before the delete makes the return value equal to the number of rows the
            // delete removes.
            var redundant = await CountRedundantRowsAsync(connection, transaction, columns, QuoteIdent(TableName));
            if (redundant > 0)
            {
                await using var deleteCmd = connection.CreateCommand();
                if (transaction != null) deleteCmd.Transaction = transaction;
                // Keeps the lowest rowid per key pair and deletes the rest. SQLite's GROUP BY puts
                // NULL keys into one group, so rows with a NULL key are also reduced to one.
                deleteCmd.CommandText =
                    $"DELETE FROM {QuoteIdent(TableName)} WHERE rowid NOT IN (" +
                    $"SELECT MIN(rowid) FROM {QuoteIdent(TableName)} NOT INDEXED " +
                    $"GROUP BY {QuoteIdent(studentCol)}, {QuoteIdent(offeringCol)})";
                await deleteCmd.ExecuteNonQueryAsync();
                logger?.LogWarning(
                    "Redundante Angebots-Zuweisungen entfernt: {Count} Doppelzeile(n) (gleiches Kind, gleiches Angebot)",
                    redundant);
            }

            // Indizes neu anlegen
            await RecreateParticipationsIndexesAsync(
                connection, transaction, studentCol, offeringCol, logger);

            // This is the pre-delete duplicate count, or 0 when nothing was deleted.
            return redundant;
        }

        /// <summary>
        /// Comparison ignores case, so "participations" also matches.
        /// </summary>
        public static bool IsParticipationsTable(string tableName) =>
            string.Equals(tableName, TableName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Bevorzugt "Student_Id", alternativ "StudentId".
        /// </summary>
        public static string? ResolveStudentColumn(IEnumerable<string>? columns) =>
            FindColumn(columns,
                "Student_Id",
                "StudentId");

        /// <summary>
        /// Bevorzugt "OfferingId", alternativ "Offering_Id".
        /// </summary>
        public static string? ResolveOfferingColumn(IEnumerable<string>? columns) =>
            FindColumn(columns,
                "OfferingId",
                "Offering_Id");

        /// <summary>
        /// Candidate order decides the result: if both "Student_Id" and "StudentId" exist,
        /// "Student_Id" wins. The returned string uses the spelling found in the list, not the
        /// candidate's spelling. A null list yields null.
        /// </summary>
        private static string? FindColumn(IEnumerable<string>? columns, params string[] candidates)
        {
            var list = columns?.ToList() ?? new List<string>();
            foreach (var candidate in candidates)
            {
                var match = list.FirstOrDefault(c =>
                    string.Equals(c, candidate, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
            return null;
        }

        /// <summary>
        /// Entfernt alle Nicht-System-Indizes auf Participations.
        /// </summary>
        private static async Task DropParticipationsIndexesAsync(DbConnection connection, DbTransaction? transaction)
        {
            var names = new List<string>();
            await using (var listCmd = connection.CreateCommand())
            {
                if (transaction != null) listCmd.Transaction = transaction;
                // Names starting with "sqlite_" are excluded; SQLite creates these automatic
                // indexes for constraints, and DROP INDEX cannot remove them.
                listCmd.CommandText =
                    "SELECT name FROM sqlite_master WHERE type='index' AND tbl_name=@tbl AND name NOT LIKE 'sqlite_%'";
                var p = listCmd.CreateParameter();
                p.ParameterName = "@tbl";
                p.Value = TableName;
                listCmd.Parameters.Add(p);

                await using var reader = await listCmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The reader is drained and disposed in this inner scope before any DROP INDEX
                    // command runs.
                    names.Add(reader.GetString(0));
                }
            }

            // Distinct ignores case, so a name differing only by case is dropped once.
            foreach (var indexName in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                await using var dropCmd = connection.CreateCommand();
                if (transaction != null) dropCmd.Transaction = transaction;
                dropCmd.CommandText = $"DROP INDEX IF EXISTS {QuoteIdent(indexName)}";
                await dropCmd.ExecuteNonQueryAsync();
            }
        }

        private static async Task RecreateParticipationsIndexesAsync(
            DbConnection connection,
            DbTransaction? transaction,
            string studentCol,
            string offeringCol,
            ILogger? logger)
        {
            // The unique index is created first. If it fails, the method logs a warning and
            // returns without throwing, and the offering index is not created either.
            try
            {
                await ExecuteNonQueryAsync(connection, transaction,
                    $"CREATE UNIQUE INDEX IF NOT EXISTS {QuoteIdent(UniqueIndexName)} " +
                    $"ON {QuoteIdent(TableName)} ({QuoteIdent(studentCol)}, {QuoteIdent(offeringCol)})");
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex,
                    "Unique-Index für Participations konnte nicht angelegt werden – es gibt noch nicht-identische Doppelzeilen");
                return;
            }

            // Runs only after the unique index succeeds; any exception here reaches the caller.
            await ExecuteNonQueryAsync(connection, transaction,
                $"CREATE INDEX IF NOT EXISTS {QuoteIdent(OfferingIndexName)} " +
                $"ON {QuoteIdent(TableName)} ({QuoteIdent(offeringCol)})");
        }

        /// <summary>
        /// The table name is passed as a parameter. ExecuteScalarAsync returns null when no row
        /// matches, which means the table does not exist.
        /// </summary>
        private static async Task<bool> TableExistsAsync(DbConnection connection, DbTransaction? transaction, string tableName)
        {
            await using var cmd = connection.CreateCommand();
            if (transaction != null) cmd.Transaction = transaction;
            cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@tbl LIMIT 1";
            var p = cmd.CreateParameter();
            p.ParameterName = "@tbl";
            p.Value = tableName;
            cmd.Parameters.Add(p);
            var r = await cmd.ExecuteScalarAsync();
            return r != null && r != DBNull.Value;
        }

        private static async Task<List<string>> GetColumnNamesAsync(
            DbConnection connection, DbTransaction? transaction, string tableName)
        {
            var columns = new List<string>();
            await using var cmd = connection.CreateCommand();
            if (transaction != null) cmd.Transaction = transaction;
            cmd.CommandText = $"PRAGMA table_info({QuoteIdent(tableName)})";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                columns.Add(reader.GetString(1)); // name
            }
            return columns;
        }

        private static async Task<int> ExecuteScalarIntAsync(
            DbConnection connection, DbTransaction? transaction, string sql)
        {
            await using var cmd = connection.CreateCommand();
            if (transaction != null) cmd.Transaction = transaction;
            cmd.CommandText = sql;
            var result = await cmd.ExecuteScalarAsync();
            // Null or DBNull becomes 0. Convert.ToInt32 accepts any numeric result type and throws
            // if the value exceeds the int range.
            return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
        }

        private static async Task ExecuteNonQueryAsync(DbConnection connection, DbTransaction? transaction, string sql)
        {
            await using var cmd = connection.CreateCommand();
            if (transaction != null) cmd.Transaction = transaction;
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Quotes an identifier with square brackets and doubles any closing bracket, so "a]b"
        /// becomes "[a]]b]". An empty or whitespace name throws ArgumentException instead of
        /// producing "[]".
        /// </summary>
        private static string QuoteIdent(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Identifier fehlt", nameof(name));
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
