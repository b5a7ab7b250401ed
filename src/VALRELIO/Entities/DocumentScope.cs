namespace VALRELIO.Entities
{
    /// <summary>Konstanten für den Geltungsbereich eines Dokuments (Scope).</summary>
    public static class DocumentScope
    {
        public const int School = 0;       // global
        public const int SchoolClass = 1;  // Klasse
        public const int Offering = 2;     // Angebot
        public const int Student = 3;      // Schüler:in
    }
}
