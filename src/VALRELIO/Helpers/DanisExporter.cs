/*
 * Builds the DaNiS CSV export: a semicolon-separated header line, then one line per Row, sorted by
 * last name, first name and foreign key. Each Row is flattened into fields in exactly the order of
 * Headers. A missing year grade is derived from the class name, the combined e-mail field is split
 * into two guardian columns through DanisEmailColumns, and dates are written as dd.MM.yyyy. Every
 * value passes through Escape, and BuildCsvBytes wraps the text as UTF-8 with a byte order mark.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VALRELIO.Helpers;

/// <summary>
/// Baut den DaNiS-kompatiblen CSV-Export (eine Zeile pro Schüler×Kurs).
/// </summary>
public static class DanisExporter
{
    public const string CsvFileName = "DaNiS_Export.csv";

    /// <summary>
    /// Column order is positional: the fields array in BuildCsv must list its 26 values in the same
    /// order, so adding or moving a column means changing both.
    /// </summary>
    public static readonly string[] Headers =
    {
        "SchülerFremdschlüssel", "Vorname", "Nachname", "Geburtstag", "Geburtsort", "mwd",
        "Klasse", "Jg-Stufe", "Kl1-LKürzel", "Kl1-LVorname", "Kl1-LNachname",
        "Kl2-LKürzel", "Kl2-LVorname", "Kl2-LNachname", "Eintritt",
        "KursFremdschlüssel", "Kursname", "FachKürzel", "FachName", "FachFremdschlüssel",
        "KurslehrerKürzel", "KurslehrerVorname", "KurslehrerNachname", "KursunterrichtArt",
        "Verantw1.EMail", "Verantw2.EMail"
    };

    /// <summary>
    /// Email holds the stored combined address field that is split into the Verantw1/Verantw2
    /// columns on export. A blank YearGrade is filled from ClassName.
    /// </summary>
    public sealed class Row
    {
        public string? ForeignKey { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public DateTime? BirthDate { get; set; }
        public string? BirthPlace { get; set; }
        public string? Gender { get; set; }
        public string? ClassName { get; set; }
        public string? YearGrade { get; set; }
        public string? ClassTeacher1Acronym { get; set; }
        public string? ClassTeacher1FirstName { get; set; }
        public string? ClassTeacher1LastName { get; set; }
        public string? ClassTeacher2Acronym { get; set; }
        public string? ClassTeacher2FirstName { get; set; }
        public string? ClassTeacher2LastName { get; set; }
        public DateTime? EntryDate { get; set; }
        public string? CourseForeignKey { get; set; }
        public string? CourseName { get; set; }
        public string? SubjectAcronym { get; set; }
        public string? SubjectName { get; set; }
        public string? SubjectForeignKey { get; set; }
        public string? CourseTeacherAcronym { get; set; }
        public string? CourseTeacherFirstName { get; set; }
        public string? CourseTeacherLastName { get; set; }
        public string? CourseType { get; set; }
        public string? Email { get; set; }
    }

    public static byte[] BuildCsvBytes(IEnumerable<Row> rows)
    {
        var csv = BuildCsv(rows);
        // Encoding.UTF8.GetBytes emits no byte order mark, so the preamble is copied in front by
        // hand.
        var utf8 = Encoding.UTF8.GetBytes(csv);
        var preamble = Encoding.UTF8.GetPreamble();
        var combined = new byte[preamble.Length + utf8.Length];
        Buffer.BlockCopy(preamble, 0, combined, 0, preamble.Length);
        Buffer.BlockCopy(utf8, 0, combined, preamble.Length, utf8.Length);
        return combined;
    }

    public static string BuildCsv(IEnumerable<Row> rows)
    {
        if (rows == null) throw new ArgumentNullException(nameof(rows));

        var sb = new StringBuilder();
        // The header names contain no separators or quotes, so Escape leaves them unchanged.
        // AppendLine uses Environment.NewLine, so line endings follow the platform.
        sb.AppendLine(string.Join(";", Headers.Select(Escape)));

        // Names are compared by the current culture ignoring case, so the order can differ with
        // the thread's culture. Null names sort as empty, that is, first. OrderBy is stable, so
        // rows with equal keys, such as one pupil's courses, keep their input order.
        foreach (var r in rows
                     .OrderBy(x => x.LastName ?? "", StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(x => x.FirstName ?? "", StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(x => x.ForeignKey ?? "", StringComparer.Ordinal))
        {
            var yearGrade = r.YearGrade;
            if (string.IsNullOrWhiteSpace(yearGrade))
                yearGrade = GuessYearGrade(r.ClassName);

            DanisEmailColumns.SplitForExport(r.Email, out var verantw1, out var verantw2);

            var fields = new[]
            {
                r.ForeignKey,
                r.FirstName,
                r.LastName,
                FormatDate(r.BirthDate),
                r.BirthPlace,
                r.Gender,
                r.ClassName,
                yearGrade,
                r.ClassTeacher1Acronym,
                r.ClassTeacher1FirstName,
                r.ClassTeacher1LastName,
                r.ClassTeacher2Acronym,
                r.ClassTeacher2FirstName,
                r.ClassTeacher2LastName,
                FormatDate(r.EntryDate),
                r.CourseForeignKey,
                r.CourseName,
                r.SubjectAcronym,
                r.SubjectName,
                r.SubjectForeignKey,
                r.CourseTeacherAcronym,
                r.CourseTeacherFirstName,
                r.CourseTeacherLastName,
                r.CourseType,
                verantw1,
                verantw2
            };

            sb.AppendLine(string.Join(";", fields.Select(Escape)));
        }

        return sb.ToString();
    }

    /// <summary>Jahrgang aus führender Klassennummer (z. B. "6a" → "6", "10b" → "10").</summary>
    public static string GuessYearGrade(string? className)
    {
        if (string.IsNullOrWhiteSpace(className))
            return "";

        // Takes at most the first two leading digits of the trimmed name: " 10b" gives "10", "123"
        // gives "12", and "a6" gives "".
        var match = Regex.Match(className.Trim(), @"^(\d{1,2})");
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>
    /// Zerlegt einen „Name Nachname“-Anzeigenamen in Vorname/Nachname (Kürzel als Fallback).
    /// Bei einem einzelnen Wort wird es als Nachname genommen.
    /// </summary>
    public static void SplitTeacherName(string? fullName, string? acronym, out string firstName, out string lastName)
    {
        firstName = "";
        lastName = "";

        // The acronym is used only when the full name is blank. For example, a null fullName with
        // acronym "ABC" gives first name "" and last name "ABC".
        var name = string.IsNullOrWhiteSpace(fullName) ? acronym : fullName;
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Splits on plain spaces only. With "A B C" the first word becomes the first name and "B
        // C" the last name, rejoined with single spaces.
        var parts = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
        {
            lastName = parts[0];
            return;
        }

        firstName = parts[0];
        lastName = string.Join(" ", parts.Skip(1));
    }

    private static string FormatDate(DateTime? date)
    {
        if (!date.HasValue) return "";
        // Invariant culture keeps the dots as separators whatever the current culture is.
        return date.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Only semicolons, quotes and line breaks force quoting; commas pass through because the
        // separator is a semicolon. Inner quotes are doubled, so a"b becomes "a""b".
        if (value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0)
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
