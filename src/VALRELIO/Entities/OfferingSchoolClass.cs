/*
 * One join row linking an offering to a school class by their ids, with its own key and both
 * navigation properties.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace VALRELIO.Entities;

[Serializable]
public class OfferingSchoolClass
{

    [Key]
    public int Id { get; set; }
    [Required]
    public int OfferingId { get; set; }
    [Required]
    public int SchoolClassId { get; set; }

    public virtual Offering Offering { get; set; }

    public virtual SchoolClass SchoolClass { get; set; }
}
