/*
 * Settings for the whole application, held as a single row. The constructor fixes Id to 1, and the
 * property initializers supply the defaults a new instance starts with. The record covers
 * calculation keys, SMTP delivery, the e-mail template for parents, printed letters, the online
 * registration letter, cancellation notices and switches for what the online portal shows. All
 * properties are auto-properties, so assigning them raises no change notification and triggers no
 * validation, unlike the entities with backing fields. The template defaults use two placeholder
 * styles: curly braces in the e-mail and online-letter heading, square brackets in the letter and
 * notice texts.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [Serializable]
    [Table("AppSettings")]
    public class AppSettings : BaseEntity
    {
        /// <summary>
        /// Plain integer settings with their defaults; nothing in this class attaches a unit or a
        /// valid range to them.
        /// </summary>
        public int KeyTeacherFactor { get; set; } = 75;
        public int KeyAG { get; set; } = 15;
        public int KeyLearnTime { get; set; } = 12;
        public int KeyLunch { get; set; } = 25;
        public int KeyGroup { get; set; } = 20;
        public int FactorSpecialEducation { get; set; } = 2;
        public bool ShowOfferingTimes { get; set; } = false;

        [MaxLength(255)]
        public string SmtpServer { get; set; }

        [MaxLength(255)]
        public string SmtpUsername { get; set; }

        [MaxLength(512)]
        public string SmtpPassword { get; set; }

        [MaxLength(255)]
        public string SmtpFromEmail { get; set; }

        [MaxLength(255)]
        public string SmtpFromName { get; set; }

        [MaxLength(255)]
        public string SmtpBccEmail { get; set; }

        /// <summary>
        /// 587 is the standard SMTP submission port, paired here with SSL switched on by default.
        /// </summary>
        public int SmtpPort { get; set; } = 587;
        public bool SmtpUseSsl { get; set; } = true;
        public bool SmtpTestMode { get; set; } = false;
        public int SmtpDelayBetweenEmails { get; set; } = 500;

        [MaxLength(255)]
        public string EmailParentLetterSubject { get; set; } = "Ganztagsangebote für {Vorname} {Nachname}";

        [MaxLength(8000)]
        public string EmailParentLetterBody { get; set; } = "<p>Sehr geehrte Eltern von {Vorname} {Nachname},</p>\n"
            + "<p>im Folgenden sind die Ganztagsangebote aufgelistet, die Ihr Kind wöchentlich wahrnimmt.</p>\n"
            + "{Angebotsliste}\n"
            + "<p>Mit freundlichen Grüßen<br/>\nIhre Schulleitung</p>";

        [MaxLength(255)]
        public string LetterToParentsHeading { get; set; } = "Information Ganztagsangebot";
        [MaxLength(8000)]
        public string LetterToParentsText { get; set; } = "Guten Tag,\n\nim Folgenden sind die Ganztagsangebote aufgelistet, die ihr Kind " +
            "[Vorname] [Nachname] ([Klasse]) wöchentlich wahrnimmt.";
        [MaxLength(2000)]
        public string LetterToParentsEnding { get; set; } = "Mit freundlichen Grüßen\nName der Schule";
        [MaxLength(100)]
        public string LetterToParentsFontFamily { get; set; } = "Arial";
        /// <summary>
        /// Default sizes step down from heading (16) to content (12) to closing (11); the online
        /// registration letter below uses the same three values.
        /// </summary>
        public int LetterToParentsHeadingFontSize { get; set; } = 16;
        public int LetterToParentsContentFontSize { get; set; } = 12;
        public int LetterToParentsClosingFontSize { get; set; } = 11;
        public bool ShowOfferingRooms { get; set; } = true;
        public bool UseTableFormatInLetter { get; set; } = true;

        // --- Online-Anmeldung (Internet-Portal) ---
        [MaxLength(500)]
        public string OnlineParentAppUrl { get; set; } = "https://parent-portal.example/online";
        public bool OnlineShowOfferingTimes { get; set; } = true;
        public bool OnlineShowOfferingTeachers { get; set; } = false;
        public bool OnlineShowOfferingRooms { get; set; } = true;
        public bool OnlineShowOfferingAdditionalInfo { get; set; } = false;
        public bool OnlineAllowGapsInSelection { get; set; } = false;
        public bool OnlineRequireAllOfferingTypes { get; set; } = false;
        public bool OnlineRequireClassSelection { get; set; } = false;
        public bool OnlineDocumentStorageEnabled { get; set; } = false;
        public bool OnlineAllowAgWishRanking { get; set; } = false;
        /// <summary>
        /// Null means no deadline is set.
        /// </summary>
        public DateTime? OnlineSelectionDeadline { get; set; }

        /// <summary>
        /// Stored as a raw string bounded only by MaxLength; no JSON structure is checked here, and
        /// the same holds for ConsentTopicsJson.
        /// </summary>
        [MaxLength(8000)]
        public string OfferingTimesJson { get; set; }

        [MaxLength(255)]
        public string OnlineTitle { get; set; } = "Ganztagsangebote";
        [MaxLength(2000)]
        public string OnlineDescription { get; set; } = "Wählen Sie die gewünschten Angebote für Ihr Kind aus. " +
            " Bitte beachten Sie, dass ggf. nicht alle Angebote auch für alle Jahrgangsstufen vorgesehen sind.";

        [MaxLength(16000)]
        public string ConsentTopicsJson { get; set; }

        /// <summary>
        /// Null until a value is assigned.
        /// </summary>
        public DateTime? ImportedAt { get; set; }

        [MaxLength(255)]
        public string OnlineRegistrationLetterHeading { get; set; } =
            "Online-Anmeldung Ganztagsangebot – {Schule}";
        [MaxLength(2000)]
        public string OnlineRegistrationLetterIntroText { get; set; } = "Sehr geehrte Eltern,";
        [MaxLength(8000)]
        public string OnlineRegistrationLetterMainText { get; set; } =
            "Sie haben die Möglichkeit, die Ganztagsangebote für Ihr Kind " +
            "[Vorname] [Nachname] ([Klasse]) online anzumelden.\n\n" +
            "Verwenden Sie dazu einen der folgenden Wege:";
        [MaxLength(2000)]
        public string OnlineRegistrationLetterClosingText { get; set; } =
            "Mit freundlichen Grüßen\nIhre Schulleitung";
        [MaxLength(100)]
        public string OnlineRegistrationLetterFontFamily { get; set; } = "Arial";
        public int OnlineRegistrationLetterHeadingFontSize { get; set; } = 16;
        public int OnlineRegistrationLetterContentFontSize { get; set; } = 12;
        public int OnlineRegistrationLetterClosingFontSize { get; set; } = 11;

        [MaxLength(255)]
        public string CancellationNoticeHeading { get; set; } = "Ausfall: [Angebot] am [Datum]";
        [MaxLength(8000)]
        public string CancellationNoticeText { get; set; } =
            "Sehr geehrte Eltern,\n\n" +
            "leider muss das Angebot **[Angebot]** am **[Tag], [Datum]** kurzfristig ausfallen.\n\n" +
            "Ihr Kind [Vorname] [Nachname] ([Klasse]) ist diesem Angebot zugewiesen und daher von dem Ausfall betroffen.";
        [MaxLength(2000)]
        public string CancellationNoticeEnding { get; set; } = "Mit freundlichen Grüßen\nIhre Schule";


        /// <summary>
        /// Fixing Id at 1 makes every new instance refer to the same row. Under BaseEntity.Equals,
        /// any two AppSettings instances therefore compare equal.
        /// </summary>
        public AppSettings()
        {
            Id = 1;
        }
    }
}
