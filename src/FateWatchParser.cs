namespace HuntVoidWatcher;

internal static class FateWatchParser
{
    /// <summary>
    /// One FATE a line: a number is a FATE id, anything else a FATE name. Blank lines are skipped.
    /// </summary>
    public static Entry[] Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        return raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => uint.TryParse(x, out var fateId) ? new Entry(fateId, string.Empty) : new Entry(null, x))
            .ToArray();
    }

    public sealed record Entry(uint? FateId, string Name);
}
