// Stand-in for the Google Apps Script web app (Jint running the plug-in's own script, in-memory Google services), for local runs and tests.
using System.Globalization;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace HuntVoidWatcher.StandIns;

/// <summary>
/// Runs one Apps Script source in Jint with in-memory stand-ins for exactly the services the plug-in's
/// templates call. The script keeps its own script properties and spreadsheets for the runner's lifetime.
/// Calls are serialised, so LockService locks are always granted at once.
/// Sheet cells hold string, double, bool or DateTime (UTC) values. Unlike Google Sheets, written text is never
/// converted to numbers or dates, and empty cells read back as "".
/// </summary>
public sealed class AppsScriptRunner
{
    private readonly Engine _engine;
    private readonly object _gate = new();
    private readonly Dictionary<string, Spreadsheet> _spreadsheets = [];
    private readonly Dictionary<string, List<object?[]>> _seedSheets = [];

    public string Name { get; }

    public string TimeZoneId { get; }

    /// <summary>The script properties the script reads and writes through PropertiesService.</summary>
    public ScriptProperties Properties { get; } = new();

    public AppsScriptRunner(string name, string source, string timeZoneId)
    {
        Name = name;
        TimeZoneId = timeZoneId;
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        // Scripts are stopped after 10 seconds here, while Apps Script lets one web app execution
        // run for up to six minutes.
        _engine = new Engine(options => options.LocalTimeZone(timeZone).CatchClrExceptions().TimeoutInterval(TimeSpan.FromSeconds(10)));
        _engine.SetValue("SpreadsheetApp", new { openById = (Func<string, Spreadsheet>)Open });
        _engine.SetValue("PropertiesService", new { getScriptProperties = (Func<ScriptProperties>)(() => Properties) });
        var scriptLock = new
        {
            waitLock = (Action<double>)(_ => { }),
            tryLock = (Func<double, bool>)(_ => true),
            hasLock = (Func<bool>)(() => true),
            releaseLock = (Action)(() => { }),
        };
        _engine.SetValue("LockService", new { getScriptLock = (Func<object>)(() => scriptLock) });
        _engine.SetValue("ContentService", new
        {
            MimeType = new { JSON = "application/json", TEXT = "text/plain" },
            createTextOutput = (Func<string?, TextOutput>)(text => new TextOutput { Content = text ?? "" }),
        });
        _engine.SetValue("Utilities", new { formatDate = (Func<JsValue, string, string, string>)FormatDate });
        _engine.SetValue("Session", new { getScriptTimeZone = (Func<string>)(() => TimeZoneId) });
        _engine.Execute(source);
    }

    /// <summary>True when the script defines a global function of that name (doPost, doGet).</summary>
    public bool Defines(string function)
    {
        lock (_gate)
        {
            return _engine.GetValue(function) is Jint.Native.Function.Function;
        }
    }

    /// <summary>Calls doPost/doGet with an event object like the web app's and returns the TextOutput text and MIME type.</summary>
    public (string Text, string MimeType) Invoke(string function, string body, string contentType, IReadOnlyDictionary<string, string> parameters)
    {
        // Every call gets postData and a contentLength equal to the body's character count, doGet
        // included. Apps Script gives a GET request a contentLength of -1 and no postData.
        var eventJson = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["parameter"] = parameters,
            ["parameters"] = parameters.ToDictionary(p => p.Key, p => new[] { p.Value }),
            ["queryString"] = string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}")),
            ["contentLength"] = body.Length,
            ["postData"] = new { contents = body, type = contentType, length = body.Length, name = "postData" },
        });
        lock (_gate)
        {
            var result = _engine.Invoke(function, new JsonParser(_engine).Parse(eventJson)).ToObject();
            return result is TextOutput output
                ? (output.Content, output.MimeType)
                : ("The script completed but did not return anything.", "text/html");
        }
    }

    /// <summary>Copy of a sheet's values (rows up to the last non-empty row and column), or null when absent.</summary>
    public List<object?[]>? SheetValues(string spreadsheetId, string sheetName)
    {
        lock (_gate)
        {
            var sheet = _spreadsheets.GetValueOrDefault(spreadsheetId)?.GetSheetByName(sheetName);
            return sheet == null
                ? null
                : Enumerable.Range(1, sheet.GetLastRow())
                    .Select(r => Enumerable.Range(1, sheet.GetLastColumn()).Select(c => sheet.Get(r, c)).ToArray())
                    .ToList();
        }
    }

    /// <summary>Replaces (or creates) a sheet with the given rows; the first row is usually the header.</summary>
    public void SetSheetValues(string spreadsheetId, string sheetName, IEnumerable<object?[]> rows)
    {
        lock (_gate)
        {
            var spreadsheet = Open(spreadsheetId);
            var sheet = spreadsheet.GetSheetByName(sheetName) ?? spreadsheet.InsertSheet(sheetName);
            sheet.Cells.Clear();
            sheet.Cells.AddRange(rows.Select(r => r.ToList()));
        }
    }

    /// <summary>Writes an S-mob progress sheet (header Area, Shortest, Longest, Progress(%) plus the rows).</summary>
    public void SeedSmobProgress(string spreadsheetId, string sheetName, params (string Area, string Shortest, string Longest, string Progress)[] rows) =>
        SetSheetValues(spreadsheetId, sheetName, ProgressRows(rows));

    /// <summary>
    /// Reads lines "Sheet,Area,Shortest,Longest,Progress(%)" (no quoting; '#' lines and the header line skipped).
    /// Every spreadsheet the script opens for the first time afterwards gets one progress sheet per Sheet value.
    /// </summary>
    public void LoadSeedCsv(string path)
    {
        var lines = File.ReadAllLines(path)
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#') && !l.StartsWith("Sheet,", StringComparison.Ordinal))
            .Select(l => l.Split(',').Select(v => v.Trim()).ToArray())
            .Where(v => v.Length >= 5);
        lock (_gate)
        {
            foreach (var group in lines.GroupBy(v => v[0]))
            {
                _seedSheets[group.Key] = ProgressRows(group.Select(v => (v[1], v[2], v[3], v[4])).ToArray());
            }
        }
    }

    private static List<object?[]> ProgressRows((string Area, string Shortest, string Longest, string Progress)[] rows) =>
        rows.Select(r => new object?[] { r.Area, r.Shortest, r.Longest, r.Progress })
            .Prepend(["Area", "Shortest", "Longest", "Progress(%)"])
            .ToList();

    private Spreadsheet Open(string id)
    {
        if (!_spreadsheets.TryGetValue(id, out var spreadsheet))
        {
            _spreadsheets[id] = spreadsheet = new Spreadsheet(this, id);
            foreach (var (sheetName, rows) in _seedSheets)
            {
                spreadsheet.InsertSheet(sheetName).Cells.AddRange(rows.Select(r => r.ToList()));
            }
        }

        return spreadsheet;
    }

    private string FormatDate(JsValue date, string timeZoneId, string pattern)
    {
        if (date is not JsDate jsDate)
        {
            throw new ArgumentException($"Utilities.formatDate expects a Date, got {date.Type}.");
        }

        // Java SimpleDateFormat letters used by the templates (y M d H m s) mean the same in .NET.
        var local = TimeZoneInfo.ConvertTimeFromUtc(jsDate.ToDateTime().ToUniversalTime(), TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
        return local.ToString(pattern, CultureInfo.InvariantCulture);
    }

    internal JsValue ToJs(object? value) => value switch
    {
        string s => new JsString(s),
        double d => new JsNumber(d),
        bool b => b ? JsBoolean.True : JsBoolean.False,
        DateTime t => _engine.Construct("Date", new JsNumber((t.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds)),
        int or long or float or decimal => new JsNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        null => JsString.Empty,
        _ => new JsString(value.ToString() ?? ""),
    };

    internal static object? FromJs(JsValue value) => value switch
    {
        JsDate d => d.ToDateTime().ToUniversalTime(),
        _ when value.IsString() => value.AsString(),
        _ when value.IsNumber() => value.AsNumber(),
        _ when value.IsBoolean() => value.AsBoolean(),
        _ when value.IsNull() || value.IsUndefined() => "",
        _ => value.ToString(),
    };

    internal JsValue ToJsArray(IEnumerable<JsValue> items) => new JsArray(_engine, items.ToArray());
}

/// <summary>PropertiesService.getScriptProperties(): string values by key.</summary>
public sealed class ScriptProperties
{
    private readonly Dictionary<string, string> _values = [];

    public string? GetProperty(string key)
    {
        lock (_values)
        {
            return _values.GetValueOrDefault(key);
        }
    }

    public ScriptProperties SetProperty(string key, string value)
    {
        lock (_values)
        {
            _values[key] = value;
        }

        return this;
    }

    public ScriptProperties DeleteProperty(string key)
    {
        lock (_values)
        {
            _values.Remove(key);
        }

        return this;
    }

    public IReadOnlyDictionary<string, string> GetProperties()
    {
        lock (_values)
        {
            return new Dictionary<string, string>(_values);
        }
    }
}

/// <summary>ContentService TextOutput.</summary>
public sealed class TextOutput
{
    public string Content { get; set; } = "";

    public string MimeType { get; set; } = "text/plain";

    public string GetContent() => Content;

    public TextOutput SetMimeType(string mimeType)
    {
        MimeType = mimeType;
        return this;
    }
}

internal sealed class Spreadsheet(AppsScriptRunner owner, string id)
{
    private readonly List<Sheet> _sheets = [];

    internal AppsScriptRunner Owner => owner;

    public string GetId() => id;

    public Sheet? GetSheetByName(string name) => _sheets.FirstOrDefault(s => s.GetName() == name);

    public Sheet InsertSheet(string name)
    {
        if (GetSheetByName(name) != null)
        {
            throw new InvalidOperationException($"A sheet with the name \"{name}\" already exists. Please enter another name.");
        }

        var sheet = new Sheet(this, name, _sheets.Count == 0 ? 0 : _sheets.Max(s => s.GetSheetId()) + 1);
        _sheets.Add(sheet);
        return sheet;
    }
}

internal sealed class Sheet(Spreadsheet parent, string name, int sheetId)
{
    internal List<List<object?>> Cells { get; } = [];

    public string GetName() => name;

    public int GetSheetId() => sheetId;

    public Spreadsheet GetParent() => parent;

    public int GetLastRow() => Cells.FindLastIndex(row => row.Any(IsFilled)) + 1;

    public int GetLastColumn() => Cells.Select(row => row.FindLastIndex(IsFilled) + 1).DefaultIfEmpty(0).Max();

    public Range GetRange(int row, int column) => GetRange(row, column, 1, 1);

    public Range GetRange(int row, int column, int numRows, int numColumns)
    {
        // Only the lower bound is checked here, and a write past the end simply grows the sheet.
        // Google Sheets throws for a range that reaches beyond the sheet's rows or columns.
        if (row < 1 || column < 1 || numRows < 1 || numColumns < 1)
        {
            throw new ArgumentException($"The coordinates of the range are outside the dimensions of the sheet: ({row}, {column}, {numRows}, {numColumns}).");
        }

        return new Range(this, row, column, numRows, numColumns);
    }

    public Range GetDataRange() => GetRange(1, 1, Math.Max(1, GetLastRow()), Math.Max(1, GetLastColumn()));

    public Sheet AppendRow(JsValue values)
    {
        var row = GetLastRow() + 1;
        var items = values.AsArray();
        for (var i = 0; i < (int)items.Length; i++)
        {
            Set(row, i + 1, AppsScriptRunner.FromJs(items[i]));
        }

        return this;
    }

    internal object? Get(int row, int column) =>
        row <= Cells.Count && column <= Cells[row - 1].Count ? Cells[row - 1][column - 1] ?? "" : "";

    internal void Set(int row, int column, object? value)
    {
        while (Cells.Count < row)
        {
            Cells.Add([]);
        }

        var cells = Cells[row - 1];
        while (cells.Count < column)
        {
            cells.Add("");
        }

        cells[column - 1] = value;
    }

    internal static string DisplayText(object? value) => value switch
    {
        double d => d.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "TRUE" : "FALSE",
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };

    private static bool IsFilled(object? value) => value is not (null or "");
}

internal sealed class Range(Sheet sheet, int row, int column, int numRows, int numColumns)
{
    private AppsScriptRunner Owner => sheet.GetParent().Owner;

    public int GetRow() => row;

    public int GetColumn() => column;

    public int GetNumRows() => numRows;

    public int GetNumColumns() => numColumns;

    public Sheet GetSheet() => sheet;

    public JsValue GetValue() => Owner.ToJs(sheet.Get(row, column));

    public JsValue GetValues() => Owner.ToJsArray(Enumerable.Range(row, numRows)
        .Select(r => Owner.ToJsArray(Enumerable.Range(column, numColumns).Select(c => Owner.ToJs(sheet.Get(r, c))))));

    public Range SetValue(JsValue value)
    {
        sheet.Set(row, column, AppsScriptRunner.FromJs(value));
        return this;
    }

    public Range SetValues(JsValue values)
    {
        var rows = values.AsArray();
        if ((int)rows.Length != numRows)
        {
            throw new ArgumentException($"The number of rows in the data does not match the number of rows in the range. The data has {rows.Length} but the range has {numRows}.");
        }

        for (var r = 0; r < numRows; r++)
        {
            var cells = rows[r].AsArray();
            if ((int)cells.Length != numColumns)
            {
                throw new ArgumentException($"The number of columns in the data does not match the number of columns in the range. The data has {cells.Length} but the range has {numColumns}.");
            }

            for (var c = 0; c < numColumns; c++)
            {
                sheet.Set(row + r, column + c, AppsScriptRunner.FromJs(cells[c]));
            }
        }

        return this;
    }

    public TextFinder CreateTextFinder(string text) => new(this, text);
}

/// <summary>Range.createTextFinder: case-insensitive and partial by default, as in Apps Script.</summary>
internal sealed class TextFinder(Range range, string text)
{
    private bool _entireCell;
    private bool _matchCase;
    private int _next;

    public TextFinder MatchEntireCell(bool value)
    {
        _entireCell = value;
        return this;
    }

    public TextFinder MatchCase(bool value)
    {
        _matchCase = value;
        return this;
    }

    public Range? FindNext()
    {
        var comparison = _matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var total = range.GetNumRows() * range.GetNumColumns();
        for (; _next < total; _next++)
        {
            var r = range.GetRow() + _next / range.GetNumColumns();
            var c = range.GetColumn() + _next % range.GetNumColumns();
            var cell = Sheet.DisplayText(range.GetSheet().Get(r, c));
            if (_entireCell ? string.Equals(cell, text, comparison) : cell.Contains(text, comparison))
            {
                _next++;
                return range.GetSheet().GetRange(r, c);
            }
        }

        return null;
    }
}
