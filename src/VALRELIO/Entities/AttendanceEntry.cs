/*
 * One attendance record for one child on one calendar day, with a status, an optional time and
 * reason, and who recorded it and when. The setters notify and re-validate through BaseEntity. The
 * Date setter drops any time of day.
 */
using System;
using System.ComponentModel.DataAnnotations;
using VALRELIO.Types;

namespace VALRELIO.Entities
{
    [Serializable]
    public class AttendanceEntry : BaseEntity
    {
        private int studentId;
        /// <summary>
        /// Both defaults are taken when the object is constructed, not when it is saved: Date gets
        /// today at midnight and RecordedAt the current local time.
        /// </summary>
        private DateTime date = DateTime.Today;
        private Student student;
        private AttendanceStatus status;
        private string eventTime;
        private string reason;
        private string recordedBy;
        private DateTime recordedAt = DateTime.Now;

        [Required]
        [Display(Name = "Kind")]
        public int StudentId
        {
            get { return studentId; }
            set { studentId = value; RaisePropertyChanged("StudentId"); }
        }

        /// <summary>
        /// StudentId and Student are set independently; neither setter updates the other.
        /// </summary>
        public virtual Student Student
        {
            get { return student; }
            set { student = value; RaisePropertyChanged("Student"); }
        }

        [Required]
        [Display(Name = "Datum")]
        public DateTime Date
        {
            get { return date; }
            // Only the calendar day is kept: a value of 14:35 on some day is stored as midnight of
            // that day.
            set { date = value.Date; RaisePropertyChanged("Date"); }
        }

        [Required]
        [Display(Name = "Status")]
        public AttendanceStatus Status
        {
            get { return status; }
            set { status = value; RaisePropertyChanged("Status"); }
        }

        [Display(Name = "Uhrzeit")]
        public string EventTime
        {
            // A free string; no time format is enforced here.
            get { return eventTime; }
            set { eventTime = value; RaisePropertyChanged("EventTime"); }
        }

        [Display(Name = "Grund")]
        public string Reason
        {
            get { return reason; }
            set { reason = value; RaisePropertyChanged("Reason"); }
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
    }
}
