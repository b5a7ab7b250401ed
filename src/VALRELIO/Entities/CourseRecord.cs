/*
 * One observation of one child in one offering on one calendar day. It holds participation and
 * engagement ratings coded 1 to 3 or null, a free note, and who recorded it and when. The static
 * label methods turn those codes into display text. Clone copies every stored value into a fresh
 * instance.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [Serializable]
    [Table("CourseRecords")]
    public class CourseRecord : BaseEntity
    {
        private int studentId;
        private int offeringId;
        private DateTime date = DateTime.Today;
        /// <summary>
        /// Both ratings are nullable ints with no range check; any value other than 1 to 3 is
        /// labelled "keine Angabe".
        /// </summary>
        private int? participation;
        private int? engagement;
        private string note;
        private string recordedBy;
        /// <summary>
        /// Date defaults to today and RecordedAt to the current local time, both taken at
        /// construction.
        /// </summary>
        private DateTime recordedAt = DateTime.Now;

        [Required]
        [Display(Name = "Kind")]
        public int StudentId
        {
            get { return studentId; }
            set { studentId = value; RaisePropertyChanged("StudentId"); }
        }

        [Required]
        [Display(Name = "Angebot")]
        public int OfferingId
        {
            get { return offeringId; }
            set { offeringId = value; RaisePropertyChanged("OfferingId"); }
        }

        /// <summary>
        /// Kalendertag der Beobachtung.
        /// </summary>
        [Required]
        [Display(Name = "Datum")]
        public DateTime Date
        {
            get { return date; }
            // Keeps only the calendar day, as in AttendanceEntry.
            set { date = value.Date; RaisePropertyChanged("Date"); }
        }

        /// <summary>
        /// 1 = regelmäßig, 2 = unregelmäßig, 3 = selten. null = keine Angabe.
        /// </summary>
        [Display(Name = "Teilnahme")]
        public int? Participation
        {
            get { return participation; }
            set { participation = value; RaisePropertyChanged("Participation"); }
        }

        /// <summary>
        /// 1 = sehr engagiert, 2 = engagiert, 3 = zurückhaltend. null = keine Angabe.
        /// </summary>
        [Display(Name = "Mitarbeit")]
        public int? Engagement
        {
            get { return engagement; }
            set { engagement = value; RaisePropertyChanged("Engagement"); }
        }

        [Display(Name = "Beobachtung")]
        public string Note
        {
            get { return note; }
            set { note = value; RaisePropertyChanged("Note"); }
        }

        [Required]
        [Display(Name = "Erfasst von")]
        public string RecordedBy
        {
            get { return recordedBy; }
            set { recordedBy = value; RaisePropertyChanged("RecordedBy"); }
        }

        [Required]
        [Display(Name = "Erfasst am")]
        public DateTime RecordedAt
        {
            get { return recordedAt; }
            set { recordedAt = value; RaisePropertyChanged("RecordedAt"); }
        }

        public static string ParticipationLabel(int? value)
        {
            // Null and out-of-range codes fall to the default: ParticipationLabel(2) gives
            // "unregelmäßig", while ParticipationLabel(7) and ParticipationLabel(null) give "keine
            // Angabe".
            switch (value)
            {
                case 1: return "regelmäßig";
                case 2: return "unregelmäßig";
                case 3: return "selten";
                default: return "keine Angabe";
            }
        }

        public static string EngagementLabel(int? value)
        {
            // Same mapping rule as ParticipationLabel, with the engagement wording.
            switch (value)
            {
                case 1: return "sehr engagiert";
                case 2: return "engagiert";
                case 3: return "zurückhaltend";
                default: return "keine Angabe";
            }
        }

        public CourseRecord Clone()
        {
            // Copies Id and RowVersion, so the clone equals the original under BaseEntity.Equals
            // and carries the same concurrency token. Each initializer assignment runs the setter,
            // which validates the new object and fills its own error dictionary. The clone starts
            // with no PropertyChanged subscribers.
            return new CourseRecord
            {
                Id = this.Id,
                RowVersion = this.RowVersion,
                StudentId = this.StudentId,
                OfferingId = this.OfferingId,
                Date = this.Date,
                Participation = this.Participation,
                Engagement = this.Engagement,
                Note = this.Note,
                RecordedBy = this.RecordedBy,
                RecordedAt = this.RecordedAt,
            };
        }
    }
}
