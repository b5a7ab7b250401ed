/*
 * Join record linking one offering to one school class by both foreign keys. Unlike the other
 * entities it does not derive from BaseEntity, so it has no change notification, validation hook
 * or row version.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [Serializable]
    public class AdHocOfferingSchoolClass
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int AdHocOfferingId { get; set; }

        [Required]
        public int SchoolClassId { get; set; }

        public virtual AdHocOffering AdHocOffering { get; set; }
        public virtual SchoolClass SchoolClass { get; set; }
    }
}
