using System.Net.Http.Json;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

/// <summary>
/// Asks the App Script2 web app whether this client may report. The report is never lost to the
/// service: an empty URL, no answer within a few seconds or an unusable answer all allow by
/// fallback.
/// </summary>
internal sealed class NotificationPermissionService
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfig;

    public NotificationPermissionService(IPluginLog pluginLog, Func<ObserverConfiguration> getConfig)
    {
        _pluginLog = pluginLog;
        _getConfig = getConfig;
    }

    /// <summary>
    /// Only a cancelled cancellationToken throws. The script's own "*_fallback" allows (server
    /// error, unknown operation) count as fallback too, since no real verdict was made.
    /// </summary>
    public async Task<NotificationPermissionDecision> RequestPermissionAsync(
        NotificationPermissionRequest request,
        CancellationToken cancellationToken = default)
    {
        var url = _getConfig().WebAppPermissionEndpointUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return NotificationPermissionDecision.AllowByFallback("permission_url_empty");
        }

        PermissionResponse? response;
        try
        {
            response = await PostAsync(url, "can_report", request, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _pluginLog.Warning(
                ex,
                "Notification permission request failed, allowing by fallback. category={Category}, subjectKey={SubjectKey}",
                request.Category,
                request.SubjectKey);
            return NotificationPermissionDecision.AllowByFallback("permission_api_failed");
        }

        var reason = response?.Reason ?? string.Empty;
        return response?.Allow switch
        {
            true when reason.EndsWith("_fallback", StringComparison.Ordinal) => NotificationPermissionDecision.AllowByFallback(reason),
            true => NotificationPermissionDecision.AllowByApi(reason),
            false => NotificationPermissionDecision.DenyByApi(reason),
            null => NotificationPermissionDecision.AllowByFallback("permission_api_invalid_response"),
        };
    }

    /// <summary>
    /// Gives the gate back ("release_lock"); true only when the service answered ok. Never throws.
    /// </summary>
    public async Task<bool> ReleasePermissionAsync(
        NotificationPermissionRequest request,
        CancellationToken cancellationToken = default)
    {
        var url = _getConfig().WebAppPermissionEndpointUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        try
        {
            var response = await PostAsync(url, "release_lock", request, cancellationToken);
            return response is { Ok: true };
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(
                ex,
                "Notification permission release failed. category={Category}, subjectKey={SubjectKey}",
                request.Category,
                request.SubjectKey);
            return false;
        }
    }

    private async Task<PermissionResponse?> PostAsync(
        string url,
        string operation,
        NotificationPermissionRequest request,
        CancellationToken cancellationToken)
    {
        // Web defaults give camelCase names: report.category, report.eventType,
        // report.territoryId, report.subjectKey and so on.
        using var response = await _httpClient.PostAsJsonAsync(url, new { operation, report = request }, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionResponse>(cancellationToken);
    }

    private sealed record PermissionResponse(bool? Allow, bool Ok, string? Reason);
}
