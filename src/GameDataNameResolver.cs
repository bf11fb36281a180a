using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;

namespace HuntVoidWatcher;

/// <summary>
/// Names of territories, places and worlds from the game data, shared by the services. Every
/// lookup swallows data errors and answers the fallback instead.
/// </summary>
internal static class GameDataNameResolver
{
    public static string ResolveTerritoryName(IDataManager dataManager, uint territoryId, string fallback)
    {
        try
        {
            // The zone's display name is its PlaceName; a blank one is treated like a missing row.
            var name = dataManager.GetExcelSheet<TerritoryType>().GetRowOrDefault(territoryId)?.PlaceName.ValueNullable?.Name.ToString().Trim();
            return string.IsNullOrWhiteSpace(name) ? fallback : name;
        }
        catch
        {
            return fallback;
        }
    }

    public static string ResolvePlaceName(IDataManager dataManager, uint rowId)
    {
        try
        {
            return dataManager.GetExcelSheet<PlaceName>().GetRowOrDefault(rowId)?.Name.ToString().Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string ResolveWorldNameByRowId(IDataManager dataManager, uint worldRowId)
    {
        try
        {
            return dataManager.GetExcelSheet<World>().GetRowOrDefault(worldRowId)?.Name.ToString().Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string ResolveHomeWorldName(IPlayerCharacter player, IDataManager dataManager)
    {
        try
        {
            var name = player.HomeWorld.ValueNullable?.Name.ToString().Trim();
            return string.IsNullOrWhiteSpace(name) ? ResolveWorldNameByRowId(dataManager, player.HomeWorld.RowId) : name;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string ResolveCurrentWorldName(IPlayerCharacter? player, string fallback)
    {
        try
        {
            var name = player?.CurrentWorld.ValueNullable?.Name.ToString().Trim();
            return string.IsNullOrWhiteSpace(name) ? fallback : name;
        }
        catch
        {
            return fallback;
        }
    }

    public static string AppendInstanceSuffix(string territoryName, uint instance)
    {
        var baseName = string.IsNullOrWhiteSpace(territoryName) ? "Unknown" : territoryName.Trim();
        // Instance 0 means the area has no instances, so no suffix is added.
        return instance > 0 ? $"{baseName} {instance}" : baseName;
    }
}
