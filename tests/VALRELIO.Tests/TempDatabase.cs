/*
 * Gives each test a database file in a fresh temp folder, a service container wired to that file,
 * and raw SQL helpers for arranging and checking rows. Dispose clears connection pools before
 * deleting the folder, so pooled connections do not keep the file open.
 */
using GarlaDor.Extensions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace VALRELIO.Tests;

/// <summary>A planner database file in a temp folder of its own, removed afterwards.</summary>
public sealed class TempDatabase : IDisposable
{
    public TempDatabase()
    {
        // The "N" GUID format gives 32 hex digits without hyphens, so parallel tests never share a
        // folder.
        Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valrelio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Path = System.IO.Path.Combine(Folder, "db.gtp");
    }

    public string Folder { get; }
    public string Path { get; }

    public ServiceProvider BuildPersistence(Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddGanztagsplanerPersistence(Path);
        // The optional callback can add or replace registrations before the provider is built;
        // disposing the returned provider is the caller's job.
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public void Execute(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public long Scalar(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Reads the first column of the first row, such as a COUNT(*); if there are no rows,
        // ExecuteScalar returns null and Convert turns that into 0.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // An IOException from a file that is still locked is swallowed, so cleanup never fails a
        // test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
