/*
 * Parses watch entries, one per line, in the form name|webhook into records keyed by the
 * normalized name. Lines without a separator, or with an empty side, are skipped.
 */
namespace HuntVoidWatcher;

internal static class UserWatchParser
{
    public static Entry[] Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        var lines = raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        var entries = new List<Entry>(lines.Length);
        foreach (var line in lines)
        {
            // Splitting at the first '|' only, so a webhook containing '|' stays whole.
            var parts = line.Split('|', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2)
            {
                continue;
            }

            var name = parts[0].Trim();
            var webhook = parts[1].Trim();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(webhook))
            {
                continue;
            }

            var normalized = TrackedCharacterParser.Normalize(name);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            entries.Add(new Entry(normalized, name, webhook));
        }

        // Only the first entry per key is kept: "Alpha|u1" and "ALPHA|u2" share the key "alpha",
        // so only the u1 entry is returned.
        return entries
            .GroupBy(x => x.NameKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToArray();
    }

    public sealed record Entry(string NameKey, string DisplayName, string WebhookUrl);
}
