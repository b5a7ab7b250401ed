/*
 * Serves the daily operations pages: child search and profile, pickup contacts, course
 * cancellation notices, lists, course occupancy, same-day reassignments and status pages. All data
 * work goes to IOperationsService. Each action reads role, name and permission flags from the
 * current claims through the private properties at the end and passes them to the service. Write
 * actions are POSTs that need the Verwaltung policy, the DenyGuest filter and an antiforgery
 * token, and they also check IsRealUser before calling the service. Write results come back either
 * as JSON or as an OpsSuccess/OpsError TempData message followed by a redirect.
 */
using System.Security.Claims;
using VALRELIO.Dashboard.Service.Filters;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Dashboard.Service.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace VALRELIO.Dashboard.Service.Controllers;

// Hol- und Bringdienst und Kursbetrieb für den Dauerbetrieb. Anzeigen steht allen im für den
// Tagesbetrieb freigeschalteten Bereich offen, Änderungen brauchen
// Verwaltung plus eine persönliche Anmeldung.
[Authorize(Policy = DashboardPolicies.Betreuung)]
public sealed class OperationsController : Controller
{
    /// <summary>
    /// The injected service is the only state the controller holds; everything else comes from the
    /// request and its user.
    /// </summary>
    private readonly IOperationsService _operations;

    public OperationsController(IOperationsService operations)
    {
        _operations = operations;
    }

    // Kind suchen und sehen, wer abholt; mit id öffnet sich die Karte gleich.
    [HttpGet("kind")]
    public async Task<IActionResult> Kind([FromQuery] string? q, [FromQuery] int? id, CancellationToken cancellationToken)
    {
        // The pattern `is > 0` is false for null, zero and negative ids, so a request with id=0
        // falls through to the name search with q.
        if (id is > 0)
        {
            // Pickup editing is offered only when CanEditPickup holds. A null view from the
            // service becomes a 404.
            var view = await _operations.GetChildAsync(id.Value, CurrentRole, CurrentName, CanSeeContacts, CanEditPickup, true, cancellationToken);
            return view is null ? NotFound() : View("KindProfil", view);
        }

        return View(await _operations.SearchChildrenAsync(q, CurrentRole, CurrentName, cancellationToken));
    }

    // Die Karte für die Übersicht: ohne eigene Seite, sie öffnet sich als Fenster.
    // Reine Anzeige, Abholungen lassen sich hier nicht bearbeiten.
    [HttpGet("kind/karte")]
    public async Task<IActionResult> KindKarte([FromQuery] int id, CancellationToken cancellationToken)
    {
        if (id <= 0)
        {
            return NotFound();
        }

        // Same lookup as the full profile, but the edit flag is fixed to false, so the window
        // stays read-only even for users who may edit.
        var view = await _operations.GetChildAsync(id, CurrentRole, CurrentName, CanSeeContacts, false, true, cancellationToken);
        // PartialView renders without the layout, so the fragment can be inserted into the
        // overview page.
        return view is null ? NotFound() : PartialView("_ChildProfileModal", view);
    }

    // Namenssuche für die Eingabemaske: liefert die Treffer als JSON,
    // gekürzt auf das, was die Maske braucht.
    [HttpGet("kind/treffer")]
    public async Task<IActionResult> KindTreffer([FromQuery] string? q, CancellationToken cancellationToken)
    {
        // Uses the same search as the Kind page, so the hits and role filtering match what the
        // full page would show.
        var result = await _operations.SearchChildrenAsync(q, CurrentRole, CurrentName, cancellationToken);
        // Each hit is projected to an anonymous object with camelCase names that carries only
        // these six fields.
        return Json(new
        {
            query = result.Query,
            hits = result.Hits.Select(h => new
            {
                studentId = h.StudentId,
                studentName = h.StudentName,
                schoolClass = h.SchoolClass,
                todayOfferings = h.TodayOfferings,
                statusLabel = h.StatusLabel,
                statusKey = h.StatusKey
            })
        });
    }

    // Hol- und Bringeintrag anlegen (ohne Id) oder aendern (mit Id).
    [HttpPost("kind/abholung")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SavePickup(
        [FromForm] int studentId,
        [FromForm] int? pickupId,
        [FromForm] string? name,
        [FromForm] string? relationship,
        [FromForm] string? phone,
        [FromForm] string? note,
        CancellationToken cancellationToken)
    {
        // The policy and DenyGuest attributes run first. This check additionally requires an
        // authenticated identity without the guest claim.
        if (!IsRealUser)
        {
            return JsonOrRedirect(false, "Bitte zuerst anmelden.", studentId);
        }

        // The current user's name goes along with the request.
        var result = await _operations.SavePickupAsync(new PickupSaveRequest(studentId, pickupId, name, relationship, phone, note), CurrentName, cancellationToken);
        return JsonOrRedirect(result.Success, result.Message, studentId);
    }

    /// <summary>
    /// Deletion is by pickupId alone; studentId is used only to return to that child's profile.
    /// </summary>
    [HttpPost("kind/abholung/loeschen")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeletePickup([FromForm] int pickupId, [FromForm] int studentId, CancellationToken cancellationToken)
    {
        if (!IsRealUser)
        {
            return JsonOrRedirect(false, "Bitte zuerst anmelden.", studentId);
        }

        var result = await _operations.DeletePickupAsync(pickupId, cancellationToken);
        return JsonOrRedirect(result.Success, result.Message, studentId);
    }

    // Die Übersichtsseite der Organisation mit den Kennzahlen.
    [HttpGet("organisation")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    public async Task<IActionResult> Organisation(CancellationToken cancellationToken)
    {
        // Only the school name, data timestamp and KPIs from the home data reach the view.
        var home = await _operations.GetHomeAsync(CurrentRole, CurrentName, cancellationToken);
        return View(new OrganisationHubViewModel(home.SchoolName, home.DataTimestamp, home.Kpis));
    }

    // Ausfallmeldung für einen Kurs an einem Tag: die Vorschau zeigt, was gemeldet wird,
    // Senden meldet den Ausfall.
    [HttpGet("ausfall")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    public async Task<IActionResult> Ausfall(CancellationToken cancellationToken)
    {
        return View(await _operations.GetCancellationPageAsync(cancellationToken));
    }

    [HttpGet("ausfall/vorschau")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    public async Task<IActionResult> AusfallVorschau([FromQuery] int offeringId, [FromQuery] string date, [FromQuery] string? info, CancellationToken cancellationToken)
    {
        // A missing date, or one the current culture cannot parse, silently becomes today, so the
        // preview shows today's cancellation.
        if (!DateTime.TryParse(date, out var day))
        {
            day = DateTime.Today;
        }

        // A null preview is answered with 404 rather than an empty JSON body.
        var preview = await _operations.PreviewCancellationAsync(offeringId, day, info, cancellationToken);
        return preview is null ? NotFound() : Json(preview);
    }

    [HttpPost("ausfall/senden")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AusfallSenden([FromForm] int offeringId, [FromForm] string date, [FromForm] string? info, CancellationToken cancellationToken)
    {
        if (!IsRealUser)
        {
            // The refusal uses the same result type as a real send, with its three counts at zero,
            // so the client can handle both responses the same way.
            return Json(new CancellationSendResult(false, "Der Versand braucht eine persönliche Anmeldung.", 0, 0, 0));
        }

        // Uses the same fallback as the preview, so the same date string always resolves to the
        // same day in both steps.
        if (!DateTime.TryParse(date, out var day))
        {
            day = DateTime.Today;
        }

        var result = await _operations.SendCancellationAsync(offeringId, day, info, CurrentName, cancellationToken);
        return Json(result);
    }

    // Listen für die angemeldete Rolle.
    [HttpGet("listen")]
    public async Task<IActionResult> Listen(CancellationToken cancellationToken)
    {
        // This page is open under the class-wide Betreuung policy; what the lists contain depends
        // on the role and name passed along.
        return View(await _operations.GetListsAsync(CurrentRole, CurrentName, cancellationToken));
    }

    // Belegung der Kurse.
    [HttpGet("belegung")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    public async Task<IActionResult> Belegung(CancellationToken cancellationToken)
    {
        return View(await _operations.GetOccupancyAsync(cancellationToken));
    }

    // Umbuchung eines Kindes für heute von einem Kurs in einen anderen.
    [HttpGet("umbuchung")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    public async Task<IActionResult> Umbuchung(CancellationToken cancellationToken)
    {
        // IsRealUser is passed so the page can reflect whether the current user is able to save
        // reassignments.
        return View(await _operations.GetReassignmentPageAsync(IsRealUser, cancellationToken));
    }

    [HttpPost("umbuchung")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UmbuchungSpeichern(
        [FromForm] int studentId,
        [FromForm] int fromOfferingId,
        [FromForm] int toOfferingId,
        CancellationToken cancellationToken)
    {
        // Unlike the pickup actions, reassignment always answers with TempData and a redirect back
        // to the page, never with JSON.
        if (!IsRealUser)
        {
            TempData["OpsError"] = "Umbuchungen brauchen eine persönliche Anmeldung.";
            return RedirectToAction(nameof(Umbuchung));
        }

        var result = await _operations.ReassignTodayAsync(new ReassignRequest(studentId, fromOfferingId, toOfferingId), CurrentName, cancellationToken);
        // The message lands under OpsSuccess or OpsError depending on the outcome, and the
        // redirect shows it on the reassignment page.
        TempData[result.Success ? "OpsSuccess" : "OpsError"] = result.Message;
        return RedirectToAction(nameof(Umbuchung));
    }

    // Zurücksetzen einer Umbuchung auf die Stammbelegung.
    [HttpPost("umbuchung/loeschen")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UmbuchungLoeschen([FromForm] int id, CancellationToken cancellationToken)
    {
        if (!IsRealUser)
        {
            TempData["OpsError"] = "Bitte zuerst anmelden.";
            return RedirectToAction(nameof(Umbuchung));
        }

        // The id names the reassignment entry to reset, not the child.
        var result = await _operations.ClearReassignmentAsync(id, cancellationToken);
        TempData[result.Success ? "OpsSuccess" : "OpsError"] = result.Message;
        return RedirectToAction(nameof(Umbuchung));
    }

    // Code Verwaltung: Zustand der Codes.
    [HttpGet("codes")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    public async Task<IActionResult> Codes(CancellationToken cancellationToken)
    {
        // Read-only status view with no user-specific arguments.
        return View(await _operations.GetCodesHealthAsync(cancellationToken));
    }

    // Kursübersicht mit dem Zustand der Kurse.
    [HttpGet("kursuebersicht")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [DenyGuest]
    public async Task<IActionResult> Kursuebersicht(CancellationToken cancellationToken)
    {
        // Like Codes, the view depends only on the service data, not on role or name.
        return View(await _operations.GetCourseHealthAsync(cancellationToken));
    }

    /// <summary>
    /// Only a header whose value is exactly "fetch" gets a JSON {success, message} answer. Any
    /// other request gets the message in TempData and a redirect to Kind with the child's id, which
    /// opens the profile directly.
    /// </summary>
    private IActionResult JsonOrRedirect(bool success, string message, int studentId)
    {
        if (Request.Headers["X-Requested-With"] == "fetch")
        {
            return Json(new { success, message });
        }

        TempData[success ? "OpsSuccess" : "OpsError"] = message;
        return RedirectToAction(nameof(Kind), new { id = studentId });
    }

    // Ohne Rollenangabe gilt Verwaltung.
    private string CurrentRole => User.FindFirstValue(ClaimTypes.Role) ?? DashboardRoles.Verwaltung;

    /// <summary>
    /// The name is trimmed. Without an identity or name, "Gast" is used, and that value goes to the
    /// service as the acting user.
    /// </summary>
    private string CurrentName => User.Identity?.Name?.Trim() ?? "Gast";

    /// <summary>
    /// Only the presence of the guest claim type matters; its value is not checked.
    /// </summary>
    private bool IsGuest => User.HasClaim(claim => claim.Type == DashboardClaimTypes.Guest);

    /// <summary>
    /// Used by every write action as the extra check on top of the attribute filters.
    /// </summary>
    private bool IsRealUser => (User.Identity?.IsAuthenticated ?? false) && !IsGuest;

    /// <summary>
    /// Tests real role claims via IsInRole, so the Verwaltung fallback in CurrentRole does not
    /// grant contact access to a user without a role claim.
    /// </summary>
    private bool CanSeeContacts => IsRealUser
                                   && (User.IsInRole(DashboardRoles.Admin) || User.IsInRole(DashboardRoles.Verwaltung));

    /// <summary>
    /// Evaluates to the same value as CanSeeContacts, since CanSeeContacts already requires
    /// IsRealUser.
    /// </summary>
    private bool CanEditPickup => CanSeeContacts && IsRealUser;
}
