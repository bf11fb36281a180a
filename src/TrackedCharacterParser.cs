/*
 * Turns a free-text list of character names into a set of normalized keys. Entries may be
 * separated by line breaks, commas or semicolons, and each is trimmed and lower-cased, so " Alpha,
 * alpha " yields the single key "alpha".
 */
namespace HuntVoidWatcher;

internal static class TrackedCharacterParser
{
    public static HashSet<string> Parse(string source)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(source))
        {
            return set;
        }

        var items = source.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            set.Add(Normalize(item));
        }

        return set;
    }

    public static string Normalize(string value)
    {
        return value.Trim().ToLowerInvariant();
    }
}
