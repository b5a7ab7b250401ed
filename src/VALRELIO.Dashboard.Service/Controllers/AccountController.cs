/*
 * Signs dashboard users in with an authentication cookie, signs them out, and lets signed-in,
 * non-guest users change their own password. A login POST trims the name, waits on LoginThrottle
 * under a key built from the name and remote IP, looks the user up in DashboardUserStore and
 * verifies the password, then reports the outcome to the throttle before issuing claims. A
 * password change checks the fields, the repeat and PasswordPolicy, then verifies the current
 * password again before storing a new hash. Sessions with the guest claim are sent to the login
 * page, and a return URL is only followed when it is local.
 */
using System.Security.Claims;
using System.Globalization;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Dashboard.Service.Services;
using VALRELIO.Online.Protocol;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace VALRELIO.Dashboard.Service.Controllers;

/// <summary>
/// Anmeldung, Abmeldung und Passwortänderung am Dashboard.
/// </summary>
[AllowAnonymous]
public sealed class AccountController : Controller
{
    /// <summary>
    /// One message for both an unknown name and a wrong password, so the response does not reveal
    /// which of the two failed.
    /// </summary>
    private const string GenericLoginError = "Anmeldename oder Passwort ist falsch.";

    private const string GenericPasswordChangeError = "Das Passwort konnte nicht geändert werden. Bitte prüfen Sie Ihre Eingaben.";

    // Hash einer zufälligen, unbekannten Kennung. Wird verglichen, wenn
    // der angegebene Anmeldename nicht existiert, damit die Antwortzeit nicht
    // verrät, welche Anmeldenamen im System vorhanden sind.
    private static readonly string UnknownUserPasswordHash =
        PasswordHasher.Hash(Guid.NewGuid().ToString("N"));

    private readonly DashboardUserStore _userStore;
    private readonly LoginThrottle _loginThrottle;
    private readonly IOptionsMonitor<DashboardOptions> _options;
    private readonly ILogger<AccountController> _logger;

    public AccountController(
        DashboardUserStore userStore,
        LoginThrottle loginThrottle,
        IOptionsMonitor<DashboardOptions> options,
        ILogger<AccountController> logger)
    {
        _userStore = userStore;
        _loginThrottle = loginThrottle;
        _options = options;
        _logger = logger;
    }

    [HttpGet("anmeldung")]
    public IActionResult Login([FromQuery] string? returnUrl)
    {
        // A guest session counts as authenticated but still gets the form, so a guest can switch
        // to a real account; only real logins skip straight on.
        if (User.Identity?.IsAuthenticated == true && !User.HasClaim(c => c.Type == DashboardClaimTypes.Guest))
        {
            return RedirectToDashboard(returnUrl);
        }

        var options = _options.CurrentValue;
        return View(new LoginViewModel
        {
            ReturnUrl = returnUrl,
            LoginOptional = !options.RequireLogin
        });
    }

    [HttpPost("anmeldung")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(
        [FromForm] string? loginName,
        [FromForm] string? password,
        [FromForm] string? returnUrl,
        CancellationToken cancellationToken)
    {
        // LoginOptional is read from CurrentValue on each request, so a changed RequireLogin
        // setting shows up without a restart.
        var model = new LoginViewModel
        {
            LoginName = loginName?.Trim() ?? "",
            ReturnUrl = returnUrl,
            LoginOptional = !_options.CurrentValue.RequireLogin
        };

        // Only the name is trimmed; the password is used exactly as typed. Empty input returns
        // here without touching the throttle or the store.
        if (string.IsNullOrWhiteSpace(model.LoginName) || string.IsNullOrEmpty(password))
        {
            model.ErrorMessage = "Bitte Anmeldename und Passwort eingeben.";
            return View(model);
        }

        var throttleKey = $"{model.LoginName.ToLowerInvariant()}|{HttpContext.Connection.RemoteIpAddress}";
        // The wait comes before lookup and verification, so correct attempts under a throttled key
        // are delayed too.
        await _loginThrottle.DelayAsync(throttleKey, cancellationToken);

        var user = await _userStore.FindByLoginNameAsync(model.LoginName, cancellationToken);
        // For an unknown user this result is computed but discarded by the null check below.
        var passwordOk = PasswordHasher.Verify(
            password,
            user?.PasswordHash ?? UnknownUserPasswordHash);
        if (user is null || !passwordOk)
        {
            _loginThrottle.RegisterFailure(throttleKey);
            _logger.LogWarning(
                "Anmeldung fehlgeschlagen für {LoginName} von {RemoteIp}.",
                model.LoginName,
                HttpContext.Connection.RemoteIpAddress);
            model.ErrorMessage = GenericLoginError;
            return View(model);
        }

        // Only the successful case reaches here; failures were reported under the same key above.
        _loginThrottle.RegisterSuccess(throttleKey);

        // The LoginName claim is what the password change uses to find the user again, and the
        // role claim feeds the authorization policies; no guest claim is added, so IsGuest is
        // false for this session.
        var identity = new ClaimsIdentity(
            new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString(CultureInfo.InvariantCulture)),
                new Claim(ClaimTypes.Name, user.DisplayName),
                new Claim(DashboardClaimTypes.LoginName, user.LoginName),
                new Claim(ClaimTypes.Role, user.Role)
            },
            CookieAuthenticationDefaults.AuthenticationScheme);
        // IsPersistent keeps the cookie beyond the browser session; signing in replaces whatever
        // principal the cookie held before, including a guest one.
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(identity),
            new AuthenticationProperties { IsPersistent = true });

        _logger.LogInformation("Anmeldung erfolgreich: {LoginName} (Rolle {Role}).", user.LoginName, user.Role);
        return RedirectToDashboard(returnUrl);
    }

    [HttpPost("abmelden")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout()
    {
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // User still holds the principal that came with this request, so the logged name is the
        // one just signed out.
        _logger.LogInformation("Benutzer {User} hat sich abgemeldet.", User.Identity?.Name);
        return RedirectToAction(nameof(DashboardController.Index), "Dashboard");
    }

    [HttpGet("kein-zugriff")]
    public IActionResult Denied()
    {
        return View();
    }

    [HttpGet("passwort")]
    [Authorize(Policy = DashboardPolicies.Betreuung)]
    public IActionResult Password()
    {
        // Guests are redirected to the login page with this page as return target instead of
        // seeing the form.
        if (IsGuest())
        {
            return RedirectToLoginWithReturnUrl();
        }

        // The length is only passed to the view; the check on submit is done by
        // PasswordPolicy.Validate.
        return View(new ChangePasswordViewModel
        {
            MinPasswordLength = 10
        });
    }

    [HttpPost("passwort")]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = DashboardPolicies.Betreuung)]
    public async Task<IActionResult> Password(
        [FromForm] string? currentPassword,
        [FromForm] string? newPassword,
        [FromForm] string? newPasswordRepeat,
        CancellationToken cancellationToken)
    {
        if (IsGuest())
        {
            return RedirectToLoginWithReturnUrl();
        }

        var model = new ChangePasswordViewModel { MinPasswordLength = 10 };

        if (string.IsNullOrEmpty(currentPassword) ||
            string.IsNullOrEmpty(newPassword) ||
            string.IsNullOrEmpty(newPasswordRepeat))
        {
            model.ErrorMessage = "Bitte füllen Sie alle Felder aus.";
            return View(model);
        }

        // Ordinal comparison: the two entries must match character for character, case included.
        if (!string.Equals(newPassword, newPasswordRepeat, StringComparison.Ordinal))
        {
            model.ErrorMessage = "Die beiden neuen Passwörter stimmen nicht überein.";
            return View(model);
        }

        var validation = PasswordPolicy.Validate(newPassword, null);
        if (!validation.IsValid)
        {
            model.ErrorMessage = validation.Error ?? "Das neue Passwort ist ungültig.";
            return View(model);
        }

        // The user is found again through the LoginName claim from the cookie; a missing claim
        // becomes "" and ends in the generic error below.
        var loginName = User.FindFirst(DashboardClaimTypes.LoginName)?.Value ?? "";
        var user = await _userStore.FindByLoginNameAsync(loginName, cancellationToken);
        var currentOk = PasswordHasher.Verify(
            currentPassword,
            user?.PasswordHash ?? UnknownUserPasswordHash);
        // Unknown user and wrong current password produce the same generic message.
        if (user is null || !currentOk)
        {
            _logger.LogWarning(
                "Passwort ändern fehlgeschlagen (aktuelles Passwort falsch oder Benutzer unbekannt): {LoginName} von {RemoteIp}.",
                loginName,
                HttpContext.Connection.RemoteIpAddress);
            model.ErrorMessage = GenericPasswordChangeError;
            return View(model);
        }

        // Only a new hash is stored; the current session cookie stays valid. A false result shows
        // the generic error and logs no change.
        var updated = await _userStore.UpdatePasswordHashAsync(
            user.Id,
            PasswordHasher.Hash(newPassword),
            cancellationToken);
        if (!updated)
        {
            model.ErrorMessage = GenericPasswordChangeError;
            return View(model);
        }

        _logger.LogInformation("Passwort geändert: {LoginName}.", user.LoginName);
        model.SuccessMessage = "Ihr Passwort wurde geändert.";
        return View(model);
    }

    private bool IsGuest()
    {
        return User.HasClaim(c => c.Type == DashboardClaimTypes.Guest);
    }

    private IActionResult RedirectToLoginWithReturnUrl()
    {
        // Only path base and path are kept, so any query string of the current request is dropped,
        // unlike in DenyGuestAttribute.
        return RedirectToAction(nameof(Login), new { returnUrl = Request.PathBase + Request.Path });
    }

    private IActionResult RedirectToDashboard(string? returnUrl)
    {
        // IsLocalUrl rejects absolute URLs and protocol-relative ones such as "//host/x", so
        // returnUrl cannot lead to another site; anything else falls back to the dashboard index.
        if (!string.IsNullOrWhiteSpace(returnUrl) && Url.IsLocalUrl(returnUrl))
        {
            return Redirect(returnUrl);
        }

        return RedirectToAction(nameof(DashboardController.Index), "Dashboard");
    }
}
