/*
 * Compares a child's stored first, second and third wish ids with the known offerings, without
 * database access. For each weekday Monday to Friday, BuildWeek resolves the first id of each rank
 * that belongs to an AG on that day. Classify tells which rank a target offering holds and which
 * AGs the child wished for on the target's weekday. The small view classes carry these results,
 * and FormatOccupancy and BuildMoveMessage produce the German texts shown when a child is moved to
 * another offering.
 */
using VALRELIO.Types;

namespace VALRELIO.Helpers;

/// <summary>Minimal offering data for wish-week comparison (DB-free).</summary>
public sealed class OfferingWishInfo
{
    public OfferingWishInfo(int id, string? acronym, string? name, Day day, OfferingType type, int? maxParticipants)
    {
        Id = id;
        Acronym = acronym ?? "";
        Name = name ?? "";
        Day = day;
        Type = type;
        MaxParticipants = maxParticipants;
    }

    public int Id { get; }
    public string Acronym { get; }
    public string Name { get; }
    public Day Day { get; }
    public OfferingType Type { get; }
    public int? MaxParticipants { get; }

    /// <summary>
    /// Shows the acronym alone when there is no name, otherwise "Acronym – Name".
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Name) ? Acronym : $"{Acronym} – {Name}";
}

/// <summary>One weekday slot: a preference value that may no longer resolve to an offering.</summary>
public sealed class OfferingWishSlot
{
    public OfferingWishSlot(OfferingWishInfo? offering, bool missing)
    {
        Offering = offering;
        Missing = missing;
        // Missing takes precedence over the offering, and a slot that is not missing but has no
        // offering shows a dash.
        Label = missing
            ? "nicht mehr vorhanden"
            : offering?.Display ?? "—";
    }

    public OfferingWishInfo? Offering { get; }
    public bool Missing { get; }
    public string Label { get; }
}

/// <summary>One Monday–Friday row in the child wish-week view.</summary>
public sealed class OfferingWishDayView
{
    public OfferingWishDayView(Day day, OfferingWishSlot first, OfferingWishSlot second, OfferingWishSlot third)
    {
        Day = day;
        DayName = OfferingWishPlanner.DayName(day);
        First = first;
        Second = second;
        Third = third;
    }

    public Day Day { get; }
    public string DayName { get; }
    public OfferingWishSlot First { get; }
    public OfferingWishSlot Second { get; }
    public OfferingWishSlot Third { get; }
}

/// <summary>How a target offering relates to a child's wish week.</summary>
public sealed class OfferingWishClassification
{
    public OfferingWishRelation Relation { get; init; }
    public OfferingWishInfo? FirstOffering { get; init; }
    public OfferingWishInfo? SecondOffering { get; init; }
    public OfferingWishInfo? ThirdOffering { get; init; }
}

/// <summary>Pure wish-week logic.</summary>
public static class OfferingWishPlanner
{
    /// <summary>
    /// Fixes both the number and the order of the rows that BuildWeek returns.
    /// </summary>
    public static readonly Day[] WeekDays =
    {
        Day.MONDAY, Day.TUESDAY, Day.WEDNESDAY, Day.THURSDAY, Day.FRIDAY
    };

    public static string DayName(Day day)
    {
        switch (day)
        {
            case Day.MONDAY:
                return "Montag";
            case Day.TUESDAY:
                return "Dienstag";
            case Day.WEDNESDAY:
                return "Mittwoch";
            case Day.THURSDAY:
                return "Donnerstag";
            case Day.FRIDAY:
                return "Freitag";
            default:
                // Days outside Monday to Friday fall back to the enum name.
                return day.ToString();
        }
    }

    /// <summary>
    /// Builds Monday–Friday rows from stored wish ids.
    /// An id counts as a wish only if an AG exists for that id and weekday.
    /// </summary>
    public static IReadOnlyList<OfferingWishDayView> BuildWeek(
        IEnumerable<int> firstIds,
        IEnumerable<int> secondIds,
        IEnumerable<int> thirdIds,
        IReadOnlyDictionary<int, OfferingWishInfo> byId)
    {
        if (byId == null)
            throw new ArgumentNullException(nameof(byId));

        // Ids are cleaned before lookup: a null list becomes empty, and zero or negative ids and
        // duplicates are dropped.
        var first = ToList(firstIds);
        var second = ToList(secondIds);
        var third = ToList(thirdIds);

        var rows = new OfferingWishDayView[WeekDays.Length];
        for (var i = 0; i < WeekDays.Length; i++)
        {
            var day = WeekDays[i];
            // For example, first ids [7, 12], with 7 a Monday AG and 12 a Wednesday AG, fill the
            // first slot on Monday and Wednesday, while Tuesday's first slot has no offering and
            // shows "—". Ids absent from byId are skipped silently.
            rows[i] = new OfferingWishDayView(
                day,
                SlotOnDay(first, day, byId),
                SlotOnDay(second, day, byId),
                SlotOnDay(third, day, byId));
        }

        return rows;
    }

    /// <summary>
    /// Classifies a target offering against stored wishes.
    /// The relation is found across all stored ids; the resolved offerings require type AG and the target's day.
    /// </summary>
    public static OfferingWishClassification Classify(
        IEnumerable<int> firstIds,
        IEnumerable<int> secondIds,
        IEnumerable<int> thirdIds,
        IReadOnlyDictionary<int, OfferingWishInfo> byId,
        int targetOfferingId)
    {
        // An unknown target or a null dictionary yields None with no offerings, instead of
        // throwing as BuildWeek does.
        if (byId == null || !byId.TryGetValue(targetOfferingId, out var target))
        {
            return new OfferingWishClassification { Relation = OfferingWishRelation.None };
        }

        var first = ToList(firstIds);
        var second = ToList(secondIds);
        var third = ToList(thirdIds);

        var relation = OfferingWishRelation.None;
        // Ranks are checked in order, so an id stored in several lists counts as the highest rank.
        // Unlike the offerings looked up below, the relation ignores type and day.
        if (first.Contains(targetOfferingId))
            relation = OfferingWishRelation.FirstWish;
        else if (second.Contains(targetOfferingId))
            relation = OfferingWishRelation.SecondWish;
        else if (third.Contains(targetOfferingId))
            relation = OfferingWishRelation.ThirdWish;

        return new OfferingWishClassification
        {
            Relation = relation,
            FirstOffering = FindOfferingOnDay(first, target.Day, byId),
            SecondOffering = FindOfferingOnDay(second, target.Day, byId),
            ThirdOffering = FindOfferingOnDay(third, target.Day, byId)
        };
    }

    public static string FormatOccupancy(int current, int? max)
    {
        // A missing or non-positive maximum means no limit, so (3, null) gives "3 (unbegrenzt)".
        if (!max.HasValue || max.Value <= 0)
            return $"{current} (unbegrenzt)";

        // (4, 5) gives "4 von 5", (5, 5) gives "5 von 5 (voll)", and (6, 5) gives "6 von 5
        // (überbucht)".
        var suffix = current > max.Value ? " (überbucht)" : (current >= max.Value ? " (voll)" : "");
        return $"{current} von {max.Value}{suffix}";
    }

    /// <summary>True when the projected list count is at or above a positive capacity.</summary>
    public static bool IsAtOrOverCapacity(int current, int? max) =>
        max.HasValue && max.Value > 0 && current >= max.Value;

    public static string BuildMoveMessage(
        string childName,
        string dayName,
        string targetDisplay,
        int wishRank,
        string fromDisplay,
        int targetCountAfter,
        int? targetMax,
        bool notYetImported)
    {
        // Ranks 2 and 3 are named; rank 1 and any other value read as the chosen offering.
        var verb = wishRank is 2 or 3
            ? $"{wishRank}. Wunsch"
            : "gewähltes Angebot";

        var fromPart = string.IsNullOrWhiteSpace(fromDisplay)
            ? ""
            : " statt in die " + fromDisplay;

        // The day name is lowercased and given an "s", so "Dienstag" becomes "dienstags". dayName
        // must not be null.
        var msg = $"{childName} kommt {dayName.ToLowerInvariant()}s in die {targetDisplay} ({verb}){fromPart}. " +
                  $"In der Kinderliste wird nur dieser {dayName} geändert.";

        // targetCountAfter is the count after the move, so a move that fills the group reports
        // "(voll)".
        msg += " Die Zielgruppe hat danach " + FormatOccupancy(targetCountAfter, targetMax) + ".";

        if (notYetImported)
        {
            msg += " Das Kind ist an diesem Tag noch nicht importiert. Ein späterer Import der Elternwahl würde den Tag wieder auf den 1. Wunsch setzen.";
        }

        return msg;
    }

    private static OfferingWishSlot SlotOnDay(
        List<int> ids,
        Day day,
        IReadOnlyDictionary<int, OfferingWishInfo> byId)
    {
        // Slots built here are never marked missing; a rank that cannot be resolved produces an
        // empty slot.
        return new OfferingWishSlot(FindOfferingOnDay(ids, day, byId), missing: false);
    }

    private static OfferingWishInfo? FindOfferingOnDay(
        List<int> ids,
        Day day,
        IReadOnlyDictionary<int, OfferingWishInfo> byId)
    {
        // List order decides: the first id whose offering is an AG on the given day wins, and the
        // result is null when none matches.
        foreach (var id in ids)
        {
            if (byId.TryGetValue(id, out var info)
                && info.Type == OfferingType.AG
                && info.Day == day)
            {
                return info;
            }
        }

        return null;
    }

    private static List<int> ToList(IEnumerable<int>? ids)
    {
        return ids == null
            ? new List<int>()
            : ids.Where(id => id > 0).Distinct().ToList();
    }
}
