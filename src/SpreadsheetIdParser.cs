/*
 * Extracts a spreadsheet ID from user input, which may be a bare ID or a URL containing
 * /spreadsheets/d/; blank input, or a URL without that path, yields an empty string.
 */
using System.Text.RegularExpressions;

namespace HuntVoidWatcher;

internal static partial class SpreadsheetIdParser
{
    [GeneratedRegex(@"/spreadsheets/d/([a-zA-Z0-9-_]+)", RegexOptions.Compiled)]
    private static partial Regex SpreadsheetUrlRegex();

    public static string Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var trimmed = input.Trim();
        // Input with no "http" anywhere in it, in any letter case, is returned trimmed and taken
        // to be the ID itself.
        if (!trimmed.Contains("http", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var match = SpreadsheetUrlRegex().Match(trimmed);
        return match.Success
            ? match.Groups[1].Value
            : string.Empty;
    }
}
