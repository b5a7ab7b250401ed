/*
 * Represents a school class with its name, optional class teacher, absence flag and notes, plus
 * its students and its links to offerings through OfferingSchoolClass join rows. Setters store the
 * value and raise a change notification through the base class; Students is a plain auto-property
 * without notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities;

[Serializable]
public class SchoolClass : BaseEntity
{
    private string name;
    private int? teacherId;
    private Teacher teacher;
    private bool absent;
    private string additionalInformation;

    [Required]
    [Display(Name = "Klasse")]
    public string Name
    {
        get => name;
        set
        {
            name = value;
            RaisePropertyChanged(nameof(Name));
        }
    }

    [Display(Name = "Lehrkraft")]
    public int? TeacherId
    {
        get => teacherId;
        set
        {
            teacherId = value;
            RaisePropertyChanged(nameof(TeacherId));
        }
    }

    public virtual Teacher Teacher
    {
        get => teacher;
        set
        {
            teacher = value;
            RaisePropertyChanged(nameof(Teacher));
        }
    }

    [Display(Name = "Abwesend")]
    public bool Absent
    {
        get => absent;
        set
        {
            absent = value;
            RaisePropertyChanged(nameof(Absent));
        }
    }

    /// <summary>
    /// Display-only marker, not mapped: "*" for an absent class, empty otherwise.
    /// </summary>
    [NotMapped]
    [Display(Name = "Abwesend")]
    public string AbsentString => Absent ? "*" : "";

    [Display(Name = "Zusatzinformationen")]
    public string AdditionalInformation
    {
        get => additionalInformation;
        set
        {
            additionalInformation = value;
            RaisePropertyChanged(nameof(AdditionalInformation));
        }
    }

    /// <summary>
    /// Initialized to an empty list, as in Offering, so both sides of the class-offering link can
    /// be filled on newly created objects.
    /// </summary>
    private ICollection<OfferingSchoolClass> offeringSchoolClasses = new List<OfferingSchoolClass>();
    public virtual ICollection<OfferingSchoolClass> OfferingSchoolClasses
    {
        get => offeringSchoolClasses;
        set
        {
            offeringSchoolClasses = value;
            RaisePropertyChanged(nameof(OfferingSchoolClasses));
        }
    }

    public virtual ICollection<Student> Students { get; set; } = new List<Student>();
}
