/*
 * Describes one weekly offering on a given day: its schedule text, room, teacher, capacity target
 * and portal publication settings, with links to school classes through join rows. Every setter
 * stores the value and then raises a change notification through the base class. Setters whose
 * value feeds a computed property also notify that property, so bound views refresh CapacityState,
 * IsOnlinePublished and OnlinePublishStatus. Those computed values and the local occupancy count
 * are not mapped to the database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;
using VALRELIO.Types;

namespace VALRELIO.Entities;

[Serializable]
public class Offering : BaseEntity
{
    private string acronym;
    private Day day;
    private string name;
    private OfferingType offeringType;
    private int? teacherId;
    private bool fullDay;
    private Teacher teacher;
    private string additionalInformation;
    private string room;
    private string startTime;
    private string endTime;
    private int? maxParticipants;
    private int currentLocalOccupancy;
    private bool isPublic = true; // Default: Publik
    private DateTime? onlinePublishedAt;
    private ICollection<OfferingSchoolClass> offeringSchoolClasses = new List<OfferingSchoolClass>();

    /// <summary>
    /// Both the getter and the setter replace null with an empty string and trim, so " AG1 " is
    /// stored and read as "AG1". An offering whose acronym was never set reads as "" rather than
    /// null.
    /// </summary>
    [Required]
    [Display(Name = "Kürzel")]
    public string Acronym
    {
        get { return (acronym ?? "").Trim(); }
        set
        {
            acronym = (value ?? "").Trim();
            RaisePropertyChanged(nameof(Acronym));
        }
    }

    [Required]
    [Display(Name = "Tag")]
    public Day Day
    {
        get => day;
        set
        {
            day = value;
            RaisePropertyChanged(nameof(Day));
        }
    }

    [Display(Name = "Name")]
    public string Name
    {
        get => name;
        set
        {
            name = value;
            RaisePropertyChanged(nameof(Name));
        }
    }

    [Required]
    [Display(Name = "Art")]
    public OfferingType OfferingType
    {
        get => offeringType;
        set
        {
            offeringType = value;
            RaisePropertyChanged(nameof(OfferingType));
        }
    }

    /// <summary>
    /// Nullable foreign key, so an offering may have no teacher; Teacher is the matching navigation
    /// property.
    /// </summary>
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

    [Display(Name = "GT")]
    public bool FullDay
    {
        get => fullDay;
        set
        {
            fullDay = value;
            RaisePropertyChanged(nameof(FullDay));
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

    [Display(Name = "Raum")]
    public string Room
    {
        get => room;
        set
        {
            room = value;
            RaisePropertyChanged(nameof(Room));
        }
    }

    /// <summary>
    /// Start time for information display ("HH:mm") – no validation logic.
    /// </summary>
    [Display(Name = "Beginn")]
    [MaxLength(10)]
    public string StartTime
    {
        get => startTime;
        set { startTime = value; RaisePropertyChanged(nameof(StartTime)); }
    }

    /// <summary>
    /// End time for information display ("HH:mm") – no validation logic.
    /// </summary>
    [Display(Name = "Ende")]
    [MaxLength(10)]
    public string EndTime
    {
        get => endTime;
        set { endTime = value; RaisePropertyChanged(nameof(EndTime)); }
    }

    /// <summary>
    /// Maximum number of participants ("Soll") for capacity planning.
    /// </summary>
    [Display(Name = "Max. Teilnehmer")]
    public int? MaxParticipants
    {
        get => maxParticipants;
        set
        {
            maxParticipants = value;
            RaisePropertyChanged(nameof(MaxParticipants));
            // CapacityState is computed from this value and the occupancy, so its notification is
            // raised here as well; CurrentLocalOccupancy raises the same pair.
            RaisePropertyChanged(nameof(CapacityState));
        }
    }

    /// <summary>
    /// Tatsächliche lokale Anzahl der Teilnehmer (NotMapped für UI-Berechnung)
    /// </summary>
    [NotMapped]
    [Display(Name = "Akt")]
    public int CurrentLocalOccupancy
    {
        get => currentLocalOccupancy;
        set
        {
            currentLocalOccupancy = value;
            RaisePropertyChanged(nameof(CurrentLocalOccupancy));
            RaisePropertyChanged(nameof(CapacityState));
        }
    }

    /// <summary>
    /// Visual capacity state: Normal, Full (= max), Over (> max).
    /// </summary>
    [NotMapped]
    public string CapacityState
    {
        get
        {
            // A null or non-positive maximum means no limit, so the state stays Normal. Otherwise,
            // with max 20, occupancy 21 gives Over, 20 gives Full and 19 gives Normal. Over is
            // tested first because every Over count would also pass the Full test.
            int max = maxParticipants ?? 0;
            if (max <= 0) return "Normal";
            if (currentLocalOccupancy > max) return "Over";
            if (currentLocalOccupancy >= max) return "Full";
            return "Normal";
        }
    }

    /// <summary>
    /// Kennzeichnung, ob das Angebot im Online-Portal angezeigt werden darf.
    /// </summary>
    [Display(Name = "Öffentlich")]
    public bool IsPublic
    {
        get => isPublic;
        set
        {
            isPublic = value;
            RaisePropertyChanged(nameof(IsPublic));
            // IsOnlinePublished and OnlinePublishStatus both read isPublic, so they are notified
            // too; the OnlinePublishedAt setter does the same.
            RaisePropertyChanged(nameof(IsOnlinePublished));
            RaisePropertyChanged(nameof(OnlinePublishStatus));
        }
    }

    /// <summary>
    /// Zeitstempel der letzten Veröffentlichung im Online-Portal.
    /// </summary>
    [Display(Name = "Online veröffentlicht am")]
    public DateTime? OnlinePublishedAt
    {
        get => onlinePublishedAt;
        set
        {
            onlinePublishedAt = value;
            RaisePropertyChanged(nameof(OnlinePublishedAt));
            RaisePropertyChanged(nameof(IsOnlinePublished));
            RaisePropertyChanged(nameof(OnlinePublishStatus));
        }
    }

    /// <summary>
    /// Zeigt an, ob das Angebot aktuell online verfügbar ist.
    /// </summary>
    [NotMapped]
    [Display(Name = "Online")]
    public bool IsOnlinePublished => isPublic && onlinePublishedAt.HasValue;

    /// <summary>
    /// Lesbarer Status für UI-Anzeige.
    /// </summary>
    [NotMapped]
    public string OnlinePublishStatus
    {
        get
        {
            // Non-public wins over any timestamp, so an offering with a publish date but IsPublic
            // false still reads "Nicht öffentlich". A public one shows its publish date as
            // day.month.year, or "Noch nicht veröffentlicht" if it has none.
            if (!isPublic)
                return "Nicht öffentlich";
            if (onlinePublishedAt.HasValue)
                return $"Online seit {onlinePublishedAt.Value:dd.MM.yyyy}";
            return "Noch nicht veröffentlicht";
        }
    }

    /// <summary>
    /// Starts as an empty list so join rows can be added to a new offering; the setter accepts any
    /// collection, null included.
    /// </summary>
    public virtual ICollection<OfferingSchoolClass> OfferingSchoolClasses
    {
        get => offeringSchoolClasses;
        set
        {
            offeringSchoolClasses = value;
            RaisePropertyChanged(nameof(OfferingSchoolClasses));
        }
    }

    public override string ToString()
    {
        // Looks up the DescriptionAttribute on the enum member named by the current Day and
        // returns the acronym followed by that description in parentheses. Every Day member needs
        // that attribute, or the [0] indexing throws.
        string dayDescription = ((DescriptionAttribute) typeof(Day).GetMember(Day.ToString())[0]
            .GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description;
        return $"{Acronym} ({dayDescription})";
    }
}
