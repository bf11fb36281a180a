namespace HuntVoidWatcher;

/// <summary>
/// Highlight-board keys naming one hunt mark or FATE the same way on every client that reports it:
/// the world, then the kind prefix between colons, then territory, instance and subject, e.g.
/// "tonberry:smob_detect:956:0:burfurlur". The world part keeps the prefix from ever leading.
/// </summary>
internal static class NotificationIdentity
{
    public static string HuntHighlightKey(string prefix, string worldName, uint territoryId, uint instance, string normalizedMobName) =>
        $"{TrackedCharacterParser.Normalize(worldName ?? string.Empty)}:{prefix}:{territoryId}:{instance}:{normalizedMobName}";

    public static string FateHighlightKey(string prefix, string worldName, uint territoryId, uint instance, uint fateId) =>
        $"{TrackedCharacterParser.Normalize(worldName ?? string.Empty)}:{prefix}:{territoryId}:{instance}:{fateId}";
}
