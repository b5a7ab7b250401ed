/*
 * Holds one document record mapped to the TeacherDocuments table, with the file bytes kept in the
 * entity itself. Each property setter stores the new value in its backing field and then calls the
 * inherited RaisePropertyChanged with the property's name, so listeners already see the updated
 * value. Setters never compare with the old value, so assigning the same value still sends a
 * notification.
 */
using System;
using VALRELIO.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [System.Serializable]
    [Table("TeacherDocuments")]
    public class TeacherDocument : BaseEntity
    {
        private int teacherId;
        private string title;
        private string fileName;
        /// <summary>
        /// Used until a caller assigns ContentType, so a document created without one is labelled
        /// as PDF.
        /// </summary>
        private string contentType = "application/pdf";
        private long fileSize;
        private byte[] content;
        /// <summary>
        /// Set to local time when the object is constructed; a value loaded or assigned later
        /// replaces it.
        /// </summary>
        private DateTime uploadedAt = DateTime.Now;

        /// <summary>
        /// Required never fails on a non-nullable int, so a TeacherId of 0 still passes validation.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Lehrkraft")]
        public int TeacherId
        {
            get { return teacherId; }
            set
            {
                teacherId = value;
                RaisePropertyChanged(nameof(TeacherId));
            }
        }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Titel")]
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Dateiname")]
        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                RaisePropertyChanged(nameof(FileName));
            }
        }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Inhaltstyp")]
        public string ContentType
        {
            get { return contentType; }
            set
            {
                contentType = value;
                RaisePropertyChanged(nameof(ContentType));
            }
        }

        /// <summary>
        /// FileSize is not derived from Content, so callers set both: a 2048-byte array still needs
        /// FileSize set to 2048 separately.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Größe")]
        public long FileSize
        {
            get { return fileSize; }
            set
            {
                fileSize = value;
                RaisePropertyChanged(nameof(FileSize));
            }
        }

        [System.ComponentModel.DataAnnotations.Display(Name = "Inhalt")]
        public byte[] Content
        {
            get { return content; }
            set
            {
                // The array is kept by reference, so changing its bytes in place sends no
                // notification; only assigning a new array does.
                content = value;
                RaisePropertyChanged(nameof(Content));
            }
        }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Hochgeladen am")]
        public DateTime UploadedAt
        {
            get { return uploadedAt; }
            set
            {
                uploadedAt = value;
                RaisePropertyChanged(nameof(UploadedAt));
            }
        }
    }
}
