/*
 * Fixed German labels for how a teacher is employed, stored as plain strings, and All lists the
 * four of them in declaration order.
 */
namespace VALRELIO.Entities
{
    /// <summary>
    /// Anstellungsarten für Lehrkräfte
    /// </summary>
    public static class EmploymentTypes
    {
        public const string Permanent = "Festanstellung";
        public const string Freelance = "Honorarkraft";
        public const string External = "Extern";
        public const string Other = "Sonstiges";

        public static readonly string[] All = { Permanent, Freelance, External, Other };
    }
}
