namespace HuntVoidWatcher;

/// <summary>
/// The two *AtJst fields are filled with JST-offset (+09:00) values by SpreadsheetSyncService; the
/// web app receives them as updatedAtUtc and stayStartAtUtc.
/// </summary>
internal sealed record SpreadsheetPresenceRecord(
    string CharacterKey,
    string CharacterName,
    string WorldName,
    uint TerritoryId,
    string TerritoryName,
    string Status,
    DateTimeOffset UpdatedAtJst,
    DateTimeOffset StayStartAtJst,
    string PluginVersion,
    string Reason);
