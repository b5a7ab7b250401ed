/*
 * Holds one student's record: names, class link, flags, contact and online-registration data, plus
 * the list of Participations that ties the student to Offerings. Every settable property stores
 * into a backing field and then calls RaisePropertyChanged, also for each computed property that
 * reads that field, so anything bound to the derived text sees the change. The five weekday
 * property pairs are computed views over the one shared Participations list: the collection getter
 * filters it by Day, the setter replaces that day's entries in place, and the String getter joins
 * the same entries' acronyms. Properties marked NotMapped exist only in memory and are left out of
 * the Entity Framework mapping.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using VALRELIO.Types;
using System.Collections.ObjectModel;

namespace VALRELIO.Entities
{
    [Serializable]
    public class Student : BaseEntity
    {
        [Required]
        [Display(Name = "Vorname")]
        public string FirstName
        {
            get => firstName;
            set 
            { 
                firstName = value;
                RaisePropertyChanged(nameof(FirstName));
            }
        }
        private string firstName;

        [Display(Name = "Zusatz")]
        public string AddInfo
        {
            // A null field reads back as an empty string, so callers never get null from AddInfo
            // even when nothing was stored.
            get => addInfo ?? "";
            set 
            { 
                addInfo = value;
                RaisePropertyChanged(nameof(AddInfo));
            }
        }
        private string addInfo;

        [Required]
        [Display(Name = "Nachname")]
        public string LastName
        {
            get => lastName;
            set 
            { 
                lastName = value;
                RaisePropertyChanged(nameof(LastName));
            }
        }
        private string lastName;

        [Required]
        [Display(Name = "Klasse")]
        public int SchoolClassId
        {
            get => schoolClassId;
            set 
            { 
                schoolClassId = value;
                RaisePropertyChanged(nameof(SchoolClassId));
            }
        }
        private int schoolClassId;

        public virtual SchoolClass SchoolClass
        {
            get => schoolClass;
            set 
            { 
                schoolClass = value;
                RaisePropertyChanged(nameof(SchoolClass));
            }
        }
        /// <summary>
        /// The field is nullable although the property type is not, so SchoolClass can read null
        /// until a value is set or loaded.
        /// </summary>
        private SchoolClass? schoolClass;

        [Display(Name = "*")]
        public bool NeedsSpecialEducation
        {
            get => needsSpecialEducation;
            set 
            { 
                needsSpecialEducation = value;
                RaisePropertyChanged(nameof(NeedsSpecialEducation));
                // NeedsSpecialEducationString is computed from this flag, so its change is raised
                // here too, or its text would look unchanged.
                RaisePropertyChanged(nameof(NeedsSpecialEducationString));
            }
        }
        private bool needsSpecialEducation;

        [NotMapped]
        [Display(Name = "*")]
        public string NeedsSpecialEducationString => NeedsSpecialEducation ? "*" : "";

        [Display(Name = "Buskind")]
        public bool IsBusChild
        {
            get => isBusChild;
            set 
            { 
                isBusChild = value;
                RaisePropertyChanged(nameof(IsBusChild));
                // IsBusChildString reads this flag and stores nothing, so its change has to be
                // raised from this setter.
                RaisePropertyChanged(nameof(IsBusChildString));
            }
        }
        private bool isBusChild;

        [NotMapped]
        [Display(Name = "Bus")]
        public string IsBusChildString => IsBusChild ? "Ja" : "";

        [Display(Name = "Bus-Info")]
        public string BusInfo
        {
            get => busInfo;
            set
            {
                busInfo = value;
                RaisePropertyChanged(nameof(BusInfo));
            }
        }
        private string? busInfo;

        [Display(Name = "E-Mail")]
        public string? Email
        {
            get => email;
            set
            {
                email = value;
                RaisePropertyChanged(nameof(Email));
            }
        }
        private string? email;

        [Display(Name = "Online-Code")]
        public string? OnlineRegistrationCode
        {
            get => onlineRegistrationCode;
            set
            {
                onlineRegistrationCode = value;
                RaisePropertyChanged(nameof(OnlineRegistrationCode));
                // Both computed online-registration properties read this field, so each of them is
                // raised after the code changes.
                RaisePropertyChanged(nameof(IsOnlineRegistrationActive));
                RaisePropertyChanged(nameof(OnlineRegistrationStatus));
            }
        }
        private string? onlineRegistrationCode;

        [Display(Name = "Online registriert am")]
        public DateTime? OnlineRegistrationUploadedAt
        {
            get => onlineRegistrationUploadedAt;
            set
            {
                onlineRegistrationUploadedAt = value;
                RaisePropertyChanged(nameof(OnlineRegistrationUploadedAt));
                // The same two computed properties also read the upload time, so they are raised
                // here as well.
                RaisePropertyChanged(nameof(IsOnlineRegistrationActive));
                RaisePropertyChanged(nameof(OnlineRegistrationStatus));
            }
        }
        private DateTime? onlineRegistrationUploadedAt;

        [NotMapped]
        [Display(Name = "Online aktiv")]
        public bool IsOnlineRegistrationActive => !string.IsNullOrEmpty(onlineRegistrationCode) && onlineRegistrationUploadedAt.HasValue;

        [NotMapped]
        public string OnlineRegistrationStatus
        {
            get
            {
                // The code is checked first, so a missing code gives "Kein Code" even if an upload
                // time is stored; with a code, a stored time gives "Aktiv seit" plus the date as
                // dd.MM.yyyy, otherwise the not-yet-uploaded text.
                if (string.IsNullOrEmpty(onlineRegistrationCode))
                    return "Kein Code";
                if (onlineRegistrationUploadedAt.HasValue)
                    return $"Aktiv seit {onlineRegistrationUploadedAt.Value:dd.MM.yyyy}";
                return "Code vorhanden, noch nicht hochgeladen";
            }
        }

        public virtual List<Participation> Participations
        {
            // Created on first read and kept in the field, so this getter never returns null, even
            // after the setter was given null.
            get => participations ?? (participations = new List<Participation>());
            set 
            { 
                participations = value;
                RaisePropertyChanged(nameof(Participations));
                // Every weekday collection and string is derived from this list, so replacing the
                // list raises all ten of them.
                RaisePropertyChanged(nameof(OfferingsMonday));
                RaisePropertyChanged(nameof(OfferingsMondayString));
                RaisePropertyChanged(nameof(OfferingsTuesday));
                RaisePropertyChanged(nameof(OfferingsTuesdayString));
                RaisePropertyChanged(nameof(OfferingsWednesday));
                RaisePropertyChanged(nameof(OfferingsWednesdayString));
                RaisePropertyChanged(nameof(OfferingsThursday));
                RaisePropertyChanged(nameof(OfferingsThursdayString));
                RaisePropertyChanged(nameof(OfferingsFriday));
                RaisePropertyChanged(nameof(OfferingsFridayString));
            }
        }
        private List<Participation>? participations;

        public virtual List<PickupAuthorization> PickupAuthorizations
        {
            get => pickupAuthorizations ?? (pickupAuthorizations = new List<PickupAuthorization>());
            set
            {
                pickupAuthorizations = value;
                RaisePropertyChanged(nameof(PickupAuthorizations));
            }
        }
        private List<PickupAuthorization>? pickupAuthorizations;

        [NotMapped]
        [Display(Name = "GT")]
        public int SumFullTimeWeek => participations?
            .Select(p => p.Offering)
            .Where(o => o != null && o.FullDay)
            .Select(o => o.Day)
            .Distinct()
            .Count() ?? 0;

        [Display(Name = "Montag")]
        [NotMapped]
        public ObservableCollection<Offering> OfferingsMonday
        {
            // Each read builds a new collection from Participations ordered by OfferingType, so
            // adding to or removing from the returned collection does not change Participations;
            // only assigning it through the setter does.
            get => new (Participations.Select(p => p.Offering!).Where(o => o != null && o.Day == Day.MONDAY).OrderBy(o => o.OfferingType));
            set
            {
                // Removes only participations whose Offering is loaded and on Monday, so entries
                // with a null Offering are kept. Then one new Participation per offering in value
                // is added as given, with both OfferingId and Offering set.
                Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == Day.MONDAY);
                Participations.AddRange(value.Select(o => new Participation { OfferingId = o.Id, Offering = o }));
                RaisePropertyChanged(nameof(OfferingsMonday));
                RaisePropertyChanged(nameof(OfferingsMondayString));
            }
        }

        [Display(Name = "Montag")]
        [NotMapped]
        public string OfferingsMondayString
        {
            // Uses the same filter and order as the collection getter and joins acronyms with "/":
            // two Monday offerings with acronyms A and B give "A/B", and no Monday offerings give
            // "".
            get => ListToString(Participations.Where(p => p.Offering != null && p.Offering.Day == Day.MONDAY).OrderBy(p => p.Offering!.OfferingType).Select(p => p.Offering!.Acronym!).ToList());
        }

        [Display(Name = "Dienstag")]
        [NotMapped]
        public ObservableCollection<Offering> OfferingsTuesday
        {
            // Same pattern as the Monday getter, filtered on Tuesday.
            get => new (Participations.Select(p => p.Offering!).Where(o => o != null && o.Day == Day.TUESDAY).OrderBy(o => o.OfferingType));
            set
            {
                // Same replace step as Monday: loaded Tuesday entries are removed, then value is
                // appended.
                Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == Day.TUESDAY);
                Participations.AddRange(value.Select(o => new Participation { OfferingId = o.Id, Offering = o }));
                RaisePropertyChanged(nameof(OfferingsTuesday));
                RaisePropertyChanged(nameof(OfferingsTuesdayString));
            }
        }

        [Display(Name = "Dienstag")]
        [NotMapped]
        public string OfferingsTuesdayString
        {
            get => ListToString(Participations.Where(p => p.Offering != null && p.Offering.Day == Day.TUESDAY).OrderBy(p => p.Offering!.OfferingType).Select(p => p.Offering!.Acronym!).ToList());
        }

        [Display(Name = "Mittwoch")]
        [NotMapped]
        public ObservableCollection<Offering> OfferingsWednesday
        {
            // Same pattern as the Monday getter, filtered on Wednesday.
            get => new (Participations.Select(p => p.Offering!).Where(o => o != null && o.Day == Day.WEDNESDAY).OrderBy(o => o.OfferingType));
            set
            {
                Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == Day.WEDNESDAY);
                Participations.AddRange(value.Select(o => new Participation { OfferingId = o.Id, Offering = o }));
                RaisePropertyChanged(nameof(OfferingsWednesday));
                RaisePropertyChanged(nameof(OfferingsWednesdayString));
            }
        }

        [Display(Name = "Mittwoch")]
        [NotMapped]
        public string OfferingsWednesdayString
        {
            get => ListToString(Participations.Where(p => p.Offering != null && p.Offering.Day == Day.WEDNESDAY).OrderBy(p => p.Offering!.OfferingType).Select(p => p.Offering!.Acronym!).ToList());
        }

        [Display(Name = "Donnerstag")]
        [NotMapped]
        public ObservableCollection<Offering> OfferingsThursday
        {
            // Same pattern as the Monday getter, filtered on Thursday.
            get => new (Participations.Select(p => p.Offering!).Where(o => o != null && o.Day == Day.THURSDAY).OrderBy(o => o.OfferingType));
            set
            {
                Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == Day.THURSDAY);
                Participations.AddRange(value.Select(o => new Participation { OfferingId = o.Id, Offering = o }));
                RaisePropertyChanged(nameof(OfferingsThursday));
                RaisePropertyChanged(nameof(OfferingsThursdayString));
            }
        }

        [Display(Name = "Donnerstag")]
        [NotMapped]
        public string OfferingsThursdayString
        {
            get => ListToString(Participations.Where(p => p.Offering != null && p.Offering.Day == Day.THURSDAY).OrderBy(p => p.Offering!.OfferingType).Select(p => p.Offering!.Acronym!).ToList());
        }

        [Display(Name = "Freitag")]
        [NotMapped]
        public ObservableCollection<Offering> OfferingsFriday
        {
            // Same pattern as the Monday getter, filtered on Friday.
            get => new (Participations.Select(p => p.Offering!).Where(o => o != null && o.Day == Day.FRIDAY).OrderBy(o => o.OfferingType));
            set
            {
                Participations.RemoveAll(p => p.Offering != null && p.Offering.Day == Day.FRIDAY);
                Participations.AddRange(value.Select(o => new Participation { OfferingId = o.Id, Offering = o }));
                RaisePropertyChanged(nameof(OfferingsFriday));
                RaisePropertyChanged(nameof(OfferingsFridayString));
            }
        }

        [Display(Name = "Freitag")]
        [NotMapped]
        public string OfferingsFridayString
        {
            get => ListToString(Participations.Where(p => p.Offering != null && p.Offering.Day == Day.FRIDAY).OrderBy(p => p.Offering!.OfferingType).Select(p => p.Offering!.Acronym!).ToList());
        }

        [NotMapped]
        public string OfferingTypesWeekKey
        {
            get
            {
                // Takes every distinct offering type across the whole week, in order of first
                // appearance in Participations, ignoring entries whose Offering is not loaded.
                var offeringTypes = Participations
                    .Where(p => p.Offering != null)
                    .Select(p => p.Offering!.OfferingType)
                    .Distinct()
                    .ToList();

                // With no types, an empty string is returned instead of ";;".
                if (offeringTypes.Count == 0)
                    return string.Empty;

                // Wrapping in separators on both ends gives for example ";X;Y;", so a search for
                // ";X;" matches a whole entry and never part of a longer one.
                return ";" + string.Join(";", offeringTypes) + ";";
            }
        }

        private string ListToString(List<string> offerings)
        {
            return string.Join("/", offerings);
        }

        /// <summary>
        /// A null participation is skipped, but the weekday properties are still raised.
        /// Participations and SumFullTimeWeek are not raised here.
        /// </summary>
        public void AddParticipation(Participation p)
        {
            if (p != null)
            {
                Participations.Add(p);
            }

            RaisePropertyChanged(nameof(OfferingsMonday));
            RaisePropertyChanged(nameof(OfferingsMondayString)); 
            RaisePropertyChanged(nameof(OfferingsTuesday));
            RaisePropertyChanged(nameof(OfferingsTuesdayString)); 
            RaisePropertyChanged(nameof(OfferingsWednesday));
            RaisePropertyChanged(nameof(OfferingsWednesdayString)); 
            RaisePropertyChanged(nameof(OfferingsThursday));
            RaisePropertyChanged(nameof(OfferingsThursdayString)); 
            RaisePropertyChanged(nameof(OfferingsFriday));
            RaisePropertyChanged(nameof(OfferingsFridayString));
        }

        [NotMapped]        
        public List<Participation> OldParticipationsMonday
        {
            // The null-forgiving read returns null until a list has been assigned, despite the
            // non-nullable type; the same holds for the other four Old lists.
            get => oldParticipationsMonday!;
            set
            {
                oldParticipationsMonday = value;
                RaisePropertyChanged(nameof(OldParticipationsMonday));
            }
        }
        private List<Participation>? oldParticipationsMonday;

        [NotMapped]
        public List<Participation> OldParticipationsTuesday
        {
            get => oldParticipationsTuesday!;
            set
            {
                oldParticipationsTuesday = value;
                RaisePropertyChanged(nameof(OldParticipationsTuesday));
            }
        }
        private List<Participation>? oldParticipationsTuesday;

        [NotMapped]
        public List<Participation> OldParticipationsWednesday
        {
            get => oldParticipationsWednesday!;
            set
            {
                oldParticipationsWednesday = value;
                RaisePropertyChanged(nameof(OldParticipationsWednesday));
            }
        }
        private List<Participation>? oldParticipationsWednesday;

        [NotMapped]
        public List<Participation> OldParticipationsThursday
        {
            get => oldParticipationsThursday!;
            set
            {
                oldParticipationsThursday = value;
                RaisePropertyChanged(nameof(OldParticipationsThursday));
            }
        }
        private List<Participation>? oldParticipationsThursday;

        [NotMapped]
        public List<Participation> OldParticipationsFriday
        {
            get => oldParticipationsFriday!;
            set
            {
                oldParticipationsFriday = value;
                RaisePropertyChanged(nameof(OldParticipationsFriday));
            }
        }
        private List<Participation>? oldParticipationsFriday;

        [NotMapped]
        public bool ShowUndoXMonday { get => _showUndoXMonday; set { _showUndoXMonday = value; RaisePropertyChanged(nameof(ShowUndoXMonday)); } }
        private bool _showUndoXMonday;

        [NotMapped]
        public bool ShowUndoXTuesday { get => _showUndoXTuesday; set { _showUndoXTuesday = value; RaisePropertyChanged(nameof(ShowUndoXTuesday)); } }
        private bool _showUndoXTuesday;

        [NotMapped]
        public bool ShowUndoXWednesday { get => _showUndoXWednesday; set { _showUndoXWednesday = value; RaisePropertyChanged(nameof(ShowUndoXWednesday)); } }
        private bool _showUndoXWednesday;

        [NotMapped]
        public bool ShowUndoXThursday { get => _showUndoXThursday; set { _showUndoXThursday = value; RaisePropertyChanged(nameof(ShowUndoXThursday)); } }
        private bool _showUndoXThursday;

        [NotMapped]
        public bool ShowUndoXFriday { get => _showUndoXFriday; set { _showUndoXFriday = value; RaisePropertyChanged(nameof(ShowUndoXFriday)); } }
        private bool _showUndoXFriday;
    }
}
