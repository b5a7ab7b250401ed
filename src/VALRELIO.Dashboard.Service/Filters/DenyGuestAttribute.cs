/*
 * Runs before each action it decorates and, for a principal carrying the guest claim, sets a
 * redirect to AccountController.Login so the action never executes; other users pass through
 * unchanged.
 */
using VALRELIO.Dashboard.Service.Controllers;
using VALRELIO.Dashboard.Service.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace VALRELIO.Dashboard.Service.Filters;

/// <summary>
/// Lehnt Aktionen für Gast-Sessions (Claim <c>valrelio:guest</c>) ab und leitet
/// zur Anmeldung um.
/// </summary>
public sealed class DenyGuestAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var user = context.HttpContext.User;
        if (user.HasClaim(c => c.Type == DashboardClaimTypes.Guest))
        {
            var request = context.HttpContext.Request;
            // Example: PathBase "/app", Path "/klassen", QueryString "?tag=3" give
            // "/app/klassen?tag=3".
            var returnUrl = request.PathBase + request.Path + request.QueryString;
            context.Result = new RedirectToActionResult(
                nameof(AccountController.Login),
                "Account",
                new { returnUrl });
        }
    }
}
