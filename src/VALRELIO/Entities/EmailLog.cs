using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    /// <summary>
    /// Log for all sent emails
    /// </summary>
    public class EmailLog
    {
        public int Id { get; set; }

        /// <summary>
        /// Datum of send
        /// </summary>
        public DateTime SentAt { get; set; }

        /// <summary>
        /// E-Mail Address of recipient
        /// </summary>
        public string RecipientEmail { get; set; }

        /// <summary>
        /// Name of recipient (optional)
        /// </summary>
        public string? RecipientName { get; set; }

        /// <summary>
        /// Subject of E-Mail
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Type of E-Mail
        /// </summary>
        public string EmailType { get; set; }

        /// <summary>
        /// Send was successfull
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if send failed
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// related student (optional)
        /// </summary>
        public int? StudentId { get; set; }

        /// <summary>
        /// Optional the related student
        /// </summary>
        public Student? Student { get; set; }

        /// <summary>
        /// Send as Test
        /// </summary>
        public bool TestMode { get; set; }
    }
}
