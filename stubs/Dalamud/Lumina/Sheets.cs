// Stand-in for the game-data library's (Lumina) sheet rows: only the sheets and columns the plug-in reads.
using Lumina.Data;
using Lumina.Text.ReadOnly;

namespace Lumina.Excel.Sheets
{
    /// <summary>
    /// Columns are looked up by name in the row data and only those listed exist, whereas Lumina's
    /// generated rows read every column from fixed offsets.
    /// </summary>
    public readonly struct TerritoryType(uint rowId, ExcelRowData data) : IExcelRow<TerritoryType>
    {
        public uint RowId { get; } = rowId;
        public RowRef<PlaceName> PlaceName { get; } = new((uint)data.Number("PlaceName"), data.Language);
        public RowRef<Map> Map { get; } = new((uint)data.Number("Map"), data.Language);
        public static string SheetName => "TerritoryType";
        public static TerritoryType Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct PlaceName(uint rowId, ExcelRowData data) : IExcelRow<PlaceName>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = new(data.Text("Name"));
        public static string SheetName => "PlaceName";
        public static PlaceName Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct Map(uint rowId, ExcelRowData data) : IExcelRow<Map>
    {
        public uint RowId { get; } = rowId;
        public string Id { get; } = data.Text("Id");
        public ushort SizeFactor { get; } = (ushort)data.Number("SizeFactor");
        public short OffsetX { get; } = (short)data.Number("OffsetX");
        public short OffsetY { get; } = (short)data.Number("OffsetY");
        public short MapMarkerRange { get; } = (short)data.Number("MapMarkerRange");
        public RowRef<PlaceName> PlaceName { get; } = new((uint)data.Number("PlaceName"), data.Language);
        public static string SheetName => "Map";
        public static Map Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct World(uint rowId, ExcelRowData data) : IExcelRow<World>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = new(data.Text("Name"));
        public RowRef<WorldDCGroupType> DataCenter { get; } = new((uint)data.Number("DataCenter"), data.Language);
        public bool IsPublic { get; } = data.Flag("IsPublic");
        public static string SheetName => "World";
        public static World Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct WorldDCGroupType(uint rowId, ExcelRowData data) : IExcelRow<WorldDCGroupType>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = new(data.Text("Name"));
        public static string SheetName => "WorldDCGroupType";
        public static WorldDCGroupType Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct BNpcName(uint rowId, ExcelRowData data) : IExcelRow<BNpcName>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Singular { get; } = new(data.Text("Singular"));
        public static string SheetName => "BNpcName";
        public static BNpcName Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct Fate(uint rowId, ExcelRowData data) : IExcelRow<Fate>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = new(data.Text("Name"));
        public static string SheetName => "Fate";
        public static Fate Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct ClassJob(uint rowId, ExcelRowData data) : IExcelRow<ClassJob>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = new(data.Text("Name"));
        public ReadOnlySeString Abbreviation { get; } = new(data.Text("Abbreviation"));
        public static string SheetName => "ClassJob";
        public static ClassJob Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct OnlineStatus(uint rowId, ExcelRowData data) : IExcelRow<OnlineStatus>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = new(data.Text("Name"));
        public static string SheetName => "OnlineStatus";
        public static OnlineStatus Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }

    public readonly struct Companion(uint rowId, ExcelRowData data) : IExcelRow<Companion>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Singular { get; } = new(data.Text("Singular"));
        public static string SheetName => "Companion";
        public static Companion Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }
}

namespace Lumina.Excel.Sheets
{
    public readonly struct LogMessage(uint rowId, ExcelRowData data) : IExcelRow<LogMessage>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Text { get; } = new(data.Text("Text"));
        public static string SheetName => "LogMessage";
        public static LogMessage Create(uint rowId, ExcelRowData data) => new(rowId, data);
    }
}
