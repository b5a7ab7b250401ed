// STAND-IN for the planner's configuration app, which is not part of these sources. It does the one job the
// dashboard needs from it: add a dashboard user (login, display name, role, password) to the DashboardUsers
// table of a planner database, with the password hashed the way the dashboard's sign-in verifies it.
// Usage: dotnet run --project stubs/ConfigApp -- <db.gtp> <login> <display name> <Admin|Verwaltung|Betreuung> <password>
using Microsoft.Data.Sqlite;
using VALRELIO.Online.Protocol;

if (args.Length != 5)
{
    Console.Error.WriteLine("Aufruf: ConfigApp <Datenbank> <Anmeldename> <Anzeigename> <Admin|Verwaltung|Betreuung> <Passwort>");
    return 1;
}

var (databasePath, login, displayName, role, password) = (args[0], args[1].Trim(), args[2].Trim(), args[3].Trim(), args[4]);
if (role is not ("Admin" or "Verwaltung" or "Betreuung"))
{
    Console.Error.WriteLine("Die Rolle muss Admin, Verwaltung oder Betreuung sein.");
    return 1;
}

var policy = PasswordPolicy.Validate(password);
if (!policy.IsValid)
{
    Console.Error.WriteLine(policy.Error);
    return 1;
}

if (!File.Exists(databasePath))
{
    Console.Error.WriteLine($"Datenbank nicht gefunden: {databasePath}");
    return 1;
}

using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
connection.Open();
using var command = connection.CreateCommand();
command.CommandText = """
    INSERT INTO DashboardUsers (LoginName, DisplayName, PasswordHash, Role, CreatedAt, UpdatedAt)
    VALUES ($login, $display, $hash, $role, datetime('now'), datetime('now'));
    """;
command.Parameters.AddWithValue("$login", login);
command.Parameters.AddWithValue("$display", displayName);
command.Parameters.AddWithValue("$hash", PasswordHasher.Hash(password));
command.Parameters.AddWithValue("$role", role);
try
{
    command.ExecuteNonQuery();
}
catch (SqliteException ex)
{
    Console.Error.WriteLine($"Benutzer konnte nicht angelegt werden: {ex.Message}");
    return 1;
}

Console.WriteLine($"Benutzer {login} ({role}) angelegt.");
return 0;
