/*
 * Records a person allowed to collect a given student, with their relationship, phone and a note.
 * Each setter stores the value and raises a change notification through the base class, and Clone
 * produces a new object carrying the same values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities;

[Serializable]
[Table("PickupAuthorizations")]
public class PickupAuthorization : BaseEntity
{
    private int studentId;
    private string name;
    private string relationship;
    private string phone;
    private string note;

    public int StudentId
    {
        get => studentId;
        set { studentId = value; RaisePropertyChanged(nameof(StudentId)); }
    }

    [Required]
    [Display(Name = "Name")]
    public string Name
    {
        get => name;
        set { name = value; RaisePropertyChanged(nameof(Name)); }
    }

    [Display(Name = "Verhältnis")]
    public string Relationship
    {
        get => relationship;
        set { relationship = value; RaisePropertyChanged(nameof(Relationship)); }
    }

    [Display(Name = "Telefon")]
    public string Phone
    {
        get => phone;
        set { phone = value; RaisePropertyChanged(nameof(Phone)); }
    }

    [Display(Name = "Notiz")]
    public string Note
    {
        get => note;
        set { note = value; RaisePropertyChanged(nameof(Note)); }
    }

    /// <summary>
    /// Erstellt eine Kopie dieses Objekts
    /// </summary>
    public PickupAuthorization Clone()
    {
        // Copies Id and RowVersion along with the scalar fields, so the copy still denotes the
        // same stored row. The assignments go through the property setters, so each also raises
        // its change notification on the new object.
        return new PickupAuthorization
        {
            Id = this.Id,
            RowVersion = this.RowVersion,
            StudentId = this.StudentId,
            Name = this.Name,
            Relationship = this.Relationship,
            Phone = this.Phone,
            Note = this.Note
        };
    }
}
