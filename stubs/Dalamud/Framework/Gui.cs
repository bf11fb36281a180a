// Stand-in for the plug-in framework's addon, party-finder and windowing types, and its map-coordinate helper.
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Text.SeStringHandling;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace Dalamud.Game.NativeWrapper
{
    /// <summary>The address of a game addon (AtkUnitBase); zero when the game has none of that name.</summary>
    public readonly record struct AtkUnitBasePtr(nint Address)
    {
        public bool IsNull => Address == 0;
    }
}

namespace Dalamud.Game.Addon.Lifecycle
{
    public enum AddonEvent
    {
        PreSetup,
        PostSetup,
        PreReceiveEvent,
        PostReceiveEvent,
    }
}

namespace Dalamud.Game.Addon.Events
{
    public enum AddonEventType : byte
    {
        MouseClick = 0,
        ButtonClick = 25,
    }
}

namespace Dalamud.Game.Addon.Lifecycle.AddonArgTypes
{
    using Dalamud.Game.Addon.Events;

    public abstract class AddonArgs
    {
        public string AddonName { get; init; } = string.Empty;

        public nint Addon { get; init; }
    }

    public sealed class AddonReceiveEventArgs : AddonArgs
    {
        public AddonEventType AtkEventType { get; init; }

        public int EventParam { get; init; }
    }
}

namespace Dalamud.Game.Gui.PartyFinder.Types
{
    public enum DutyCategory
    {
        None = 0,
        DutyRoulette = 1,
        Dungeon = 2,
        Guildhest = 4,
        Trial = 8,
        Raid = 16,
        HighEndDuty = 32,
        PvP = 64,
        GoldSaucer = 128,
        Fates = 256,
        TreasureHunt = 512,
        TheHunt = 1024,
        GatheringForays = 2048,
        DeepDungeons = 4096,
        FieldOperations = 8192,
    }

    public interface IPartyFinderListing
    {
        uint Id { get; }
        SeString Name { get; }
        SeString Description { get; }
        RowRef<World> World { get; }
        RowRef<World> HomeWorld { get; }
        RowRef<World> CurrentWorld { get; }
        DutyCategory Category { get; }
        RowRef<PlaceName> SearchArea { get; }
    }

    public interface IPartyFinderListingEventArgs
    {
        bool Visible { get; set; }
    }
}

namespace Dalamud.Utility
{
    using Dalamud.Game.ClientState.Objects.Types;

    /// <summary>Converts world positions to the map coordinates the game shows (1.0 at the map's edge).</summary>
    public static class MapUtil
    {
        public static float ConvertWorldCoordXZToMapCoord(float value, uint scale, int offset)
        {
            var c = scale / 100f;
            return 41f / c * (((value + offset) * c + 1024f) / 2048f) + 1f;
        }

        public static Vector2 WorldToMap(Vector2 worldCoordinates, Map map) =>
            new(
                ConvertWorldCoordXZToMapCoord(worldCoordinates.X, map.SizeFactor, map.OffsetX),
                ConvertWorldCoordXZToMapCoord(worldCoordinates.Y, map.SizeFactor, map.OffsetY));

        /// <summary>Map coordinates of an object in the current territory's map; Z is the height, as the game shows it.</summary>
        public static Vector3 GetMapCoordinates(IGameObject gameObject, bool correctZOffset = false)
        {
            // The correctZOffset argument is never read here, unlike the framework, which uses it
            // to adjust the height by the territory's Z offset.
            var map = Dalamud.StandIn.StandInFramework.Current?.CurrentMap() ?? default;
            var scale = map.SizeFactor == 0 ? (ushort)100 : map.SizeFactor;
            var position = gameObject.Position;
            return new Vector3(
                ConvertWorldCoordXZToMapCoord(position.X, scale, map.OffsetX),
                ConvertWorldCoordXZToMapCoord(position.Z, scale, map.OffsetY),
                position.Y / 100f);
        }
    }
}

namespace Dalamud.Interface.Windowing
{
    public sealed class WindowSizeConstraints
    {
        public Vector2 MinimumSize { get; set; }

        public Vector2 MaximumSize { get; set; } = new(float.MaxValue);
    }

    public abstract class Window(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        public string WindowName { get; set; } = name;

        public ImGuiWindowFlags Flags { get; set; } = flags;

        public bool IsOpen { get; set; }

        public bool RespectCloseHotkey { get; set; } = true;

        public Vector2? Size { get; set; }

        public ImGuiCond SizeCondition { get; set; }

        public WindowSizeConstraints? SizeConstraints { get; set; }

        public Vector2? Position { get; set; }

        public ImGuiCond PositionCondition { get; set; }

        public abstract void Draw();
    }

    /// <summary>Draws its open windows each frame: Begin, Draw, End, as the framework does.</summary>
    public sealed class WindowSystem(string? @namespace = null)
    {
        private readonly List<Window> _windows = [];

        public string? Namespace { get; } = @namespace;

        public void AddWindow(Window window) => _windows.Add(window);

        public void RemoveAllWindows() => _windows.Clear();

        /// <summary>
        /// Only Position is applied before Begin. The framework's window system also applies Size,
        /// SizeCondition, SizeConstraints and RespectCloseHotkey, which this stub ignores.
        /// </summary>
        public void Draw()
        {
            foreach (var window in _windows.ToArray())
            {
                if (!window.IsOpen)
                    continue;
                if (window.Position is { } position)
                    ImGui.SetNextWindowPos(position, window.PositionCondition);
                var open = true;
                if (ImGui.Begin(window.WindowName, ref open, window.Flags))
                    window.Draw();
                ImGui.End();
                if (!open)
                    window.IsOpen = false;
            }
        }
    }
}
