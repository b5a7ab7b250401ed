/*
 * Holds a staff member's record, two metadata types for documents tied to a teacher, and a
 * title-only update. Teacher stores each field in a nullable backing field and calls
 * RaisePropertyChanged with the property's name when it is set. The two collection properties link
 * a teacher to Offerings and SchoolClasses. The document types are plain property bags that do not
 * derive from BaseEntity and raise nothing.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [Serializable]
    public class Teacher : BaseEntity
    {
        /// <summary>
        /// All backing fields are nullable, so any unset property reads as null.
        /// </summary>
        private string? name;
        private string? fullName;
        private string? additionalInformation;
        private string? color;
        private string? personnelNumber;
        private string? roleTitle;
        private string? employmentType;
        private DateTime? entryDate;
        private DateTime? exitDate;
        private decimal? weeklyHours;
        private string? qualifications;
        private string? workPhone;
        private string? workEmail;

        /// <summary>
        /// Required applies to Name even though its type allows null, so a null Name is only caught
        /// where these annotations are checked.
        /// </summary>
        [Required]
        [Display(Name = "Name")]
        public string? Name
        {
            get => name;
            set
            {
                name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        [Display(Name = "Vollständiger Name")]
        public string? FullName
        {
            get => fullName;
            set
            {
                fullName = value;
                RaisePropertyChanged(nameof(FullName));
            }
        }

        [Display(Name = "Zusatzinformationen")]
        public string? AdditionalInformation
        {
            get => additionalInformation;
            set
            {
                additionalInformation = value;
                RaisePropertyChanged(nameof(AdditionalInformation));
            }
        }

        [Display(Name = "Farbe")]
        public string? Color
        {
            get => color;
            set
            {
                color = value;
                RaisePropertyChanged(nameof(Color));
            }
        }

        [Display(Name = "Personalnummer")]
        public string? PersonnelNumber
        {
            get => personnelNumber;
            set
            {
                personnelNumber = value;
                RaisePropertyChanged(nameof(PersonnelNumber));
            }
        }

        [Display(Name = "Funktion")]
        public string? RoleTitle
        {
            get => roleTitle;
            set
            {
                roleTitle = value;
                RaisePropertyChanged(nameof(RoleTitle));
            }
        }

        [Display(Name = "Beschäftigungsart")]
        public string? EmploymentType
        {
            get => employmentType;
            set
            {
                employmentType = value;
                RaisePropertyChanged(nameof(EmploymentType));
            }
        }

        [Display(Name = "Eintritt")]
        public DateTime? EntryDate
        {
            get => entryDate;
            set
            {
                entryDate = value;
                RaisePropertyChanged(nameof(EntryDate));
            }
        }

        [Display(Name = "Austritt")]
        public DateTime? ExitDate
        {
            get => exitDate;
            set
            {
                // No check ties ExitDate to EntryDate; any pair of values is stored.
                exitDate = value;
                RaisePropertyChanged(nameof(ExitDate));
            }
        }

        [Display(Name = "Wochenstunden")]
        public decimal? WeeklyHours
        {
            get => weeklyHours;
            set
            {
                weeklyHours = value;
                RaisePropertyChanged(nameof(WeeklyHours));
            }
        }

        [Display(Name = "Qualifikationen")]
        public string? Qualifications
        {
            get => qualifications;
            set
            {
                qualifications = value;
                RaisePropertyChanged(nameof(Qualifications));
            }
        }

        [Display(Name = "Dienst-Telefon")]
        public string? WorkPhone
        {
            get => workPhone;
            set
            {
                workPhone = value;
                RaisePropertyChanged(nameof(WorkPhone));
            }
        }

        [Display(Name = "Dienst-E-Mail")]
        public string? WorkEmail
        {
            get => workEmail;
            set
            {
                workEmail = value;
                RaisePropertyChanged(nameof(WorkEmail));
            }
        }

        /// <summary>
        /// Both collections start as empty lists so they are never null on a new object, and unlike
        /// the scalar properties, replacing them raises no change.
        /// </summary>
        public virtual ICollection<Offering> Offerings { get; set; } = new List<Offering>();
        public virtual ICollection<SchoolClass> SchoolClasses { get; set; } = new List<SchoolClass>();
    }

    /// <summary>
    /// Holds a document's metadata only, not its content; TeacherId links it to a teacher and
    /// FileSize is a long so large files fit.
    /// </summary>
    public class TeacherDocumentInfo
    {
        public int Id { get; set; }
        public int TeacherId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public DateTime UploadedAt { get; set; }
    }

    public class TeacherDocumentTitleUpdate
    {
        /// <summary>
        /// Defaults to an empty string, so a missing title arrives as "" rather than null.
        /// </summary>
        public string Title { get; set; } = string.Empty;
    }
}
