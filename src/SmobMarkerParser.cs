using System.Globalization;

namespace HuntVoidWatcher;

internal static class SmobMarkerParser
{
    /// <summary>
    /// One marker a line, "territoryId|label|x|y" with pixel coordinates. Lines that do not have
    /// four parts or whose numbers do not parse are skipped; for a territory listed twice, the
    /// first line wins.
    /// </summary>
    public static Dictionary<uint, SmobMarkerDefinition> Parse(string raw)
    {
        var markers = new Dictionary<uint, SmobMarkerDefinition>();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return markers;
        }

        foreach (var line in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split('|', StringSplitOptions.TrimEntries);
            if (parts.Length != 4
                || !uint.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var territoryId)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y))
            {
                continue;
            }

            markers.TryAdd(territoryId, new SmobMarkerDefinition(territoryId, parts[1], x, y));
        }

        return markers;
    }
}
