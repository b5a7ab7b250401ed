/*
 * Admin-only MVC controller under "benutzer" that lists, creates, edits, deletes and resets
 * passwords for dashboard accounts. Every action first sends guest sessions to the login page.
 * Each POST action trims and checks its form input, reloads the user list from the store where it
 * needs a target or an admin count, logs only successful changes, and ends in Back. Back puts the
 * message in TempData and redirects to Index, which reads that message and rebuilds the view
 * model. The optional "bearbeiten" id reopens one editor after a failed change. The only remaining
 * Admin can neither lose the role nor be deleted, and nobody can delete their own account.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Dashboard.Service.Services;
using VALRELIO.Online.Protocol;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VALRELIO.Dashboard.Service.Controllers
{
    /// <summary>
    /// Benutzerverwaltung (nur die Rolle <c>Admin</c>).
    /// </summary>
    [Authorize(Policy = DashboardPolicies.Admin)]
    [Route("benutzer")]
    public sealed class UsersController : Controller
    {
        /// <summary>
        /// Source of the user list and target of every change; each action reloads the list from
        /// here rather than keeping any state between requests.
        /// </summary>
        private readonly DashboardUserStore _userStore;
        private readonly LicenseApiKeyService _licenseApiKeyService;
        /// <summary>
        /// CurrentValue is read on each request, so a reloaded RequireLogin value takes effect
        /// without a restart.
        /// </summary>
        private readonly IOptionsMonitor<DashboardOptions> _options;
        private readonly ILogger<UsersController> _logger;

        public UsersController(DashboardUserStore userStore, LicenseApiKeyService licenseApiKeyService, IOptionsMonitor<DashboardOptions> options, ILogger<UsersController> logger)
        {
            _userStore = userStore;
            _licenseApiKeyService = licenseApiKeyService;
            _options = options;
            _logger = logger;
        }

        /// <summary>
        /// Renders the list; a null "bearbeiten" means no editor is open.
        /// </summary>
        [HttpGet("")]
        public async Task<IActionResult> Index([FromQuery] long? bearbeiten, CancellationToken cancellationToken)
        {
            if (IsGuest())
            {
                return RedirectToLogin();
            }

            var model = await BuildModelAsync(bearbeiten, cancellationToken);
            // Reading TempData through the indexer marks the entry for deletion, so a message set
            // by Back appears once and is gone after the next reload.
            model.SuccessMessage = TempData["UsersSuccess"] as string;
            model.ErrorMessage = TempData["UsersError"] as string;
            return View(model);
        }

        /// <summary>
        /// Checks run in this order: both names present, no whitespace in the login, a known role,
        /// then the password pair; the first failure is reported alone.
        /// </summary>
        [HttpPost("anlegen")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create([FromForm] string loginName, [FromForm] string displayName, [FromForm] string password, [FromForm] string passwordRepeat, [FromForm] string role, CancellationToken cancellationToken)
        {
            if (IsGuest())
            {
                return RedirectToLogin();
            }

            // Null form fields become empty strings so the Length checks below also catch missing
            // fields.
            var login = (loginName ?? "").Trim();
            var display = (displayName ?? "").Trim();
            var selectedRole = (role ?? "").Trim();

            if (login.Length == 0 || display.Length == 0)
            {
                return Back(false, "Bitte geben Sie einen Anmeldenamen und einen Anzeigenamen ein.");
            }

            // Trim already removed outer spaces, so this catches inner whitespace: "f meyer" or a
            // tab inside the name is rejected.
            if (login.Any(char.IsWhiteSpace))
            {
                return Back(false, "Der Anmeldename darf keine Leerzeichen enthalten (z. B. „f.meyer“).");
            }

            // Ordinal comparison after trimming, so the role must match a DashboardRoles entry
            // exactly, including case.
            if (!DashboardRoles.All.Contains(selectedRole, StringComparer.Ordinal))
            {
                return Back(false, "Bitte wählen Sie eine Rolle aus.");
            }

            var passwordError = ValidateNewPassword(password, passwordRepeat);
            if (passwordError != null)
            {
                return Back(false, passwordError);
            }

            // Only the hash reaches the store; the store's result decides success, and its message
            // is shown either way.
            var result = await _userStore.CreateAsync(login, display, PasswordHasher.Hash(password), selectedRole, cancellationToken);

            if (result.Success)
            {
                // The password itself is deliberately NOT logged.
                _logger.LogInformation("Benutzerverwaltung: {Actor} hat den Benutzer {LoginName} mit der Rolle {Role} angelegt.", CurrentLoginName(), login, selectedRole);
            }

            // No editor id is passed, so a failed create returns to the plain list.
            return Back(result.Success, result.Message);
        }

        /// <summary>
        /// Changes only display name and role; passwords go through ResetPassword.
        /// </summary>
        [HttpPost("aendern")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Update([FromForm] long userId, [FromForm] string displayName, [FromForm] string role, CancellationToken cancellationToken)
        {
            if (IsGuest())
            {
                return RedirectToLogin();
            }

            var display = (displayName ?? "").Trim();
            var selectedRole = (role ?? "").Trim();

            if (display.Length == 0)
            {
                return Back(false, "Bitte geben Sie einen Anzeigenamen ein.", keepEditorOpenFor: userId);
            }

            if (!DashboardRoles.All.Contains(selectedRole, StringComparer.Ordinal))
            {
                return Back(false, "Bitte wählen Sie eine Rolle aus.", keepEditorOpenFor: userId);
            }

            // The full list serves both the existence check and the admin count for the last-admin
            // rule.
            var users = await _userStore.GetAllAsync(cancellationToken);
            var target = users.FirstOrDefault(u => u.Id == userId);
            if (target == null)
            {
                return Back(false, "Dieser Benutzer existiert nicht mehr. Bitte laden Sie die Seite neu.");
            }

            // Never downgrade the last admin away.
            if (IsLastAdmin(users, target) && selectedRole != DashboardRoles.Admin)
            {
                return Back(false, $"„{target.LoginName}“ ist das einzige Konto mit der Rolle Admin. Legen Sie zuerst einen weiteren Admin an, bevor Sie die Rolle ändern.", keepEditorOpenFor: userId);
            }

            // The login name for the log entry comes from the list loaded above.
            var result = await _userStore.UpdateAsync(userId, display, selectedRole, cancellationToken);

            if (result.Success)
            {
                _logger.LogInformation("Benutzerverwaltung: {Actor} hat den Benutzer {LoginName} geändert (Rolle {Role}).", CurrentLoginName(), target.LoginName, selectedRole);
            }

            // The editor id is passed in every case, but Back only uses it when the update failed.
            return Back(result.Success, result.Message, keepEditorOpenFor: userId);
        }

        /// <summary>
        /// Password rules are checked before the user lookup, so a mismatch costs no store read.
        /// </summary>
        [HttpPost("passwort-zuruecksetzen")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ResetPassword([FromForm] long userId, [FromForm] string password, [FromForm] string passwordRepeat, CancellationToken cancellationToken)
        {
            if (IsGuest())
            {
                return RedirectToLogin();
            }

            var passwordError = ValidateNewPassword(password, passwordRepeat);
            if (passwordError != null)
            {
                return Back(false, passwordError, keepEditorOpenFor: userId);
            }

            var users = await _userStore.GetAllAsync(cancellationToken);
            var target = users.FirstOrDefault(u => u.Id == userId);
            if (target == null)
            {
                return Back(false, "Dieser Benutzer existiert nicht mehr. Bitte laden Sie die Seite neu.");
            }

            // A false result keeps the editor open so the administrator can retry without
            // reselecting the user.
            var updated = await _userStore.UpdatePasswordHashAsync(userId, PasswordHasher.Hash(password), cancellationToken);
            if (!updated)
            {
                return Back(false, "Das Passwort konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.", keepEditorOpenFor: userId);
            }

            // The password itself is never logged.
            _logger.LogInformation("Benutzerverwaltung: {Actor} hat das Passwort von {LoginName} zurückgesetzt.", CurrentLoginName(), target.LoginName);

            // The login name in the message tells the administrator which account now has the new
            // password.
            return Back(true, $"Das Passwort von „{target.LoginName}“ wurde geändert. Bitte geben Sie es der Person persönlich weiter.");
        }

        /// <summary>
        /// Refuses a missing target, the caller's own account and the last Admin, in that order,
        /// before asking the store to delete.
        /// </summary>
        [HttpPost("loeschen")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete([FromForm] long userId, CancellationToken cancellationToken)
        {
            if (IsGuest())
            {
                return RedirectToLogin();
            }

            var users = await _userStore.GetAllAsync(cancellationToken);
            var target = users.FirstOrDefault(u => u.Id == userId);
            if (target == null)
            {
                return Back(false, "Dieser Benutzer existiert nicht mehr. Bitte laden Sie die Seite neu.");
            }

            // Would kill the session that is performing the deletion.
            if (target.Id == CurrentUserId())
            {
                return Back(false, "Sie können Ihr eigenes Konto nicht löschen. Bitte lassen Sie das von einem anderen Admin erledigen.", keepEditorOpenFor: userId);
            }

            // Example: with one Admin and three other users, deleting that Admin is refused; with
            // two Admins, either can be deleted.
            if (IsLastAdmin(users, target))
            {
                return Back(false, $"„{target.LoginName}“ ist das einzige Konto mit der Rolle Admin und kann nicht gelöscht werden. Legen Sie zuerst einen weiteren Admin an.", keepEditorOpenFor: userId);
            }

            // The store receives the login name in addition to the id.
            var result = await _userStore.DeleteAsync(userId, target.LoginName, cancellationToken);

            if (result.Success)
            {
                _logger.LogInformation("Benutzerverwaltung: {Actor} hat den Benutzer {LoginName} gelöscht.", CurrentLoginName(), target.LoginName);
            }

            return Back(result.Success, result.Message, keepEditorOpenFor: userId);
        }

        /// <summary>
        /// Loads the list once and derives the per-user flags from that same snapshot, so "is
        /// current user" and "is last admin" are consistent with each other.
        /// </summary>
        private async Task<DashboardUserManagementViewModel> BuildModelAsync(long? editUserId, CancellationToken cancellationToken)
        {
            var users = await _userStore.GetAllAsync(cancellationToken);
            var currentUserId = CurrentUserId();

            return new DashboardUserManagementViewModel
            {
                SchoolName = _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner",
                Roles = DashboardRoles.All,
                MinPasswordLength = 10,
                LoginOptional = !_options.CurrentValue.RequireLogin,
                EditUserId = editUserId,
                Users = users
                    .Select(u => new DashboardUserListItem(
                        u.Id,
                        u.LoginName,
                        u.DisplayName,
                        u.Role,
                        u.UpdatedAt,
                        u.Id == currentUserId,
                        IsLastAdmin(users, u)))
                    .ToList()
            };
        }

        /// <summary>
        /// True only for an Admin when the list holds at most one Admin. Example: [A Admin, B
        /// other] gives A true, B false; with two Admins both are false. Roles are compared with
        /// ordinal string equality.
        /// </summary>
        private static bool IsLastAdmin(System.Collections.Generic.IReadOnlyList<DashboardUserSummary> users, DashboardUserSummary user)
            => user.Role == DashboardRoles.Admin && users.Count(u => u.Role == DashboardRoles.Admin) <= 1;

        /// <summary>
        /// Null when the password is acceptable; otherwise a message that can be shown as-is.
        /// </summary>
        private string? ValidateNewPassword(string password, string passwordRepeat)
        {
            // Both fields must be non-empty and identical (ordinal, so case and spaces count)
            // before PasswordPolicy runs; a failing policy without error text still yields a
            // generic message.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(passwordRepeat))
            {
                return "Bitte geben Sie das Passwort zweimal ein.";
            }

            if (!string.Equals(password, passwordRepeat, StringComparison.Ordinal))
            {
                return "Die beiden Passwörter stimmen nicht überein.";
            }

            var validation = PasswordPolicy.Validate(password, null);
            return validation.IsValid ? null : (validation.Error ?? "Das Passwort ist ungültig.");
        }

        /// <summary>
        /// Post/Redirect/Get step shared by all POST actions: the message survives the redirect in
        /// TempData, so reloading the result page does not resubmit the form.
        /// </summary>
        private IActionResult Back(bool success, string message, long? keepEditorOpenFor = null)
        {
            // The key depends on success; Index reads both keys, so exactly one banner type is
            // filled per redirect.
            TempData[success ? "UsersSuccess" : "UsersError"] = message;

            // A failed mutation keeps its editor open so the administrator's input is not lost.
            if (!success && keepEditorOpenFor != null)
            {
                // The route value name matches Index's "bearbeiten" parameter, so model binding
                // reopens that user's editor.
                return RedirectToAction(nameof(Index), new { bearbeiten = keepEditorOpenFor });
            }

            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Presence of any claim of the guest type is enough; its value is ignored.
        /// </summary>
        private bool IsGuest()
            => User.HasClaim(c => c.Type == DashboardClaimTypes.Guest);

        /// <summary>
        /// Tries the login-name claim, then the identity name, then "?", so log entries always name
        /// an actor.
        /// </summary>
        private string CurrentLoginName()
            => User.FindFirst(DashboardClaimTypes.LoginName)?.Value ?? User.Identity?.Name ?? "?";

        /// <summary>
        /// A missing or non-numeric NameIdentifier gives null, which matches no user id, so no user
        /// is then flagged as the current one.
        /// </summary>
        private long? CurrentUserId()
            => long.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

        /// <summary>
        /// returnUrl combines PathBase and Path only; a query such as "?bearbeiten=5" is not
        /// carried back after login.
        /// </summary>
        private IActionResult RedirectToLogin()
            => RedirectToAction("Login", "Account", new { returnUrl = Request.PathBase + Request.Path });
    }
}
