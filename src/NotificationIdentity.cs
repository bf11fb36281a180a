using System.Globalization;

namespace HuntVoidWatcher;

internal static class NotificationIdentity
{
    /// <summary>
    /// The key of a tracked highlight message, "world:prefix:territory:instance:subject". The world
    /// is trimmed and lowercased ("unknown" when blank), so every service and client names one
    /// event alike, and the prefix stands between colons, where SharedSmobHighlights.Family and the
    /// defeat key look for it. Example: ("smob", " Tonberry", 960, 2, "x") → "tonberry:smob:960:2:x".
    /// </summary>
    public static string HuntHighlightKey(string prefix, string worldName, uint territoryId, uint instance, string normalizedMobName)
    {
        return Key(prefix, worldName, territoryId, instance, normalizedMobName);
    }

    public static string FateHighlightKey(string prefix, string worldName, uint territoryId, uint instance, uint fateId)
    {
        return Key(prefix, worldName, territoryId, instance, fateId.ToString(CultureInfo.InvariantCulture));
    }

    private static string Key(string prefix, string worldName, uint territoryId, uint instance, string subject)
    {
        var world = string.IsNullOrWhiteSpace(worldName) ? "unknown" : worldName.Trim().ToLowerInvariant();
        return $"{world}:{prefix}:{territoryId}:{instance}:{subject}";
    }
}
