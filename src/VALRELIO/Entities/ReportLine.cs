/*
 * Plain report rows with settable properties and no logic. ReportLine holds a description and one
 * double per weekday from Monday to Friday. FullTimeOverviewReportLine holds integer counts plus
 * two double factors. FullTimeClassOverviewReportLine holds one class's values for one to five
 * days.
 */
namespace VALRELIO.Entities
{
    /// <summary>
    /// represents a report line
    /// </summary>
    public class ReportLine
    {
        public string Description { get; set; }
        public double Mon { get; set; }
        public double Tue { get; set; }
        public double Wed { get; set; }
        public double Thu { get; set; }
        public double Fri { get; set; }
    }

    public class FullTimeOverviewReportLine
    {
        public int DaysInFulltime { get; set; }
        public int FirstClassFulltime { get; set; }
        public int SecondClassFulltime { get; set; }
        public int ThirdClassFulltime { get; set; }
        public int ForthClassFulltime { get; set; }
        public int StudentCount { get; set; }
        public int ActualStudentCount { get; set; }
        public double TeacherFactorCount { get; set; }
        public double TeacherFactorCountRes { get; set; }
    }

    public class FullTimeClassOverviewReportLine
    {
        public string ClassName { get; set; }
        public bool IsGradeLevel { get; set; }
        /// <summary>
        /// The two flags only mark grade-level and total rows. Total is a plain property and is
        /// never summed from the day columns here.
        /// </summary>
        public bool IsTotalRow { get; set; }
        public double OneDay { get; set; }
        public double TwoDays { get; set; }
        public double ThreeDays { get; set; }
        public double FourDays { get; set; }
        public double FiveDays { get; set; }
        public double Total { get; set; }
    }
}
