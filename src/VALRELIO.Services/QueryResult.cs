using System;
using System.Collections.Generic;
using System.Data;

namespace VALRELIO.Services
{
    /// <summary>
    /// Result of a database query operation.
    /// </summary>
    public class QueryResult
    {
        /// <summary>
        /// The resulting data table.
        /// </summary>
        public DataTable Data { get; set; } = new DataTable();

        /// <summary>
        /// The SQL query that was executed.
        /// </summary>
        public string SqlQuery { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp when the query was executed.
        /// </summary>
        public DateTime ExecutedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Number of rows returned by the query.
        /// </summary>
        public int RowCount => Data?.Rows.Count ?? 0;

        /// <summary>
        /// Number of columns returned by the query.
        /// </summary>
        public int ColumnCount => Data?.Columns.Count ?? 0;

        /// <summary>
        /// Gets the column names.
        /// </summary>
        public List<string> ColumnNames
        {
            get
            {
                var columnNames = new List<string>();
                if (Data?.Columns != null)
                {
                    foreach (DataColumn column in Data.Columns)
                    {
                        columnNames.Add(column.ColumnName);
                    }
                }

                return columnNames;
            }
        }

        /// <summary>
        /// Whether the query returned any rows.
        /// </summary>
        public bool IsEmpty => RowCount == 0;

        /// <summary>
        /// Gets a row as a dictionary of column name -> value.
        /// </summary>
        /// <param name="rowIndex">Row index (0-based)</param>
        public Dictionary<string, object?> GetRowAsDictionary(int rowIndex)
        {
            var result = new Dictionary<string, object?>();

            if (Data?.Rows != null && rowIndex >= 0 && rowIndex < Data.Rows.Count)
            {
                var row = Data.Rows[rowIndex];
                foreach (DataColumn column in Data.Columns)
                {
                    result[column.ColumnName] = row[column] == DBNull.Value ? null : row[column];
                }
            }

            return result;
        }

        /// <summary>
        /// Gets all rows as dictionaries.
        /// </summary>
        public List<Dictionary<string, object?>> GetAllRowsAsDictionaries()
        {
            var result = new List<Dictionary<string, object?>>();

            if (Data?.Rows != null)
            {
                for (int i = 0; i < Data.Rows.Count; i++)
                {
                    result.Add(GetRowAsDictionary(i));
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a specific value by row index and column name.
        /// </summary>
        /// <param name="rowIndex">Row index (0-based)</param>
        /// <param name="columnName">Column name</param>
        /// <returns>Value or null if not found</returns>
        public object? GetValue(int rowIndex, string columnName)
        {
            if (Data?.Rows != null && rowIndex >= 0 && rowIndex < Data.Rows.Count &&
                Data.Columns.Contains(columnName))
            {
                var value = Data.Rows[rowIndex][columnName];
                return value == DBNull.Value ? null : value;
            }

            return null;
        }

        /// <summary>
        /// Gets a specific value by row index and column name with type conversion.
        /// </summary>
        /// <typeparam name="T">Target type</typeparam>
        /// <param name="rowIndex">Row index (0-based)</param>
        /// <param name="columnName">Column name</param>
        /// <param name="defaultValue">Default value if conversion fails</param>
        /// <returns>Converted value or default</returns>
        public T? GetValue<T>(int rowIndex, string columnName, T? defaultValue = default)
        {
            try
            {
                var value = GetValue(rowIndex, columnName);
                if (value == null)
                    return defaultValue;

                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Whether the query executed successfully.
        /// </summary>
        public bool IsSuccess => string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// Error message if the query failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Execution time in milliseconds.
        /// </summary>
        public long ExecutionTimeMs { get; set; }
    }
}
