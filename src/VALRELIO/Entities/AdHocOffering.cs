/*
 * An offering held on one weekday, with acronym, type, times, teacher, room, capacity and links to
 * school classes. It also records whether and since when it is published for online sign-up. Each
 * setter stores the value and calls RaisePropertyChanged, which also re-runs validation of the
 * whole object. TimeRange, IsOnlinePublished and OnlinePublishStatus are computed from the backing
 * fields and are not mapped. The setters they depend on raise their names as well, so bound views
 * refresh. Class assignments are held as join records in AdHocOfferingSchoolClasses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using VALRELIO.Types;

namespace VALRELIO.Entities
{
    [Serializable]
    public class AdHocOffering : BaseEntity
    {
        private string acronym;
        private Day day;
        private string name;
        private OfferingType offeringType = OfferingType.AG;
        private string emoji;
        private string startTime;
        private string endTime;
        private int? teacherId;
        private Teacher teacher;
        private string additionalInformation;
        private string room;
        private int? maxParticipants;
        /// <summary>
        /// New offerings start as public, but IsOnlinePublished stays false until OnlinePublishedAt
        /// is also set.
        /// </summary>
        private bool isPublic = true;
        private DateTime? onlinePublishedAt;
        /// <summary>
        /// Starts as an empty list so items can be added without a null check; the setter can still
        /// replace it with any collection, null included.
        /// </summary>
        private ICollection<AdHocOfferingSchoolClass> adHocOfferingSchoolClasses = new List<AdHocOfferingSchoolClass>();

        [Required]
        [Display(Name = "Kürzel")]
        public string Acronym
        {
            // Null maps to an empty string and both sides trim, so " AB " is stored as "AB".
            // Because Required rejects empty strings by default, assigning null produces a
            // validation error on Acronym.
            get { return (acronym ?? "").Trim(); }
            set { acronym = (value ?? "").Trim(); RaisePropertyChanged("Acronym"); }
        }

        [Required]
        [Display(Name = "Tag")]
        public Day Day
        {
            get { return day; }
            set { day = value; RaisePropertyChanged("Day"); }
        }

        [Display(Name = "Name")]
        public string Name
        {
            get { return name; }
            set { name = value; RaisePropertyChanged("Name"); }
        }

        [Required]
        [Display(Name = "Art")]
        public OfferingType OfferingType
        {
            get { return offeringType; }
            set { offeringType = value; RaisePropertyChanged("OfferingType"); }
        }

        [Display(Name = "Emoji")]
        public string Emoji
        {
            get { return emoji; }
            set { emoji = value; RaisePropertyChanged("Emoji"); }
        }

        [Display(Name = "Beginn")]
        public string StartTime
        {
            get { return startTime; }
            // TimeRange is computed from both times, so either setter raises it as well.
            set { startTime = value; RaisePropertyChanged("StartTime"); RaisePropertyChanged("TimeRange"); }
        }

        [Display(Name = "Ende")]
        public string EndTime
        {
            get { return endTime; }
            set { endTime = value; RaisePropertyChanged("EndTime"); RaisePropertyChanged("TimeRange"); }
        }

        [NotMapped]
        [Display(Name = "Zeit")]
        public string TimeRange
        {
            get
            {
                // A whitespace-only time counts as missing. For example, "14:00" and "15:30" give
                // "14:00 - 15:30", only an end of "15:30" gives "bis 15:30", only a start gives
                // "14:00", and neither gives "". The value that is returned keeps its own spacing.
                if (string.IsNullOrWhiteSpace(startTime) && string.IsNullOrWhiteSpace(endTime)) return "";
                if (string.IsNullOrWhiteSpace(endTime)) return startTime;
                if (string.IsNullOrWhiteSpace(startTime)) return "bis " + endTime;
                return startTime + " - " + endTime;
            }
        }

        [Display(Name = "Lehrkraft")]
        public int? TeacherId
        {
            get { return teacherId; }
            set { teacherId = value; RaisePropertyChanged("TeacherId"); }
        }
        /// <summary>
        /// Setting TeacherId does not load or change Teacher, and setting Teacher does not change
        /// TeacherId.
        /// </summary>
        public virtual Teacher Teacher
        {
            get { return teacher; }
            set { teacher = value; RaisePropertyChanged("Teacher"); }
        }

        [Display(Name = "Zusatzinformationen")]
        public string AdditionalInformation
        {
            get { return additionalInformation; }
            set { additionalInformation = value; RaisePropertyChanged("AdditionalInformation"); }
        }

        [Display(Name = "Raum")]
        public string Room
        {
            get { return room; }
            set { room = value; RaisePropertyChanged("Room"); }
        }

        [Display(Name = "Max. Teilnehmer")]
        public int? MaxParticipants
        {
            get { return maxParticipants; }
            set { maxParticipants = value; RaisePropertyChanged("MaxParticipants"); }
        }

        [Display(Name = "Öffentlich")]
        public bool IsPublic
        {
            get { return isPublic; }
            set { isPublic = value; RaisePropertyChanged("IsPublic"); }
        }

        /// <summary>
        /// Datum der ersten Einstellung in die Online-Anmeldung.
        /// </summary>
        [Display(Name = "Online veröffentlicht am")]
        public DateTime? OnlinePublishedAt
        {
            get { return onlinePublishedAt; }
            // Both derived status properties depend on this timestamp, so their names are raised
            // here too.
            set { onlinePublishedAt = value; RaisePropertyChanged("OnlinePublishedAt"); RaisePropertyChanged("IsOnlinePublished"); RaisePropertyChanged("OnlinePublishStatus"); }
        }

        /// <summary>
        /// True wenn das Angebot vom Online-Portal genutzt wird (öffentlich + bereits freigegeben).
        /// </summary>
        [NotMapped]
        [Display(Name = "Online")]
        public bool IsOnlinePublished
        {
            // Both conditions must hold, so a timestamp on a non-public offering still yields
            // false.
            get { return isPublic && onlinePublishedAt.HasValue; }
        }

        /// <summary>
        /// Anzeigetext für den Freigabe-Status.
        /// </summary>
        [NotMapped]
        public string OnlinePublishStatus
        {
            get
            {
                // The public check comes first, so a non-public offering that has a timestamp
                // shows "Nicht öffentlich" rather than its publication date. The date is shown as
                // day.month.four-digit year.
                if (!isPublic) return "Nicht öffentlich";
                if (onlinePublishedAt.HasValue) return $"Online seit {onlinePublishedAt.Value:dd.MM.yyyy}";
                return "Noch nicht veröffentlicht";
            }
        }

        public virtual ICollection<AdHocOfferingSchoolClass> AdHocOfferingSchoolClasses
        {
            get { return adHocOfferingSchoolClasses; }
            set { adHocOfferingSchoolClasses = value; RaisePropertyChanged("AdHocOfferingSchoolClasses"); }
        }

        public override string ToString()
        {
            // Looks up the DescriptionAttribute on the enum member named by Day. GetMember(...)[0]
            // throws if Day holds a value with no named member, and First() throws if that member
            // lacks the attribute.
            string dayDescription = typeof(Day).GetMember(Day.ToString())[0].
                GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).
                            OfType<System.ComponentModel.DescriptionAttribute>().
                            First().Description;
            // Yields the trimmed acronym followed by the day description in parentheses.
            return string.Format("{0} ({1})", Acronym, dayDescription);
        }
    }
}
