/*
 * Builds the figures of a staffing report from a list of students. For each of four offering types
 * it makes a per-weekday block of weighted child counts, group counts and factors. For full-day
 * attendance it breaks students down by their number of full days per week, and by grade and
 * class. Refresh is the single entry point: it filters the students once, then fills every
 * collection in turn, and later tables read rows that earlier steps produced, so the order of
 * steps inside Refresh matters. In every weighted figure a student flagged as needing special
 * education counts with a caller-supplied weight instead of 1, while the "angemeldet" figures stay
 * plain head counts. Every collection is cleared and refilled on each call, so bound views see the
 * new rows replace the old ones.
 */
using VALRELIO.Entities;
using VALRELIO.Types;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VALRELIO.Entities;

public class Report
{
    /// <summary>
    /// Row positions inside each collection that Calculate fills: group count, factor, weighted
    /// children and registered children, in that order; views can pick a row by these values.
    /// </summary>
    public static readonly int GROUP_COUNT = 0;
    public static readonly int FACTOR = 1;
    public static readonly int STUDENT_COUNT = 2;
    public static readonly int ACTUAL_STUDENT_COUNT = 3;

    /// <summary>
    /// Per-weekday rows for the lunch offering type, laid out by the index constants above; Groups,
    /// LearnTime and AgGroups use the same four-row layout for their own offering types.
    /// </summary>
    public ObservableCollection<ReportLine> LunchTime { get; set; } = new();
    public ObservableCollection<ReportLine> Groups { get; set; } = new();
    public ObservableCollection<ReportLine> LearnTime { get; set; } = new();
    public ObservableCollection<ReportLine> AgGroups { get; set; } = new();
    /// <summary>
    /// Five rows, one per number of full days from 5 down to 1, each holding weighted counts per
    /// grade plus overall counts and teacher factors.
    /// </summary>
    public ObservableCollection<FullTimeOverviewReportLine> FulltimeStudentCount { get; set; } = new();
    /// <summary>
    /// Four grade rows followed by a total row, transposed from FulltimeStudentCount.
    /// </summary>
    public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverview { get; set; } = new();
    /// <summary>
    /// Each grade row is followed by the rows of its classes, and a total row comes last.
    /// </summary>
    public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverviewDetailed { get; set; } = new();

    /// <summary>
    /// Set by Refresh when any incoming student belongs to an absent class, before those students
    /// are dropped, so a view can show that the figures leave them out.
    /// </summary>
    public bool HasAbsentSchoolClasses { get; set; } = false; 
    public Report()
    {
    }

    /// <summary>
    /// Recomputes every collection from the given students. Each key divides a weighted weekday
    /// count in Calculate, factorSpecialEducation is the weight of a student needing special
    /// education, and keyTeacherFactor is a percentage applied to the teacher factor counts.
    /// </summary>
    public void Refresh(IEnumerable<Student> students, double keyLunch, double keyGroup, double keyLearnTime, double keyAg, int factorSpecialEducation, double keyTeacherFactor)
    {
        // Materialized once because the list is enumerated many times below.
        var studentsToUse = students.ToList();
        
        // Filter out students in absent classes for all calculations
        HasAbsentSchoolClasses = studentsToUse.Select(s => s.SchoolClass).Any(sc => sc != null && sc.Absent);
        // Students without a class are dropped as well, which lets every later query read
        // s.SchoolClass.Name without a null check.
        studentsToUse = studentsToUse.Where(s => s.SchoolClass != null && !s.SchoolClass.Absent).ToList();
        
        // Each call clears and rebuilds one collection for one offering type; the four calls do
        // not depend on each other.
        Calculate(LunchTime, OfferingType.LUNCH, keyLunch, studentsToUse, factorSpecialEducation);
        Calculate(Groups, OfferingType.GROUP_UNTIL_13, keyGroup, studentsToUse, factorSpecialEducation);
        Calculate(LearnTime, OfferingType.LEARN_TIME, keyLearnTime, studentsToUse, factorSpecialEducation);
        Calculate(AgGroups, OfferingType.AG, keyAg, studentsToUse, factorSpecialEducation);
        
        FulltimeStudentCount.Clear();
        
        // Counts students whose full-day participations fall on exactly five distinct days;
        // several full-day participations on the same day count once. Grade columns match the
        // first character of the class name, so a class whose name starts with anything else shows
        // up only in StudentCount and ActualStudentCount. Students with no full-day participation
        // appear in none of the five rows.
        FulltimeStudentCount.Add(new FullTimeOverviewReportLine
        {
            DaysInFulltime = 5,
            FirstClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("1") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 5).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            SecondClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("2") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 5).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ThirdClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("3") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 5).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ForthClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("4") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 5).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            StudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 5).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1), 
            ActualStudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 5).Count()
        });
        
        // Same rule for exactly four distinct full days; the five rows never share a student,
        // because each student has a single distinct-day count.
        FulltimeStudentCount.Add(new FullTimeOverviewReportLine
        {
            DaysInFulltime = 4,
            FirstClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("1") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 4).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            SecondClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("2") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 4).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ThirdClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("3") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 4).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ForthClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("4") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 4).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            StudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 4).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1), 
            ActualStudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 4).Count(),
        });
        
        FulltimeStudentCount.Add(new FullTimeOverviewReportLine
        {
            DaysInFulltime = 3,
            FirstClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("1") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 3).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            SecondClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("2") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 3).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ThirdClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("3") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 3).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ForthClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("4") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 3).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            StudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 3).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1), 
            ActualStudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 3).Count()
        });
        
        FulltimeStudentCount.Add(new FullTimeOverviewReportLine
        {
            DaysInFulltime = 2,
            FirstClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("1") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 2).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            SecondClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("2") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 2).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ThirdClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("3") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 2).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ForthClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("4") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 2).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            StudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 2).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1), 
            ActualStudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 2).Count()
        });
        
        FulltimeStudentCount.Add(new FullTimeOverviewReportLine
        {
            DaysInFulltime = 1,
            FirstClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("1") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 1).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            SecondClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("2") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 1).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ThirdClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("3") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 1).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            ForthClassFulltime = studentsToUse.Where(s => s.SchoolClass.Name.StartsWith("4") && s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 1).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1),
            StudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 1).Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1), 
            ActualStudentCount = studentsToUse.Where(s => s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == 1).Count()
        });
        
        // Runs only after all five rows exist, since each line needs its own StudentCount.
        foreach (var line in FulltimeStudentCount)
        {
            
            // Days divided by ten, times the weighted count: 4 days and a StudentCount of 12 give
            // 0.4 × 12 = 4.8, rounded to two decimals with midpoints away from zero.
            line.TeacherFactorCount = Math.Round(line.DaysInFulltime  / 10d * line.StudentCount, 2, MidpointRounding.AwayFromZero);
            // Applies keyTeacherFactor as a percent of the already rounded value: with 4.8 and a
            // key of 50, 4.8 × 0.5 = 2.4.
            line.TeacherFactorCountRes = Math.Round(line.TeacherFactorCount * (keyTeacherFactor / 100), 2, MidpointRounding.AwayFromZero);
        }

        FulltimeClassOverview.Clear();

        // Labels for the four grade rows; a label's position in this array is the grade index used
        // by the switch below.
        var gradeLevels = new[] { "1. Klasse", "2. Klasse", "3. Klasse", "4. Klasse" };

        // Transposes FulltimeStudentCount: its rows are day counts with grade columns, while these
        // rows are grades with day-count columns.
        for (int grade = 0; grade < gradeLevels.Length; grade++)
        {
            var gradeGroup = new FullTimeClassOverviewReportLine
            {
                ClassName = gradeLevels[grade],
                IsGradeLevel = true,
                IsTotalRow = false
            };

            foreach (var daysInFulltime in FulltimeStudentCount)
            {
                double count = 0;

                // Picks the grade column of the current day-count row; grade 0 is the first class.
                switch (grade)
                {
                    case 0: count = daysInFulltime.FirstClassFulltime; break;
                    case 1: count = daysInFulltime.SecondClassFulltime; break;
                    case 2: count = daysInFulltime.ThirdClassFulltime; break;
                    case 3: count = daysInFulltime.ForthClassFulltime; break;
                }

                // Puts the count into the column for that row's number of full days; since rows
                // exist for 1 to 5 days, all five columns get set.
                switch (daysInFulltime.DaysInFulltime)
                {
                    case 1: gradeGroup.OneDay = count; break;
                    case 2: gradeGroup.TwoDays = count; break;
                    case 3: gradeGroup.ThreeDays = count; break;
                    case 4: gradeGroup.FourDays = count; break;
                    case 5: gradeGroup.FiveDays = count; break;
                }
            }

            // Weighted students of one grade over all day counts, which equals that grade's column
            // sum in FulltimeStudentCount.
            gradeGroup.Total = gradeGroup.OneDay + gradeGroup.TwoDays + gradeGroup.ThreeDays + gradeGroup.FourDays + gradeGroup.FiveDays;
            FulltimeClassOverview.Add(gradeGroup);
        }

        // Add total row
        var totalRow = new FullTimeClassOverviewReportLine
        {
            ClassName = "Gesamt",
            IsGradeLevel = false,
            IsTotalRow = true,
            OneDay = FulltimeClassOverview.Sum(x => x.OneDay),
            TwoDays = FulltimeClassOverview.Sum(x => x.TwoDays),
            ThreeDays = FulltimeClassOverview.Sum(x => x.ThreeDays),
            FourDays = FulltimeClassOverview.Sum(x => x.FourDays),
            FiveDays = FulltimeClassOverview.Sum(x => x.FiveDays),
        };
        // The column sums above run before the total row is added, while the collection still
        // holds only the four grade rows, so no value is counted twice.
        totalRow.Total = totalRow.OneDay + totalRow.TwoDays + totalRow.ThreeDays + totalRow.FourDays + totalRow.FiveDays;
        FulltimeClassOverview.Add(totalRow);

        FulltimeClassOverviewDetailed.Clear();
        // Called after the clear because the method only appends rows.
        CalculateDetailedClassOverview(studentsToUse, factorSpecialEducation);
    }

    /// <summary>
    /// Fills one collection with four rows for one offering type. A student counts on a weekday
    /// when at least one participation on that day has the given offering type, however many such
    /// participations there are.
    /// </summary>
    private void Calculate(ObservableCollection<ReportLine> collection, OfferingType offeringType, double key, IEnumerable<Student> students, int factorSpecialEducation)
    {
        collection.Clear();
        // Four placeholders create positions 0 to 3 for the indexer to write to; setting an index
        // that does not exist in an ObservableCollection throws ArgumentOutOfRangeException.
        collection.Add(null);
        collection.Add(null);
        collection.Add(null);
        collection.Add(null);
        // Written first because the group and factor rows divide its values. A special-education
        // student adds factorSpecialEducation: three students with one of them flagged and a
        // factor of 2 give 1 + 1 + 2 = 4.
        collection[STUDENT_COUNT] = new ReportLine()
        {
            Description = "Kinder (rechnerisch)",
            Mon = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.MONDAY && p.Offering.OfferingType == offeringType)).Select(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1).Sum(), 
            Tue = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.TUESDAY && p.Offering.OfferingType == offeringType)).Select(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1).Sum(), 
            Wed = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.WEDNESDAY && p.Offering.OfferingType == offeringType)).Select(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1).Sum(), 
            Thu = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.THURSDAY && p.Offering.OfferingType == offeringType)).Select(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1).Sum(), 
            Fri = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.FRIDAY && p.Offering.OfferingType == offeringType)).Select(s => s.NeedsSpecialEducation ? factorSpecialEducation : 1).Sum(), 
        };
        // Weighted count divided by key, rounded to a whole number with midpoints away from zero.
        // A nonzero count that rounds to 0 is raised to 1, so any day with children has at least
        // one group. With key 25: 10 gives 0.4, shown as 1; 38 gives 1.52, shown as 2; 0 stays 0.
        collection[GROUP_COUNT] = new ReportLine()
        {
            Description = "Gruppen",
            Mon = Math.Round(collection[STUDENT_COUNT].Mon / key, MidpointRounding.AwayFromZero) == 0 && collection[STUDENT_COUNT].Mon != 0 ? 1 : Math.Round(collection[STUDENT_COUNT].Mon / key, MidpointRounding.AwayFromZero),
            Tue = Math.Round(collection[STUDENT_COUNT].Tue / key, MidpointRounding.AwayFromZero) == 0 && collection[STUDENT_COUNT].Tue != 0 ? 1 : Math.Round(collection[STUDENT_COUNT].Tue / key, MidpointRounding.AwayFromZero),
            Wed = Math.Round(collection[STUDENT_COUNT].Wed / key, MidpointRounding.AwayFromZero) == 0 && collection[STUDENT_COUNT].Wed != 0 ? 1 : Math.Round(collection[STUDENT_COUNT].Wed / key, MidpointRounding.AwayFromZero),
            Thu = Math.Round(collection[STUDENT_COUNT].Thu / key, MidpointRounding.AwayFromZero) == 0 && collection[STUDENT_COUNT].Thu != 0 ? 1 : Math.Round(collection[STUDENT_COUNT].Thu / key, MidpointRounding.AwayFromZero),
            Fri = Math.Round(collection[STUDENT_COUNT].Fri / key, MidpointRounding.AwayFromZero) == 0 && collection[STUDENT_COUNT].Fri != 0 ? 1 : Math.Round(collection[STUDENT_COUNT].Fri / key, MidpointRounding.AwayFromZero)
        };
        // Keeps the unrounded ratio to two decimals, with the key shown in the description. This
        // Math.Round overload uses the default to-even rule, unlike the group row, so a ratio of
        // exactly 0.125 becomes 0.12.
        collection[FACTOR] = new ReportLine()
        {
            Description = $"Faktor ({key})",
            Mon = Math.Round(collection[STUDENT_COUNT].Mon / key, 2),
            Tue = Math.Round(collection[STUDENT_COUNT].Tue / key, 2),
            Wed = Math.Round(collection[STUDENT_COUNT].Wed / key, 2),
            Thu = Math.Round(collection[STUDENT_COUNT].Thu / key, 2),
            Fri = Math.Round(collection[STUDENT_COUNT].Fri / key, 2)
        };
        // Plain head count with the same weekday filter as the weighted row, so special-education
        // weighting does not apply here.
        collection[ACTUAL_STUDENT_COUNT] = new ReportLine()
        {
            Description = "Kinder (angemeldet)",
            Mon = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.MONDAY && p.Offering.OfferingType == offeringType)).Count(), 
            Tue = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.TUESDAY && p.Offering.OfferingType == offeringType)).Count(), 
            Wed = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.WEDNESDAY && p.Offering.OfferingType == offeringType)).Count(), 
            Thu = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.THURSDAY && p.Offering.OfferingType == offeringType)).Count(), 
            Fri = students.Where(s => s.Participations.Any(p => p.Offering.Day == Day.FRIDAY && p.Offering.OfferingType == offeringType)).Count()
        };
    }

    /// <summary>
    /// Builds one grade row per leading character of the class names, each followed by one row per
    /// class of that grade, then a total row. Unlike the fixed four grades of
    /// FulltimeClassOverview, any leading character forms a grade here, taken in key order.
    /// </summary>
    private void CalculateDetailedClassOverview(IEnumerable<Student> students, int factorSpecialEducation)
    {
        var studentList = students.ToList();

        // Groups students by the first character of the class name; empty names are excluded
        // because Name[0] would throw on them.
        foreach (var gradeGroup in studentList.Where(s => s.SchoolClass != null && !string.IsNullOrEmpty(s.SchoolClass.Name))
                                                .GroupBy(s => s.SchoolClass.Name[0])
                                                .OrderBy(g => g.Key)
                                                .ToList())
        {
            // Class names that share the grade's leading character, each listed once and sorted by
            // name.
            var classesInGrade = studentList.Where(s => s.SchoolClass != null && s.SchoolClass.Name.StartsWith(gradeGroup.Key.ToString()))
                                            .Select(s => s.SchoolClass.Name)
                                            .Distinct()
                                            .OrderBy(name => name)
                                            .ToList();

            if (!classesInGrade.Any())
                continue;

            // The label is built from the leading character, so a class named "3b" lands under "3.
            // Klasse".
            var gradeLevelSummary = new FullTimeClassOverviewReportLine
            {
                ClassName = $"{gradeGroup.Key}. Klasse",
                IsGradeLevel = true,
                IsTotalRow = false
            };

            // The grade summary is counted over all students of the grade, not by adding up the
            // class rows. For each day count from 1 to 5 it sums the weighted students with
            // exactly that many distinct full days.
            for (int days = 1; days <= 5; days++)
            {
                int count = studentList.Where(s => s.SchoolClass != null && 
                                               s.SchoolClass.Name.StartsWith(gradeGroup.Key.ToString()) &&
                                               s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == days)
                                       .Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1);

                switch (days)
                {
                    case 1: gradeLevelSummary.OneDay = count; break;
                    case 2: gradeLevelSummary.TwoDays = count; break;
                    case 3: gradeLevelSummary.ThreeDays = count; break;
                    case 4: gradeLevelSummary.FourDays = count; break;
                    case 5: gradeLevelSummary.FiveDays = count; break;
                }
            }

            gradeLevelSummary.Total = gradeLevelSummary.OneDay + gradeLevelSummary.TwoDays +
                                      gradeLevelSummary.ThreeDays + gradeLevelSummary.FourDays + gradeLevelSummary.FiveDays;

            FulltimeClassOverviewDetailed.Add(gradeLevelSummary);

            // Each class row uses the same day-count rule, restricted to an exact match of the
            // class name.
            foreach (var className in classesInGrade)
            {
                var classLine = new FullTimeClassOverviewReportLine
                {
                    ClassName = className,
                    IsGradeLevel = false,
                    IsTotalRow = false
                };

                for (int days = 1; days <= 5; days++)
                {
                    int count = studentList.Where(s => s.SchoolClass != null && 
                                                    s.SchoolClass.Name == className &&
                                                    s.Participations.Where(p => p.Offering.FullDay).Select(p => p.Offering.Day).Distinct().Count() == days)
                                            .Sum(p => p.NeedsSpecialEducation ? factorSpecialEducation : 1);

                    switch (days)
                    {
                        case 1: classLine.OneDay = count; break;
                        case 2: classLine.TwoDays = count; break;
                        case 3: classLine.ThreeDays = count; break;
                        case 4: classLine.FourDays = count; break;
                        case 5: classLine.FiveDays = count; break;
                    }
                }

                classLine.Total = classLine.OneDay + classLine.TwoDays + classLine.ThreeDays + classLine.FourDays + classLine.FiveDays;

                FulltimeClassOverviewDetailed.Add(classLine);
            }
        }

        // Add overall total for detailed view
        var totalRow = new FullTimeClassOverviewReportLine
        {
            ClassName = "Gesamt",
            IsGradeLevel = false,
            IsTotalRow = true,
            OneDay = FulltimeClassOverviewDetailed.Where(x => x.IsGradeLevel).Sum(x => x.OneDay),
            TwoDays = FulltimeClassOverviewDetailed.Where(x => x.IsGradeLevel).Sum(x => x.TwoDays),
            ThreeDays = FulltimeClassOverviewDetailed.Where(x => x.IsGradeLevel).Sum(x => x.ThreeDays),
            FourDays = FulltimeClassOverviewDetailed.Where(x => x.IsGradeLevel).Sum(x => x.FourDays),
            FiveDays = FulltimeClassOverviewDetailed.Where(x => x.IsGradeLevel).Sum(x => x.FiveDays),
        };
        // The column sums above take only the grade rows; adding the class rows as well would
        // count every student twice.
        totalRow.Total = totalRow.OneDay + totalRow.TwoDays + totalRow.ThreeDays + totalRow.FourDays + totalRow.FiveDays;
        FulltimeClassOverviewDetailed.Add(totalRow);
    }


}
