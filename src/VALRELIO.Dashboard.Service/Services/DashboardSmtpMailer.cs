/*
 * Sends HTML mail through the SMTP settings of an AppSettings row. Callers first pick recipients
 * with ResolveRecipients and then call SendAsync, which checks the configuration again. In test
 * mode the BCC addresses replace the real recipients. Otherwise the BCC addresses are added as
 * blind copies. Configuration gaps and the caught send errors come back as a message, not as an
 * exception.
 */
using System.Net;
using System.Net.Mail;
using VALRELIO.Entities;
using VALRELIO.Helpers;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Versendet E-Mails mit den SMTP-Einstellungen der AppSettings-Zeile des Ganztagsplaners.
/// Im Testmodus geht jede Nachricht nur an die BCC-Adresse.
/// </summary>
public sealed class DashboardSmtpMailer
{
    private readonly ILogger<DashboardSmtpMailer> _logger;

    public DashboardSmtpMailer(ILogger<DashboardSmtpMailer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The server must be non-blank and the sender must pass ParentEmailHelper.IsSingleValid; a
    /// null sender is checked as an empty string.
    /// </summary>
    public bool IsConfigured(AppSettings? settings)
        => settings != null
           && !string.IsNullOrWhiteSpace(settings.SmtpServer)
           && ParentEmailHelper.IsSingleValid(settings.SmtpFromEmail ?? "");

    /// <summary>Empfänger einer Nachricht: die gültigen Elternadressen, im Testmodus nur die BCC-Adresse.</summary>
    public IReadOnlyList<string> ResolveRecipients(AppSettings settings, string? parentEmail)
    {
        // In test mode the parent address is ignored entirely, so real parents receive nothing.
        if (settings.SmtpTestMode)
        {
            return ParentEmailHelper.ParseValid(settings.SmtpBccEmail);
        }

        return ParentEmailHelper.ParseValid(parentEmail);
    }

    public async Task<(bool Ok, string? Error)> SendAsync(
        AppSettings settings,
        IReadOnlyList<string> recipients,
        string subject,
        string html,
        CancellationToken cancellationToken)
    {
        // These checks come before any message is built, so an unconfigured or empty send returns
        // a message without touching the network.
        if (!IsConfigured(settings))
        {
            return (false, "E-Mail-Versand ist nicht eingerichtet.");
        }

        if (recipients.Count == 0)
        {
            return (false, "Keine gültige Empfängeradresse.");
        }

        try
        {
            using var message = new MailMessage
            {
                From = new MailAddress(settings.SmtpFromEmail.Trim(), settings.SmtpFromName),
                Subject = subject,
                Body = html,
                IsBodyHtml = true
            };
            foreach (var recipient in recipients)
            {
                message.To.Add(recipient);
            }

            // In test mode the BCC addresses are already the To recipients, so adding them again
            // is skipped.
            if (!settings.SmtpTestMode)
            {
                foreach (var bcc in ParentEmailHelper.ParseValid(settings.SmtpBccEmail))
                {
                    message.Bcc.Add(bcc);
                }
            }

            using var client = new SmtpClient(settings.SmtpServer.Trim(), settings.SmtpPort)
            {
                EnableSsl = settings.SmtpUseSsl,
                DeliveryMethod = SmtpDeliveryMethod.Network
            };
            // Without a username no credentials are set on the client.
            if (!string.IsNullOrWhiteSpace(settings.SmtpUsername))
            {
                client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);
            }

            await client.SendMailAsync(message, cancellationToken);
            return (true, null);
        }
        catch (Exception ex) when (ex is SmtpException or InvalidOperationException or FormatException)
        {
            _logger.LogWarning(ex, "E-Mail an {Recipients} konnte nicht gesendet werden.", string.Join("; ", recipients));
            return (false, ex.Message);
        }
    }
}
