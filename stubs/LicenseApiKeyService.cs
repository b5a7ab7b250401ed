// STAND-IN for the licence component of the planner (licence file/key check and the API key derived from
// it for the online parent app). It accepts no licence, ever: there is no licence owner and no API key,
// whatever is configured. The dashboard then shows "Ganztagsplaner" and reports the online app as not
// available.
namespace VALRELIO.Dashboard.Service.Services;

public sealed class LicenseApiKeyService
{
    /// <summary>Name of the licensed school; none without a licence.</summary>
    public string? GetLicenseOwner() => null;

    /// <summary>API key for the online parent app; empty without a licence.</summary>
    public string CreateApiKey() => string.Empty;
}
