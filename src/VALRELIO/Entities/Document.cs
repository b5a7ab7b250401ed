/*
 * Holds one stored document's metadata and file bytes as a bindable record mapped to the Documents
 * table. Each property setter stores the new value in its backing field and then calls the
 * inherited RaisePropertyChanged with the property's own name, so a bound view refreshes. The
 * notification is raised on every assignment, even when the value is unchanged. Required marks are
 * only checked when a validator runs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    /// <summary>
    /// Serializable makes the private backing fields part of the serialized form, so renaming a
    /// field changes that form.
    /// </summary>
    [Serializable]
    [Table("Documents")]
    public class Document : BaseEntity
    {
        /// <summary>
        /// Required does not stop a null or empty assignment here; the setter accepts it and still
        /// notifies.
        /// </summary>
        [Required]
        [Display(Name = "Titel")]
        public string Title {
            get { return title; }
            set { title = value; RaisePropertyChanged("Title"); }
        }
        private string title;

        [Required]
        [Display(Name = "Dateiname")]
        public string FileName {
            get { return fileName; }
            set { fileName = value; RaisePropertyChanged("FileName"); }
        }
        private string fileName;

        [Required]
        [Display(Name = "Inhaltstyp")]
        public string ContentType {
            get { return contentType; }
            set { contentType = value; RaisePropertyChanged("ContentType"); }
        }
        private string contentType;

        /// <summary>
        /// FileSize is set separately from Content, and nothing here keeps it equal to the
        /// content's length.
        /// </summary>
        [Display(Name = "Größe")]
        public long FileSize {
            get { return fileSize; }
            set { fileSize = value; RaisePropertyChanged("FileSize"); }
        }
        private long fileSize;

        [Display(Name = "Inhalt")]
        public byte[] Content {
            get { return content; }
            set { content = value; RaisePropertyChanged("Content"); }
        }
        private byte[] content;

        /// <summary>
        /// Scope is a plain int, and this class gives no meaning to any of its values.
        /// </summary>
        [Display(Name = "Zielgruppe")]
        public int Scope {
            get { return scope; }
            set { scope = value; RaisePropertyChanged("Scope"); }
        }
        private int scope;

        /// <summary>
        /// SchoolClassId, OfferingId and StudentId are independent nullable links, and nothing here
        /// checks that the one that is set matches Scope.
        /// </summary>
        [Display(Name = "Klasse")]
        public int? SchoolClassId {
            get { return schoolClassId; }
            set { schoolClassId = value; RaisePropertyChanged("SchoolClassId"); }
        }
        private int? schoolClassId;

        [Display(Name = "Angebot")]
        public int? OfferingId {
            get { return offeringId; }
            set { offeringId = value; RaisePropertyChanged("OfferingId"); }
        }
        private int? offeringId;

        [Display(Name = "Kind")]
        public int? StudentId {
            get { return studentId; }
            set { studentId = value; RaisePropertyChanged("StudentId"); }
        }
        private int? studentId;

        [Display(Name = "Nur intern")]
        public bool IsInternal {
            get { return isInternal; }
            set { isInternal = value; RaisePropertyChanged("IsInternal"); }
        }
        private bool isInternal;

        /// <summary>
        /// OnlineDocumentId and OnlinePublishedAt are separate values, and either may be set
        /// without the other.
        /// </summary>
        [Display(Name = "Online-Id")]
        public string OnlineDocumentId {
            get { return onlineDocumentId; }
            set { onlineDocumentId = value; RaisePropertyChanged("OnlineDocumentId"); }
        }
        private string onlineDocumentId;

        [Display(Name = "Online veröffentlicht am")]
        public DateTime? OnlinePublishedAt {
            get { return onlinePublishedAt; }
            set { onlinePublishedAt = value; RaisePropertyChanged("OnlinePublishedAt"); }
        }
        private DateTime? onlinePublishedAt;

        [Display(Name = "Notiz")]
        public string Note {
            get { return note; }
            set { note = value; RaisePropertyChanged("Note"); }
        }
        private string note;

        [Required]
        [Display(Name = "Erfasst von")]
        public string CreatedBy {
            get { return createdBy; }
            set { createdBy = value; RaisePropertyChanged("CreatedBy"); }
        }
        private string createdBy;

        [Required]
        [Display(Name = "Erfasst am")]
        public DateTime CreatedAt {
            get { return createdAt; }
            set { createdAt = value; RaisePropertyChanged("CreatedAt"); }
        }
        /// <summary>
        /// CreatedAt defaults to the local time at construction, so a loader that assigns a stored
        /// value overwrites it and raises a notification.
        /// </summary>
        private DateTime createdAt = DateTime.Now;

        public Document()
        {
        }
    }

    public class DocumentInfo
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public int Scope { get; set; }
        public int? SchoolClassId { get; set; }
        public int? OfferingId { get; set; }
        public int? StudentId { get; set; }
        public bool IsInternal { get; set; }
        public string OnlineDocumentId { get; set; }
        public DateTime? OnlinePublishedAt { get; set; }
        public string Note { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }
}
