using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models;

/// <summary>
/// View model for the whole cancellation page.
/// </summary>
/// <param name="SchoolName">Session's school name.</param>
/// <param name="DataTimestamp">Snapshot timestamp of the session data.</param>
/// <param name="CanSend">True when the user may send the cancellation; false makes the page read-only.</param>
/// <param name="SmtpConfigured">True when sending mail via SMTP is configured.</param>
/// <param name="TestMode">True when the dashboard is configured for testing.</param>
/// <param name="SmtpHint">A hint where to configure SMTP; empty when not needed.</param>
/// <param name="Offerings">Offerings that can be chosen on the page.</param>
public sealed record CancellationPageViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    bool CanSend,
    bool SmtpConfigured,
    bool TestMode,
    string SmtpHint,
    IReadOnlyList<CancellationOfferingOption> Offerings)
{
}

/// <summary>
/// One row of the offerings choice on the cancellation page, with participant counts.
/// </summary>
public sealed record CancellationOfferingOption(
    int OfferingId,
    string Label,
    int ParticipantCount,
    int MissingEmailCount)
{
}

/// <summary>
/// Result of the cancellation preview - echoes the chosen inputs and lists the recipients.
/// </summary>
public sealed record CancellationPreviewViewModel(
    int OfferingId,
    string OfferingLabel,
    DateTime Date,
    string AdditionalInformation,
    bool DateMatchesWeekday,
    string DateHint,
    bool SmtpConfigured,
    bool TestMode,
    string TestModeEmail,
    IReadOnlyList<CancellationRecipientRow> Recipients,
    int OkCount,
    int MissingEmailCount)
{
}
