using System.Collections.Concurrent;
using System.Net.Http.Json;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

/// <summary>
/// Read-only queries to the App Script1 web app. Any failure (no URL or spreadsheet, no answer,
/// ok=false) answers "nobody online" and "not ready / no progress".
/// </summary>
internal sealed class PresenceQueryService
{
    private static readonly TimeSpan ReadyCacheLifetime = TimeSpan.FromSeconds(60);

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly ConcurrentDictionary<string, (bool Ready, DateTimeOffset FetchedAtUtc)> _readyCache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _readyRefreshing = new(StringComparer.Ordinal);
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfig;

    public PresenceQueryService(IPluginLog pluginLog, Func<ObserverConfiguration> getConfig)
    {
        _pluginLog = pluginLog;
        _getConfig = getConfig;
    }

    /// <summary>
    /// Counts "online" rows of the presence sheet whose world and area (with instance suffix)
    /// equal the given names.
    /// </summary>
    public async Task<PresenceQueryResult> QueryAnyOnlineInWorldAreaAsync(string worldName, string territoryName)
    {
        var config = _getConfig();
        var response = await PostAsync(config, new
        {
            operation = "query_presence",
            sheetId = SpreadsheetIdParser.Parse(config.SpreadsheetIdOrUrl),
            sheetName = config.SpreadsheetSheetName,
            worldName = worldName.Trim(),
            territoryName = territoryName.Trim(),
        });

        return response is null ? default : new PresenceQueryResult(response.HasMatch, response.OnlineCount);
    }

    /// <summary>
    /// The S-mob windows live in one sheet per world, named after the world, with a row per area
    /// ("Area", "Shortest", "Longest", "Progress(%)" columns).
    /// </summary>
    public async Task<SmobProgressQueryResult> QuerySmobProgressAsync(string worldName, string areaName)
    {
        var config = _getConfig();
        var response = await PostAsync(config, new
        {
            operation = "query_smob_progress",
            sheetId = SpreadsheetIdParser.Parse(config.SpreadsheetIdOrUrl),
            sheetName = worldName.Trim(),
            areaName = areaName.Trim(),
        });

        return response is null
            ? default
            : new SmobProgressQueryResult(response.IsReady, response.Progress, response.ProgressAvailable);
    }

    public async Task<bool> IsSmobAreaReadyAsync(string worldName, string areaName)
    {
        var ready = (await QuerySmobProgressAsync(worldName, areaName)).IsReady;
        _readyCache[BuildCacheKey(worldName, areaName)] = (ready, DateTimeOffset.UtcNow);
        return ready;
    }

    /// <summary>
    /// Never blocks: answers the last known value (false before the first answer) and, when it is
    /// older than a minute, starts one background refresh for that world and area.
    /// </summary>
    public bool IsSmobAreaReadyCached(string worldName, string areaName)
    {
        if (string.IsNullOrWhiteSpace(worldName) || string.IsNullOrWhiteSpace(areaName))
        {
            return false;
        }

        var key = BuildCacheKey(worldName, areaName);
        var found = _readyCache.TryGetValue(key, out var entry);
        if ((!found || DateTimeOffset.UtcNow - entry.FetchedAtUtc >= ReadyCacheLifetime) &&
            _readyRefreshing.TryAdd(key, 0))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await IsSmobAreaReadyAsync(worldName, areaName);
                }
                finally
                {
                    _readyRefreshing.TryRemove(key, out _);
                }
            });
        }

        return found && entry.Ready;
    }

    private static string BuildCacheKey(string worldName, string areaName)
        => $"{worldName.Trim()}\n{areaName.Trim()}";

    /// <summary>
    /// Null for every failure, which is logged; the script answers HTTP 200 even for errors, so
    /// ok is what counts.
    /// </summary>
    private async Task<QueryResponse?> PostAsync(ObserverConfiguration config, object body)
    {
        if (string.IsNullOrWhiteSpace(config.WebAppEndpointUrl) ||
            string.IsNullOrWhiteSpace(SpreadsheetIdParser.Parse(config.SpreadsheetIdOrUrl)))
        {
            return null;
        }

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(config.WebAppEndpointUrl, body);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<QueryResponse>();
            if (result is { Ok: true })
            {
                return result;
            }

            _pluginLog.Warning("Presence query rejected. error={Error}", result?.Error ?? "no ok in answer");
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Presence query failed.");
        }

        return null;
    }

    private sealed record QueryResponse(
        bool Ok,
        string? Error,
        bool HasMatch,
        int OnlineCount,
        bool IsReady,
        int Progress,
        bool ProgressAvailable);
}
