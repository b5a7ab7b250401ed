/*
 * Turns free-text time entries such as "14:00–15:30" into slot keys for a time grid. ParseStart
 * reads the first parsable time, SlotKey formats it as hh:mm, and UniqueSlotKeys groups entries
 * that share a key and orders the keys by start time.
 */
using System.Globalization;
using System.Linq;

namespace VALRELIO.Helpers;

/// <summary>Sortierung und Slotschlüssel für das Laufkarten-Zeitraster.</summary>
public static class LaufkarteTime
{
    private static readonly char[] TimeSeparators = { ' ', '\t', '–', '—', '-' };

    public static IReadOnlyList<string> UniqueSlotKeys(IEnumerable<string> times)
    {
        if (times == null)
            return Array.Empty<string>();

        // Equal starts occur only for unparsable entries, which all carry the 48-hour sentinel.
        // They end up last and are ordered alphabetically by the first entry's trimmed text.
        return times
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => new { Key = SlotKey(t), Start = ParseStart(t), Raw = t.Trim() })
            .GroupBy(x => x.Key)
            .Select(g => new
            {
                Key = g.Key,
                Sort = g.Min(x => x.Start),
                Label = g.First().Raw
            })
            .OrderBy(x => x.Sort)
            .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Key)
            .ToList();
    }

    public static string SlotKey(string? time)
    {
        var start = ParseStart(time);
        if (start < TimeSpan.FromHours(24))
            return start.ToString(@"hh\:mm");
        return (time ?? string.Empty).Trim();
    }

    public static TimeSpan ParseStart(string? time)
    {
        // 48 hours means "no start found": it fails the 24-hour check in SlotKey and sorts after
        // every real time.
        if (string.IsNullOrWhiteSpace(time))
            return TimeSpan.FromHours(48);

        foreach (var part in time.Split(TimeSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            // Invariant TimeSpan parsing reads a bare number as days, so "14" parses as 14 days
            // and SlotKey falls back to the raw text.
            if (TimeSpan.TryParse(part, CultureInfo.InvariantCulture, out var ts))
                return ts;
        }

        return TimeSpan.FromHours(48);
    }
}
