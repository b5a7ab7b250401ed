/*
 * Wraps HTTP calls to a remote app whose base URL comes from DashboardOptions, to read ad-hoc
 * offerings, daily selections, their history and weekly parent selections, and to delete history
 * or cancel a selection. Every public method gets a fresh client from CreateClient, which reads
 * the current options, ensures a trailing slash and attaches an X-API-Key header from
 * LicenseApiKeyService. Non-success status codes are logged and turned into empty lists, false or
 * -1. Only IsAvailableAsync catches exceptions, so in the other methods configuration errors,
 * network failures and JSON errors reach the caller. Selection timestamps are converted from UTC
 * through GermanTime before they are returned.
 */
using System.Net.Http.Json;
using VALRELIO.Dashboard.Service.Models;
using Microsoft.Extensions.Options;

namespace VALRELIO.Dashboard.Service.Services;

public sealed class OnlineParentAppClient : IOnlineParentAppClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read through CurrentValue on each call, so a reloaded URL applies to the next request.
    /// </summary>
    private readonly IOptionsMonitor<DashboardOptions> _options;
    private readonly LicenseApiKeyService _licenseApiKeyService;
    private readonly ILogger<OnlineParentAppClient> _logger;

    public OnlineParentAppClient(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<DashboardOptions> options,
        LicenseApiKeyService licenseApiKeyService,
        ILogger<OnlineParentAppClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _licenseApiKeyService = licenseApiKeyService;
        _logger = logger;
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        // The try also covers CreateClient, so a missing URL or API key yields false here instead
        // of an exception.
        try
        {
            using HttpResponseMessage response = await CreateClient().GetAsync("api/adhoc-offerings/stats", cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("OnlineParentApp ist erreichbar. BaseUrl={BaseUrl}", _options.CurrentValue.OnlineParentAppUrl);
                return true;
            }

            _logger.LogWarning("OnlineParentApp ist nicht erreichbar. StatusCode={StatusCode}, BaseUrl={BaseUrl}",
                response.StatusCode,
                _options.CurrentValue.OnlineParentAppUrl);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OnlineParentApp ist aktuell nicht erreichbar oder der API-Key fehlt. BaseUrl={BaseUrl}", _options.CurrentValue.OnlineParentAppUrl);
            return false;
        }
    }

    public async Task<IReadOnlyList<PublishedAdHocOfferingWithStatsDto>> GetAdHocOfferingsWithStatsAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await CreateClient().GetAsync("api/adhoc-offerings/stats", cancellationToken);
        // An empty list therefore means either no offerings or a failed request; only the log
        // tells them apart.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Tagesangebote konnten nicht abgerufen werden: {StatusCode}", response.StatusCode);
            return Array.Empty<PublishedAdHocOfferingWithStatsDto>();
        }

        // A JSON body of null deserializes to null, which the next line turns into an empty list.
        List<PublishedAdHocOfferingWithStatsDto>? result = await response.Content.ReadFromJsonAsync<List<PublishedAdHocOfferingWithStatsDto>>(cancellationToken);

        return result ?? new List<PublishedAdHocOfferingWithStatsDto>();
    }

    /// <summary>
    /// Both bounds are sent as dates only, so a time of day such as 23:59 is dropped from the
    /// query.
    /// </summary>
    public async Task<IReadOnlyList<DailySelectionHistoryRowDto>> GetDailySelectionHistoryAsync(DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await CreateClient().GetAsync(
            $"api/adhoc-selection-history?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}",
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Tageswahl-Historie konnte nicht abgerufen werden: {StatusCode}", response.StatusCode);
            return Array.Empty<DailySelectionHistoryRowDto>();
        }

        List<DailySelectionHistoryRowDto>? result = await response.Content.ReadFromJsonAsync<List<DailySelectionHistoryRowDto>>(cancellationToken);

        return result ?? new List<DailySelectionHistoryRowDto>();
    }

    /// <summary>
    /// Returns -1 on a non-success status, 0 when the body is empty or null, and otherwise the
    /// Deleted count from the response.
    /// </summary>
    public async Task<int> DeleteDailySelectionHistoryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken)
    {
        var parameters = new List<string>();
        if (from.HasValue)
            parameters.Add($"from={from.Value:yyyy-MM-dd}");
        if (to.HasValue)
            parameters.Add($"to={to.Value:yyyy-MM-dd}");

        // With both bounds null the DELETE targets the whole collection with no query string. With
        // only from set, the URL becomes the path plus "?from=" and that date.
        var url = "api/adhoc-selection-history" + (parameters.Count > 0 ? "?" + string.Join("&", parameters) : "");

        using HttpResponseMessage response = await CreateClient().DeleteAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Tageswahl-Verlauf konnte nicht gelöscht werden: {StatusCode}", response.StatusCode);
            return -1;
        }

        HistoryDeleteResultDto? result = await response.Content.ReadFromJsonAsync<HistoryDeleteResultDto>(cancellationToken);
        return result?.Deleted ?? 0;
    }

    public async Task<IReadOnlyList<DailySelectionDto>> GetDailySelectionsAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await CreateClient().GetAsync("api/adhoc-selections", cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Tageswahlen konnten nicht abgerufen werden: {StatusCode}", response.StatusCode);
            return Array.Empty<DailySelectionDto>();
        }

        List<DailySelectionDto>? result = await response.Content.ReadFromJsonAsync<List<DailySelectionDto>>(cancellationToken);

        List<DailySelectionDto> rows = result ?? new List<DailySelectionDto>();
        // The with expression builds a new record per row, so only SelectedAt differs from the
        // deserialized data.
        return rows.Select(row => row with { SelectedAt = VALRELIO.Helpers.GermanTime.FromUtc(row.SelectedAt) }).ToList();
    }

    public async Task<bool> DeleteDailySelectionAsync(string studentCode, CancellationToken cancellationToken)
    {
        // A blank code returns false without sending any request.
        if (string.IsNullOrWhiteSpace(studentCode))
            return false;

        using HttpResponseMessage response = await CreateClient().PostAsync(
            "api/adhoc-selections/cancel?code=" + Uri.EscapeDataString(studentCode.Trim()),
            null,
            cancellationToken);

        // The response body is ignored; any success status counts as cancelled.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Tageswahl konnte nicht storniert werden: {StatusCode}", response.StatusCode);
            return false;
        }

        return true;
    }

    public async Task<IReadOnlyList<ParentSelectionDto>> GetParentSelectionsAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await CreateClient().GetAsync("api/selections", cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Wochenwahlen konnten nicht abgerufen werden: {StatusCode}", response.StatusCode);
            return Array.Empty<ParentSelectionDto>();
        }

        List<ParentSelectionDto>? result =
            await response.Content.ReadFromJsonAsync<List<ParentSelectionDto>>(cancellationToken);

        List<ParentSelectionDto> rows = result ?? new List<ParentSelectionDto>();

        // Same conversion as for daily selections, applied here to UpdatedAt.
        return rows.Select(row => row with { UpdatedAt = VALRELIO.Helpers.GermanTime.FromUtc(row.UpdatedAt) }).ToList();
    }

    /// <summary>
    /// Throws InvalidOperationException when the URL or the generated key is blank.
    /// </summary>
    private HttpClient CreateClient()
    {
        string baseUrl = _options.CurrentValue.OnlineParentAppUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("OnlineParentAppUrl ist nicht konfiguriert.");

        // Relative paths such as "api/selections" resolve against the base URI, and without a
        // trailing slash its last segment would be replaced. For example, a base ending in /app
        // would lose /app.
        if (!baseUrl.EndsWith("/", StringComparison.Ordinal))
            baseUrl += "/";

        // The key is generated again for every request rather than cached.
        string apiKey = _licenseApiKeyService.CreateApiKey();

        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("Kein gültiger Lizenzschlüssel für die OnlineParentApp konfiguriert.");

        HttpClient client = _httpClientFactory.CreateClient("OnlineParentAppClient");
        // A request that exceeds 10 seconds fails with a cancellation exception. IsAvailableAsync
        // catches it; the other methods let it propagate.
        client.Timeout = TimeSpan.FromSeconds(10);
        client.BaseAddress = new Uri(baseUrl);
        // Removing the header first leaves exactly one key value, even if the named client's setup
        // already added one.
        client.DefaultRequestHeaders.Remove("X-API-Key");
        client.DefaultRequestHeaders.Add("X-API-Key", apiKey);

        return client;
    }
}
