namespace HuntVoidWatcher;

/// <summary>
/// The two *AtUtc fields are filled with JST-offset (+09:00) values by SpreadsheetSyncService, so
/// they carry a +09:00 offset, not UTC.
/// </summary>
internal sealed record SpreadsheetPresenceRecord(
    string CharacterKey,
    string CharacterName,
    string WorldName,
    uint TerritoryId,
    string TerritoryName,
    string Status,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset StayStartAtUtc,
    string PluginVersion,
    string Reason);
