/*
 * Holds a fixed demo school profile plus German letter, notice and e-mail templates, and copies
 * the templates onto loaded AppSettings. The templates keep tokens in square brackets, such as
 * [Vorname] and [Klasse], and in braces, such as {Schule} and {Angebotsliste}, as literal text.
 * CurrentSchoolYear derives the school-year label from today's date. ApplyLetterTemplates
 * overwrites the letter, online registration, cancellation, e-mail and online page fields,
 * including fonts and table options.
 */
namespace VALRELIO;

/// <summary>
/// Generic demo data for screenshots, tutorials, and information materials.
/// Do not use real school, person, or class names in the application or repository.
/// </summary>
public static class MusterschuleDemoSettings
{
    /// <summary>
    /// These are the school identity and contact details of the demo profile; no code in this class
    /// reads them.
    /// </summary>
    public const string SchoolDisplayName = "Musterschule";
    public const string HeadOfSchool = "Franziska Meyer";
    public const string HeadOfSchoolRole = "Schulleiterin";
    public const string Coordinator = "Heike Becker";
    public const string CoordinatorRole = "Ganztagskoordinatorin";
    public const string Address = "Musterstraße 1, 12345 Musterstadt";
    public const string Phone = "01234 567890";
    public const string Email = "ganztag@musterschule.example";
    public const string SchoolBoard = "Stadt Musterstadt – Schulamt";
    public const string FederalState = "Niedersachsen";
    public const string SchoolLawBasis = "§ 23 NSchG";
    public const string DataProtectionOfficer = "Günter Wagner (Datenschutzbeauftragter)";
    public const string DataProtectionOfficerContact = "datenschutz@musterschule.example";
    public const string SupervisoryAuthority = "Die Landesbeauftragte für den Datenschutz Niedersachsen";
    public const string SupervisoryAuthorityAddress = "Prinzenstraße 5, 30159 Hannover";
    public const string SupervisoryAuthorityWebsite = "https://lfd.niedersachsen.de";

    public const string LetterToParentsHeading = "Information Ganztagsangebot";
    /// <summary>
    /// The "\n\n" separates the salutation from the body paragraph.
    /// </summary>
    public const string LetterToParentsText =
        "Guten Tag,\n\nim Folgenden sind die Ganztagsangebote aufgelistet, die ihr Kind [Vorname] [Nachname] ([Klasse]) wöchentlich wahrnimmt.";

    /// <summary>
    /// This heading uses a brace token while the letter bodies use square brackets, so both token
    /// styles occur in the templates.
    /// </summary>
    public const string OnlineLetterHeading = "Online-Anmeldung Ganztagsangebot – {Schule}";
    public const string OnlineLetterIntro = "Sehr geehrte Eltern,";
    public const string OnlineLetterMainText =
        "Sie haben die Möglichkeit, die Ganztagsangebote für Ihr Kind [Vorname] [Nachname] ([Klasse]) online anzumelden.\n\nVerwenden Sie dazu einen der folgenden Wege:";

    public const string CancellationNoticeHeading = "Ausfall: [Angebot] am [Datum]";
    /// <summary>
    /// Double asterisks surround the offering and the day with its date.
    /// </summary>
    public const string CancellationNoticeText =
        "Sehr geehrte Eltern,\n\nleider muss das Angebot **[Angebot]** am **[Tag], [Datum]** kurzfristig ausfallen.\n\nIhr Kind [Vorname] [Nachname] ([Klasse]) ist diesem Angebot zugewiesen und daher von dem Ausfall betroffen.";

    public const string EmailParentLetterSubject = "Ganztagsangebote für {Vorname} {Nachname}";
    public const string OnlineTitle = "Ganztagsangebote der Musterschule";
    public const string OnlineDescription = "Wählen Sie die gewünschten Angebote für Ihr Kind aus. Bitte beachten Sie, dass nicht alle Angebote für alle Jahrgangsstufen vorgesehen sind.";

    /// <summary>Current school year in the form "2024/2025".</summary>
    public static string CurrentSchoolYear()
    {
        var today = DateTime.Today;
        // The school year switches in month 8: in months 8 to 12 of year Y the result is "Y/Y+1",
        // and in months 1 to 7 it is "Y-1/Y". DateTime.Today is the machine's local date.
        var start = today.Month >= 8 ? today.Year : today.Year - 1;
        return $"{start}/{start + 1}";
    }

    /// <summary>Applies generic letter templates to settings loaded from the database.</summary>
    public static void ApplyLetterTemplates(Entities.AppSettings settings)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        // Every field is overwritten whatever its current value is. The method only changes the
        // passed object and writes nothing back itself.
        settings.LetterToParentsHeading = LetterToParentsHeading;
        settings.LetterToParentsText = LetterToParentsText;
        settings.LetterToParentsEnding = LetterEnding;
        // Both printed letter types get the same font and sizes: 16 for the heading, 12 for the
        // content and 11 for the closing.
        settings.LetterToParentsFontFamily = "Arial";
        settings.LetterToParentsHeadingFontSize = 16;
        settings.LetterToParentsContentFontSize = 12;
        settings.LetterToParentsClosingFontSize = 11;
        // The parent letter hides offering times, shows rooms and uses the table layout.
        settings.ShowOfferingTimes = false;
        settings.ShowOfferingRooms = true;
        settings.UseTableFormatInLetter = true;

        settings.OnlineRegistrationLetterHeading = OnlineLetterHeading;
        settings.OnlineRegistrationLetterIntroText = OnlineLetterIntro;
        settings.OnlineRegistrationLetterMainText = OnlineLetterMainText;
        settings.OnlineRegistrationLetterClosingText = LetterEnding;
        settings.OnlineRegistrationLetterFontFamily = "Arial";
        settings.OnlineRegistrationLetterHeadingFontSize = 16;
        settings.OnlineRegistrationLetterContentFontSize = 12;
        settings.OnlineRegistrationLetterClosingFontSize = 11;

        settings.CancellationNoticeHeading = CancellationNoticeHeading;
        settings.CancellationNoticeText = CancellationNoticeText;
        settings.CancellationNoticeEnding = LetterEnding;

        settings.EmailParentLetterSubject = EmailParentLetterSubject;
        settings.EmailParentLetterBody = EmailParentLetterBody;

        settings.OnlineTitle = OnlineTitle;
        settings.OnlineDescription = OnlineDescription;
    }

    /// <summary>
    /// This closing is shared by the parent letter, the online registration letter and the
    /// cancellation notice. Its names and roles are written out here rather than built from the
    /// constants above, so changing those constants leaves this text unchanged.
    /// </summary>
    public static readonly string LetterEnding =
        "Viele Grüße,\nHeike Becker (Ganztagskoordinatorin)\nFranziska Meyer (Schulleiterin)";

    /// <summary>
    /// This is an HTML body. {Angebotsliste} stands on its own line between paragraphs, and the
    /// closing uses &lt;br/&gt; for its line breaks.
    /// </summary>
    public static readonly string EmailParentLetterBody =
        "<p>Sehr geehrte Eltern von {Vorname} {Nachname},</p>\n" +
        "<p>im Folgenden sind die Ganztagsangebote aufgelistet, die Ihr Kind wöchentlich wahrnimmt.</p>\n" +
        "{Angebotsliste}\n" +
        "<p>Viele Grüße<br/>\nHeike Becker (Ganztagskoordinatorin)<br/>\nFranziska Meyer (Schulleiterin)</p>";
}
