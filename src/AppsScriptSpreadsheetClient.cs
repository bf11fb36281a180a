using System.Globalization;
using System.Net.Http.Json;

namespace HuntVoidWatcher;

/// <summary>
/// Posts "upsert_presence" to the App Script1 web app. HTTP errors and timeouts surface as
/// HttpRequestException / TaskCanceledException (retried by the caller); an answer without
/// ok=true throws InvalidOperationException.
/// </summary>
internal sealed class AppsScriptSpreadsheetClient : ISpreadsheetClient
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Func<ObserverConfiguration> _getConfiguration;

    public AppsScriptSpreadsheetClient(Func<ObserverConfiguration> getConfiguration)
    {
        _getConfiguration = getConfiguration;
    }

    public async Task UpsertPresenceAsync(SpreadsheetPresenceRecord record, CancellationToken cancellationToken)
    {
        var config = _getConfiguration();
        var body = new
        {
            operation = "upsert_presence",
            sheetId = SpreadsheetIdParser.Parse(config.SpreadsheetIdOrUrl),
            sheetName = config.SpreadsheetSheetName,
            record = new
            {
                characterKey = record.CharacterKey,
                characterName = record.CharacterName,
                worldName = record.WorldName,
                territoryId = record.TerritoryId,
                territoryName = record.TerritoryName,
                status = record.Status,
                // Whole seconds with the offset, e.g. 2026-02-27T14:33:22+09:00, which the
                // script's date parsing accepts.
                updatedAtUtc = record.UpdatedAtJst.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
                stayStartAtUtc = record.StayStartAtJst.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
                pluginVersion = record.PluginVersion,
                reason = record.Reason,
            },
        };

        using var response = await _httpClient.PostAsJsonAsync(config.WebAppEndpointUrl, body, cancellationToken);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<UpsertResponse>(cancellationToken);
        if (result is not { Ok: true })
        {
            throw new InvalidOperationException($"upsert_presence rejected: {result?.Error ?? "no ok in answer"}");
        }
    }

    private sealed record UpsertResponse(bool Ok, string? Error);
}
