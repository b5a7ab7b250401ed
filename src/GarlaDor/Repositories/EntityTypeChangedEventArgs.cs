using System;

namespace GarlaDor.Repositories
{
    /// <summary>
    /// Daten des Ereignisses EntityTypeChanged, das Änderungen an den Entitäten meldet.
    /// </summary>
    public class EntityTypeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Typ der geänderten Entität.
        /// </summary>
        public required Type EntityType { get; set; }

        /// <summary>
        /// Art der Änderung: "Add", "Update" oder "Delete".
        /// </summary>
        public required string Operation { get; set; }
    }
}
