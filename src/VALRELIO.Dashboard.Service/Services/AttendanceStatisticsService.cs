/*
 * Reads attendance data from the dashboard's SQLite database in read-only mode and builds two view
 * models: attendance percentages per class and per offering, and a history of day notes. Both
 * public methods read the current options and normalize the database path. They then do all their
 * work inside one DashboardDatabaseAccess.RunWithConfiguredIdentityAsync call, starting with a
 * check that the file exists. Statistics come only from AttendanceArchive, while the notes history
 * merges archived notes with AttendanceDayNotes and looks up names in Students and SchoolClasses.
 * Failures other than cancellation are logged and turned into empty view models with availability
 * flags cleared.
 */
using System.Data.Common;
using VALRELIO.Dashboard.Service.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using VALRELIO.Types;

namespace VALRELIO.Dashboard.Service.Services;

public sealed class AttendanceStatisticsService : IAttendanceStatisticsService
{
	private readonly IOptionsMonitor<DashboardOptions> _options;
	private readonly LicenseApiKeyService _licenseApiKeyService;
	private readonly ILogger<AttendanceStatisticsService> _logger;

	public AttendanceStatisticsService(
		IOptionsMonitor<DashboardOptions> options,
		LicenseApiKeyService licenseApiKeyService,
		ILogger<AttendanceStatisticsService> logger)
	{
		_options = options;
		_licenseApiKeyService = licenseApiKeyService;
		_logger = logger;
	}

	public async Task<AttendanceStatisticsViewModel> GetStatisticsAsync(DateTime from, DateTime to, CancellationToken cancellationToken)
	{
		// Options are read once per call through CurrentValue, so a changed DatabasePath applies
		// to the next request while a running one keeps the value it started with.
		DashboardOptions options = _options.CurrentValue;
		string databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

		try
		{
			return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
			{
				// The existence check runs inside the delegate, in the same
				// RunWithConfiguredIdentityAsync call as the queries. An empty path or an absent
				// file reports both the database and the archive as unavailable.
				if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
				{
					_logger.LogWarning("Statistik: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
					return Empty(from, to, databaseAvailable: false, archiveAvailable: false);
				}

				List<ArchiveRow>? rows = await LoadArchiveRowsAsync(databasePath, from, to, cancellationToken);
				// Null means the archive table was missing, which differs from an empty list. An
				// empty list means the archive exists but has no rows in range, so Build still
				// runs and returns zero totals with archiveAvailable true.
				if (rows is null)
				{
					// Archiv existiert noch nicht (älterer Desktop-Stand) – leere Statistik mit Hinweis.
					return Empty(from, to, databaseAvailable: true, archiveAvailable: false);
				}

				return Build(from, to, rows);
			});
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "Anwesenheitsstatistik konnte nicht geladen werden. DatabasePath={DatabasePath}", databasePath);
			return Empty(from, to, databaseAvailable: false, archiveAvailable: false);
		}
	}

	/// <summary>
	/// Returns null instead of an empty list when the query fails with SQLite's generic error code
	/// 1, which a missing AttendanceArchive table produces. Other SQLite errors reach the catch in
	/// GetStatisticsAsync.
	/// </summary>
	private async Task<List<ArchiveRow>?> LoadArchiveRowsAsync(
		string databasePath, DateTime from, DateTime to, CancellationToken cancellationToken)
	{
		var builder = new SqliteConnectionStringBuilder
		{
			DataSource = databasePath,
			Mode = SqliteOpenMode.ReadOnly
		};

		try
		{
			await using var connection = new SqliteConnection(builder.ToString());
			await connection.OpenAsync(cancellationToken);

			await using var command = connection.CreateCommand();
			// Date is compared as text, which matches calendar order because both sides use
			// zero-padded yyyy-MM-dd, so month 03 sorts before month 10. Rows with a negative
			// Status are left out of every count.
			command.CommandText = """
				SELECT Date, StudentId, SchoolClass, Offerings, Status
				FROM AttendanceArchive
				WHERE Date >= $from AND Date <= $to AND Status >= 0
				""";
			// The format drops the time of day, so both ends of the range are whole, inclusive
			// days.
			command.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd"));
			command.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd"));

			var rows = new List<ArchiveRow>();
			await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
			while (await reader.ReadAsync(cancellationToken))
			{
				// A NULL class becomes an empty string, which Build groups as "Ohne Klasse". A
				// NULL Offerings value stays null, and the row is then skipped in the offering
				// grouping.
				rows.Add(new ArchiveRow(
					reader.GetString(0),
					reader.GetInt32(1),
					reader.IsDBNull(2) ? "" : reader.GetString(2),
					reader.IsDBNull(3) ? null : reader.GetString(3),
					reader.GetInt32(4)));
			}

			return rows;
		}
		catch (SqliteException ex) when (ex.SqliteErrorCode == 1) // SQLITE_ERROR
		{
			_logger.LogInformation("Statistik: Tabelle AttendanceArchive existiert noch nicht (erster Archivlauf steht aus). ({Message})", ex.Message);
			return null;
		}
	}
	/// <summary>
	/// Unlike GetStatisticsAsync, a missing note table does not clear any flag here. Both note
	/// sources are optional, and the flag is true whenever the file opens and the Students query
	/// succeeds.
	/// </summary>
	public async Task<AttendanceNotesHistoryViewModel> GetNotesHistoryAsync(DateTime from, DateTime to,
			CancellationToken cancellationToken)
	{
		DashboardOptions options = _options.CurrentValue;
		string databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

		try
		{
			return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
			{
				if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
				{
					_logger.LogWarning("Bemerkungs-Historie: Datenbank nicht erreichbar. DatabasePath={DatabasePath}",
							databasePath);
					return new AttendanceNotesHistoryViewModel(
							GetSchoolName(), DateTime.Now, false, from, to, Array.Empty<AttendanceNoteHistoryRow>());
				}

				var builder = new SqliteConnectionStringBuilder
				{
					DataSource = databasePath,
					Mode = SqliteOpenMode.ReadOnly
				};

				await using var connection = new SqliteConnection(builder.ToString());
				await connection.OpenAsync(cancellationToken);
				var fromText = from.ToString("yyyy-MM-dd");
				var toText = to.ToString("yyyy-MM-dd");

				// Archiv zuerst, Tageszeilen danach (neuerer RecordedAt gewinnt, analog zur DB-Mischlogik).
				// Fehlende Tabellen (älterer Desktop-Stand) werden still übergangen.
				var rowsByKey = new Dictionary<(int StudentId, string Date), NoteHistoryRawRow>();
				// Archive rows go in first and day-note rows second. For the same student and
				// date, the entry from the second loop replaces the archive entry in the
				// dictionary.
				foreach (var row in await QueryArchiveNotesAsync(connection, fromText, toText, cancellationToken))
				{
					rowsByKey[(row.StudentId, row.Date)] = row;
				}

				foreach (var row in await QueryLiveNotesAsync(connection, fromText, toText, cancellationToken))
				{
					rowsByKey[(row.StudentId, row.Date)] = row;
				}

				// This query has no error handling of its own, so a missing Students table falls
				// through to the outer catch and the whole history comes back empty with the flag
				// false.
				Dictionary<int, (string Name, string Class)> namesById =
						await QueryStudentNamesAsync(connection, cancellationToken);

				// Sorted newest date first, then by name. A date that fails to parse becomes
				// DateTime.MinValue and ends up last.
				var rows = rowsByKey.Values
						.Select(row =>
						{
							// The class comes from the archive row if present, else from the known
							// student's current class, else "-". A student who is no longer found
							// shows a placeholder with the id.
							bool known = namesById.TryGetValue(row.StudentId, out var student);
							return new AttendanceNoteHistoryRow(
									ParseDate(row.Date),
									known ? student.Name : $"Unbekanntes Kind (#{row.StudentId})",
									!string.IsNullOrWhiteSpace(row.SchoolClass) ? row.SchoolClass : known ? student.Class : "-",
									row.Note,
									row.RecordedBy,
									FormatRecordedAt(row.RecordedAt));
						})
						.OrderByDescending(row => row.Date)
						.ThenBy(row => row.StudentName)
						.ToList();

				return new AttendanceNotesHistoryViewModel(GetSchoolName(), DateTime.Now, true, from, to, rows);
			});
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "Bemerkungs-Historie konnte nicht geladen werden. DatabasePath={DatabasePath}", databasePath);
			return new AttendanceNotesHistoryViewModel(
					GetSchoolName(), DateTime.Now, false, from, to, Array.Empty<AttendanceNoteHistoryRow>());
		}
	}

	private async Task<List<NoteHistoryRawRow>> QueryArchiveNotesAsync(
			SqliteConnection connection, string fromText, string toText, CancellationToken cancellationToken)
	{
		try
		{
			await using var command = connection.CreateCommand();
			// The WHERE clause drops NULL and empty notes, which is why column 3 is read below
			// without a NULL check.
			command.CommandText = """
				SELECT Date, StudentId, SchoolClass, Note, NoteRecordedBy, NoteRecordedAt
				FROM AttendanceArchive
				WHERE Note IS NOT NULL AND Note <> '' AND Date >= $from AND Date <= $to
				""";
			command.Parameters.AddWithValue("$from", fromText);
			command.Parameters.AddWithValue("$to", toText);

			var rows = new List<NoteHistoryRawRow>();
			await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
			while (await reader.ReadAsync(cancellationToken))
			{
				rows.Add(new NoteHistoryRawRow(
						reader.GetString(0),
						reader.GetInt32(1),
						reader.IsDBNull(2) ? null : reader.GetString(2),
						reader.GetString(3),
						reader.IsDBNull(4) ? "" : reader.GetString(4),
						reader.IsDBNull(5) ? null : reader.GetString(5)));
			}

			return rows;
		}
		catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
		{
			// An empty list on a missing table lets the merge continue with the other source
			// alone.
			return new List<NoteHistoryRawRow>();
		}
	}

	private async Task<List<NoteHistoryRawRow>> QueryLiveNotesAsync(
			SqliteConnection connection, string fromText, string toText, CancellationToken cancellationToken)
	{
		try
		{
			await using var command = connection.CreateCommand();
			command.CommandText = """
				SELECT Date, StudentId, Note, RecordedBy, RecordedAt
				FROM AttendanceDayNotes
				WHERE Date >= $from AND Date <= $to
				""";
			command.Parameters.AddWithValue("$from", fromText);
			command.Parameters.AddWithValue("$to", toText);

			var rows = new List<NoteHistoryRawRow>();
			await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
			while (await reader.ReadAsync(cancellationToken))
			{
				// The day-note table has no class column, so SchoolClass is null here and the
				// class falls back to the student lookup.
				rows.Add(new NoteHistoryRawRow(
						reader.GetString(0),
						reader.GetInt32(1),
						null,
						reader.GetString(2),
						reader.GetString(3),
						reader.IsDBNull(4) ? null : reader.GetString(4)));
			}

			return rows;
		}
		catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
		{
			return new List<NoteHistoryRawRow>();
		}
	}

	private static async Task<Dictionary<int, (string Name, string Class)>> QueryStudentNamesAsync(
			SqliteConnection connection, CancellationToken cancellationToken)
	{
		await using var command = connection.CreateCommand();
		command.CommandText = """
				SELECT s.Id, s.FirstName, s.LastName, c.Name
				FROM Students s
				LEFT JOIN SchoolClasses c ON c.Id = s.SchoolClassId
				""";

		var names = new Dictionary<int, (string Name, string Class)>();
		await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
		while (await reader.ReadAsync(cancellationToken))
		{
			string first = reader.IsDBNull(1) ? "" : reader.GetString(1);
			string last = reader.IsDBNull(2) ? "" : reader.GetString(2);
			// Trim removes the stray space when one name part is missing: an empty first name with
			// a last name gives just the last name. A student without a class maps to "-".
			names[reader.GetInt32(0)] = ((first + " " + last).Trim(), reader.IsDBNull(3) ? "-" : reader.GetString(3));
		}

		return names;
	}

	private static DateTime ParseDate(string text)
	{
		// An unparseable date becomes DateTime.MinValue instead of throwing.
		return DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out DateTime date)
				? date.Date
				: DateTime.MinValue;
	}

	private static string? FormatRecordedAt(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}

		// Parses with the invariant culture and rewrites the value as dd.MM.yyyy HH:mm. Text that
		// does not parse is shown as stored, and blank text gives null.
		return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out DateTime parsed)
				? parsed.ToString("dd.MM.yyyy HH:mm")
				: text;
	}
	private AttendanceStatisticsViewModel Build(DateTime from, DateTime to, List<ArchiveRow> rows)
	{
		// Each archive row counts exactly once in its class group, and blank classes share the
		// "Ohne Klasse" group.
		IReadOnlyList<AttendanceStatisticsGroupRow> classRows = BuildGroupRows(rows
				.Select(r => (Group: string.IsNullOrWhiteSpace(r.SchoolClass) ? "Ohne Klasse" : r.SchoolClass, Row: r)));

		// Angebote: jedes Kind-Tag-Tupel zählt dem jeweiligen Angebot zu.
		IReadOnlyList<AttendanceStatisticsGroupRow> offeringRows = BuildGroupRows(rows
				.Where(r => !string.IsNullOrWhiteSpace(r.Offerings))
				.SelectMany(r => r.Offerings!
						.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
						.Select(label => (Group: label, Row: r))));

		// TotalEntries counts each row once, while offering groups count a row once per label. A
		// row with Offerings "A\nB" adds one to the total and one each to groups A and B.
		int total = rows.Count;
		int present = rows.Count(r => IsPresent(r.Status));
		return new AttendanceStatisticsViewModel(
				GetSchoolName(),
				DateTime.Now,
				true,
				true,
				FromDate: from,
				ToDate: to,
				TotalEntries: total,
				RecordedDays: rows.Select(r => r.Date).Distinct().Count(),
				OverallPresentRate: Rate(present, total),
				ClassRows: classRows,
				OfferingRows: offeringRows);
	}

	private static IReadOnlyList<AttendanceStatisticsGroupRow> BuildGroupRows(
			IEnumerable<(string Group, ArchiveRow Row)> pairs)
	{
		// Each group's rate is present plus picked-up entries over all its entries. Statuses other
		// than those three still count in EntryCount but in none of the three counts. Groups are
		// sorted by name with the default string comparison.
		return pairs.GroupBy(p => p.Group)
				.Select(g =>
				{
					List<ArchiveRow> list = g.Select(p => p.Row).ToList();
					int present = list.Count(r => r.Status == (int)AttendanceStatus.PRESENT);
					int pickedUp = list.Count(r => r.Status == (int)AttendanceStatus.PICKED_UP);
					int absent = list.Count(r => r.Status == (int)AttendanceStatus.ABSENT);
					return new AttendanceStatisticsGroupRow(
							g.Key,
							RecordedDays: list.Select(r => r.Date).Distinct().Count(),
							EntryCount: list.Count,
							PresentCount: present,
							PickedUpCount: pickedUp,
							AbsentCount: absent,
							PresentRate: Rate(present + pickedUp, list.Count));
				})
				.OrderBy(r => r.GroupName)
				.ToList();
	}

	private static bool IsPresent(int status)
	{
		return status == (int)AttendanceStatus.PRESENT || status == (int)AttendanceStatus.PICKED_UP;
	}

	private static double Rate(int present, int total)
	{
		// For example, 7 present out of 9 gives 77.77…, rounded to 77.8. A total of zero returns 0
		// instead of dividing.
		return total == 0 ? 0 : Math.Round(present * 100.0 / total, 1);
	}

	private AttendanceStatisticsViewModel Empty(DateTime from, DateTime to, bool databaseAvailable, bool archiveAvailable)
	{
		return new AttendanceStatisticsViewModel(
				GetSchoolName(),
				DateTime.Now,
				databaseAvailable,
				archiveAvailable,
				FromDate: from,
				ToDate: to,
				TotalEntries: 0,
				RecordedDays: 0,
				OverallPresentRate: 0,
				ClassRows: Array.Empty<AttendanceStatisticsGroupRow>(),
				OfferingRows: Array.Empty<AttendanceStatisticsGroupRow>());
	}

	private string GetSchoolName()
	{
		// Uses the license owner when one is returned, otherwise a fixed fallback name.
		return _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner";
	}

	/// <summary>
	/// Date stays as yyyy-MM-dd text, so the RecordedDays counts compare these strings for
	/// distinctness.
	/// </summary>
	private sealed record ArchiveRow(string Date, int StudentId, string SchoolClass, string? Offerings, int Status);

	// Rohzeile für die Bemerkungs-Historie; SchoolClass ist nur im Archiv vorhanden (in der Tagestabelle nicht).
	private sealed record NoteHistoryRawRow(
			string Date,
			int StudentId,
			string? SchoolClass,
			string Note,
			string RecordedBy,
			string? RecordedAt);
}
