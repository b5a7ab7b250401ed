/*
 * A contact record with name, e-mail and postal address. The constructor stamps LastUpdated with
 * the current local time and marks the record as primary. The auto-properties raise no change
 * notification.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [Serializable]
    [Table("ContactInformation")]
    public class ContactInformation : BaseEntity
    {
        [MaxLength(200)]
        public string FirstName { get; set; }

        [MaxLength(200)]
        public string LastName { get; set; }

        [MaxLength(200)]
        public string Email { get; set; }

        [MaxLength(200)]
        public string Street { get; set; }

        [MaxLength(10)]
        public string ZipCode { get; set; }

        [MaxLength(200)]
        public string City { get; set; }

        public DateTime LastUpdated { get; set; }

        public bool IsPrimary { get; set; }

        /// <summary>
        /// LastUpdated is set only here; nothing in this class refreshes it on later edits.
        /// </summary>
        public ContactInformation()
        {
            LastUpdated = DateTime.Now;
            IsPrimary = true;
        }
    }
}
