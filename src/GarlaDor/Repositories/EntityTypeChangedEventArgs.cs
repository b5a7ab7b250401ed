using System;

namespace GarlaDor.Repositories
{
    /// <summary>
    /// Proporciona datos para el evento EntityTypeChanged que notifica cambios en entidades del sistema.
    /// </summary>
    public class EntityTypeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Tipo de entidad que fue modificada.
        /// </summary>
        public required Type EntityType { get; set; }

        /// <summary>
        /// Tipo de operación realizada: "Add", "Update" o "Delete".
        /// </summary>
        public required string Operation { get; set; }
    }
}
