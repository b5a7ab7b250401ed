/*
 * Unit tests for static helpers and small model types that need no database: report figures,
 * entity error lookup, CSV export, wish planning, parent e-mail parsing, time and slot handling,
 * the emoji filter and theme palettes.
 */
using VALRELIO.Catalogs;
using VALRELIO.Config;
using VALRELIO.Entities;
using VALRELIO.Helpers;
using VALRELIO.Types;

namespace VALRELIO.Tests;

public class HelperTests
{
    [Fact]
    public void ReportCountsPresentClassesAndFullTimeDays()
    {
        var present = new SchoolClass { Id = 1, Name = "1a" };
        var absent = new SchoolClass { Id = 2, Name = "2b", Absent = true };
        var monday = new Offering { Id = 1, Acronym = "M1", Day = Day.MONDAY, OfferingType = OfferingType.LUNCH, FullDay = true };
        var tuesday = new Offering { Id = 2, Acronym = "M2", Day = Day.TUESDAY, OfferingType = OfferingType.LUNCH, FullDay = true };
        Student Child(SchoolClass c, bool special, params Offering[] offerings) => new()
        {
            FirstName = "K", LastName = "L", SchoolClass = c, NeedsSpecialEducation = special,
            Participations = offerings.Select(o => new Participation { Offering = o, OfferingId = o.Id }).ToList()
        };
        // Three students: two in the present class, one of them with two full-day lunch offerings
        // and special education, and one in the absent class.
        var students = new[] { Child(present, true, monday, tuesday), Child(present, false, monday), Child(absent, false, monday) };

        var report = new Report();
        report.Refresh(students, 25, 20, 12, 15, 2, 75);

        Assert.True(report.HasAbsentSchoolClasses);
        // The Monday total counts all three children, while the actual count leaves out the one in
        // the absent class.
        Assert.Equal(3, report.LunchTime[Report.STUDENT_COUNT].Mon);
        Assert.Equal(2, report.LunchTime[Report.ACTUAL_STUDENT_COUNT].Mon);
        Assert.Equal(1, report.LunchTime[Report.GROUP_COUNT].Mon);
        Assert.Equal(0, report.Groups[Report.STUDENT_COUNT].Mon);
        var twoDays = report.FulltimeStudentCount.Single(l => l.DaysInFulltime == 2);
        Assert.Equal(2, twoDays.FirstClassFulltime);
        Assert.Equal(0.4, twoDays.TeacherFactorCount);
        Assert.Equal(0.3, twoDays.TeacherFactorCountRes);
        var firstGrade = report.FulltimeClassOverview.Single(l => l.ClassName == "1. Klasse");
        Assert.Equal((1d, 2d, 3d), (firstGrade.OneDay, firstGrade.TwoDays, firstGrade.Total));
        Assert.Equal(3, report.FulltimeClassOverview.Single(l => l.IsTotalRow).Total);
    }

    [Fact]
    public void EntitiesAnswerARequestForEntityLevelErrors()
    {
        // A null property name asks for errors of the entity as a whole, and both types answer
        // with null.
        Assert.Null(new Student().GetErrors(null));
        Assert.Null(new StampedEntity().GetErrors(null));
    }

    private sealed class StampedEntity : VALRELIO.Entities.Alternative.BaseEntityDateTime { }

    [Fact]
    public void DanisCsvSortsGuessesGradeAndSplitsEmails()
    {
        var csv = DanisExporter.BuildCsv(new[]
        {
            new DanisExporter.Row { FirstName = "Zoe", LastName = "Zander", ClassName = "3b", Email = "a@x.de; b@y.de", BirthDate = new DateTime(2017, 5, 4) },
            new DanisExporter.Row { FirstName = "Anna", LastName = "Adam", ClassName = "1a", CourseName = "Chor; Theater" },
        });
        // A header plus one line per row; the second input row comes out first, so the rows are
        // sorted.
        var lines = csv.TrimEnd().Split(Environment.NewLine);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("SchülerFremdschlüssel;Vorname", lines[0]);
        Assert.Contains(";Anna;Adam;", lines[1]);
        // The grade 1 is taken from the class name 1a, and the course name containing a semicolon
        // is quoted.
        Assert.Contains(";1a;1;", lines[1]);
        Assert.Contains("\"Chor; Theater\"", lines[1]);
        Assert.Contains("04.05.2017", lines[2]);
        // The birth date is written day.month.year, and the two addresses of one field end up in
        // separate trailing columns.
        Assert.EndsWith(";a@x.de;b@y.de", lines[2]);
        // The first word becomes the first name and the rest the last name.
        DanisExporter.SplitTeacherName("Eva Maria Berg", "EB", out var first, out var last);
        Assert.Equal(("Eva", "Maria Berg"), (first, last));
    }

    [Fact]
    public void WishPlannerBuildsWeekAndClassifies()
    {
        var byId = new Dictionary<int, OfferingWishInfo>
        {
            [1] = new(1, "FB", "Fußball", Day.MONDAY, OfferingType.AG, 10),
            [2] = new(2, "CH", "Chor", Day.MONDAY, OfferingType.AG, null),
            [3] = new(3, "KU", "Kunst", Day.TUESDAY, OfferingType.AG, 5),
        };
        // The unknown id 99 is passed over without error; the week has five entries, with Monday
        // holding the first and second wish and Tuesday the other first wish.
        var week = OfferingWishPlanner.BuildWeek(new[] { 1, 3 }, new[] { 2 }, new[] { 99 }, byId);
        Assert.Equal(5, week.Count);
        Assert.Equal("FB – Fußball", week[0].First.Label);
        Assert.Equal("CH – Chor", week[0].Second.Label);
        Assert.Equal("KU – Kunst", week[1].First.Label);

        // With offering 1 as first wish and 2 as second, the result is a second-wish relation that
        // still reports offering 1 as the first wish.
        var classification = OfferingWishPlanner.Classify(new[] { 1 }, new[] { 2 }, Array.Empty<int>(), byId, 2);
        Assert.Equal(OfferingWishRelation.SecondWish, classification.Relation);
        Assert.Equal(1, classification.FirstOffering!.Id);
        // Over capacity is marked as overbooked and a null limit as unbounded; reaching the limit
        // exactly already counts as full.
        Assert.Equal("11 von 10 (überbucht)", OfferingWishPlanner.FormatOccupancy(11, 10));
        Assert.Equal("3 (unbegrenzt)", OfferingWishPlanner.FormatOccupancy(3, null));
        Assert.True(OfferingWishPlanner.IsAtOrOverCapacity(10, 10));
        Assert.Contains("(2. Wunsch) statt in die FB", OfferingWishPlanner.BuildMoveMessage("Mia", "Montag", "CH", 2, "FB", 3, null, true));
    }

    [Fact]
    public void ParentEmailsAreParsedDedupedAndValidated()
    {
        // Semicolons and commas both separate, spaces are trimmed, and a repeat differing only in
        // case is dropped, keeping the first spelling.
        Assert.Equal(new[] { "a@x.de", "b@y.de" }, ParentEmailHelper.Parse("a@x.de; b@y.de,A@X.de"));
        // The word after a space is not part of the first address; ParseValid drops it, while
        // AreAllValid fails because of it.
        Assert.Equal("a@x.de", ParentEmailHelper.Primary(" a@x.de kaputt"));
        Assert.Equal(new[] { "a@x.de" }, ParentEmailHelper.ParseValid("a@x.de kaputt"));
        Assert.False(ParentEmailHelper.AreAllValid("a@x.de kaputt"));
        Assert.False(ParentEmailHelper.HasAnyValid(""));
        // Join trims, drops blanks and case-only repeats, and joins with a semicolon and a space.
        Assert.Equal("a@x.de; b@y.de", ParentEmailHelper.Join(new[] { " a@x.de", "A@x.de", "b@y.de", "" }));
    }

    [Fact]
    public void TimesAreConvertedAndSlotted()
    {
        // Noon UTC is 13:00 in winter and 14:00 in summer, so the conversion follows German
        // daylight saving time; null stays null.
        Assert.Equal(new DateTime(2026, 1, 15, 13, 0, 0), GermanTime.FromUtc(new DateTime(2026, 1, 15, 12, 0, 0)));
        Assert.Equal(new DateTime(2026, 7, 15, 14, 0, 0), GermanTime.FromUtc(new DateTime(2026, 7, 15, 12, 0, 0)));
        Assert.Null(GermanTime.FromUtc((DateTime?)null));
        // A slot key is the start time with a two-digit hour; text that is not a time is trimmed
        // and kept.
        Assert.Equal("08:05", LaufkarteTime.SlotKey("8:05 – 9:00"));
        Assert.Equal("offen", LaufkarteTime.SlotKey(" offen "));
        // Keys are deduplicated after normalizing, blanks are dropped, and the result comes out
        // sorted.
        Assert.Equal(new[] { "08:05", "13:00", "offen" }, LaufkarteTime.UniqueSlotKeys(new[] { "13:00-14:00", "offen", "8:05", "08:05 - 9:00", " " }));
    }

    [Fact]
    public void EmojiFilterMatchesKeywordsAndGroups()
    {
        // A blank filter returns the Groups instance itself, not a copy.
        Assert.Same(AdHocOfferingEmojiCatalog.Groups, AdHocOfferingEmojiCatalog.Filter("  "));
        var ball = AdHocOfferingEmojiCatalog.Filter("fussball");
        Assert.Contains(ball.SelectMany(g => g.Items), e => e.Symbol == "⚽");
        // A match on a group name returns that group with all of its items.
        var group = AdHocOfferingEmojiCatalog.Filter("spiele");
        Assert.Contains(group, g => g.Name == "Spiele & Denken" && g.Items.Count == AdHocOfferingEmojiCatalog.Groups.Single(x => x.Name == g.Name).Items.Count);
        Assert.Empty(AdHocOfferingEmojiCatalog.Filter("xyzxyz"));
    }

    [Fact]
    public void EveryThemeHasAPaletteAndUnknownFallsBack()
    {
        Assert.All(Enum.GetValues<AppTheme>(), t => Assert.False(string.IsNullOrEmpty(ThemeDefinitions.GetPalette(t).PrimaryColor)));
        // An undefined theme value falls back to the OceanBlue palette.
        Assert.Equal(ThemeDefinitions.Themes[AppTheme.OceanBlue], ThemeDefinitions.GetPalette((AppTheme)999));
        Assert.Equal(ThemeDefinitions.Themes.Count, ThemeDefinitions.GetAllThemes().Count);
    }
}
