/*
 * Records moving one child from one offering to another on a given date, with who recorded it and
 * when. These are plain auto-properties: no change notification, Date keeps any time of day, and
 * RecordedAt has no default.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [Serializable]
    [Table("DayReassignments")]
    public class DayReassignment : BaseEntity
    {
        public int StudentId { get; set; }
        public DateTime Date { get; set; }
        public int FromOfferingId { get; set; }
        public int ToOfferingId { get; set; }

        [Required]
        [MaxLength(200)]
        public string RecordedBy { get; set; }

        public DateTime RecordedAt { get; set; }
    }
}
