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

}
