// Stand-in for the game-data library (Lumina): sheets are read from stubs/Dalamud/gamedata.json, a handful of real
// rows in English and Japanese, instead of the game's files.
using System.Collections;
using System.Text.Json;
using Lumina.Data;

namespace Lumina.Data
{
    public enum Language
    {
        None = 0,
        Japanese = 1,
        English = 2,
        German = 3,
        French = 4,
    }
}

namespace Lumina.Text.ReadOnly
{
    public readonly struct ReadOnlySeString(string text)
    {
        private readonly string? _text = text;

        public bool IsEmpty => string.IsNullOrEmpty(_text);

        public string ExtractText() => _text ?? string.Empty;

        public override string ToString() => _text ?? string.Empty;
    }
}

namespace Lumina.Excel
{
    /// <summary>A row type the stand-in data file can fill.</summary>
    public interface IExcelRow<T> where T : struct
    {
        uint RowId { get; }

        static abstract string SheetName { get; }

        static abstract T Create(uint rowId, ExcelRowData data);
    }

    /// <summary>One row of the data file, in one language.</summary>
    public sealed class ExcelRowData(JsonElement element, Language language)
    {
        public Language Language { get; } = language;

        /// <summary>A text column: either a plain string or an object by language code ("en", "ja").</summary>
        public string Text(string column)
        {
            if (!element.TryGetProperty(column, out var value))
                return string.Empty;
            if (value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? string.Empty;
            if (value.ValueKind != JsonValueKind.Object)
                return value.ToString();
            var code = Language == Language.Japanese ? "ja" : "en";
            return value.TryGetProperty(code, out var text) || value.TryGetProperty("en", out text) ? text.GetString() ?? string.Empty : string.Empty;
        }

        public long Number(string column) =>
            element.TryGetProperty(column, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0;

        public bool Flag(string column) =>
            element.TryGetProperty(column, out var value) && value.ValueKind == JsonValueKind.True;
    }

    public sealed class ExcelSheet<T> : IEnumerable<T> where T : struct, IExcelRow<T>
    {
        private readonly SortedDictionary<uint, T> _rows = [];

        public ExcelSheet(JsonElement? rows, Language language)
        {
            if (rows is not { ValueKind: JsonValueKind.Array } array)
                return;
            foreach (var row in array.EnumerateArray())
            {
                var rowId = (uint)row.GetProperty("RowId").GetInt64();
                _rows[rowId] = T.Create(rowId, new ExcelRowData(row, language));
            }
        }

        public bool TryGetRow(uint rowId, out T row) => _rows.TryGetValue(rowId, out row);

        public T? GetRowOrDefault(uint rowId) => _rows.TryGetValue(rowId, out var row) ? row : null;

        public T GetRow(uint rowId) =>
            _rows.TryGetValue(rowId, out var row) ? row : throw new ArgumentOutOfRangeException(nameof(rowId), $"{T.SheetName} has no row {rowId}.");

        public IEnumerator<T> GetEnumerator() => _rows.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A reference from one row to a row of another sheet, resolved in the language it was read in.</summary>
    public readonly struct RowRef<T>(uint rowId, Language language) where T : struct, IExcelRow<T>
    {
        public uint RowId { get; } = rowId;

        public T? ValueNullable => GameDataFile.Sheet<T>(language).GetRowOrDefault(RowId);

        public T Value => ValueNullable ?? throw new InvalidOperationException($"{T.SheetName} has no row {RowId}.");
    }

    /// <summary>The stand-in data file: one JSON object of sheets, each an array of rows with a RowId.</summary>
    public static class GameDataFile
    {
        private static readonly Dictionary<(Type, Language), object> Sheets = [];
        private static JsonDocument? _document;

        /// <summary>The data file; by default gamedata.json beside this assembly.</summary>
        public static string Path { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "gamedata.json");

        public static ExcelSheet<T> Sheet<T>(Language language) where T : struct, IExcelRow<T>
        {
            lock (Sheets)
            {
                if (Sheets.TryGetValue((typeof(T), language), out var cached))
                    return (ExcelSheet<T>)cached;
                _document ??= JsonDocument.Parse(File.ReadAllText(Path));
                var rows = _document.RootElement.TryGetProperty(T.SheetName, out var element) ? element : (JsonElement?)null;
                var sheet = new ExcelSheet<T>(rows, language);
                Sheets[(typeof(T), language)] = sheet;
                return sheet;
            }
        }
    }
}
