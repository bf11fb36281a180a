// Stand-in for the game's objects, FATEs, log messages and party-finder listings as the framework hands them to a
// plug-in: plain objects whose values the host sets.
using System.Numerics;
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Fates;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Game.Text.SeStringHandling;
using FFXIVClientStructs.FFXIV.Client.Game.Fate;
using FFXIVClientStructs.FFXIV.Client.System.Framework;
using FFXIVClientStructs.StandIn;
using Lumina.Data;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using Lumina.Text.ReadOnly;

namespace Dalamud.StandIn;

public abstract class StandInCharacter(string name, ObjectKind kind) : IBattleChara
{
    private static ulong _nextId = 0x10000000;

    public SeString Name { get; set; } = name;
    public ulong GameObjectId { get; } = Interlocked.Increment(ref _nextId);
    public uint OwnerId { get; set; } = 0xE0000000;
    public ObjectKind ObjectKind { get; } = kind;
    public byte SubKind { get; set; }
    public Vector3 Position { get; set; }
    public float Rotation { get; set; }
    public bool IsTargetable { get; set; } = true;
    public bool IsDead => CurrentHp == 0;
    /// <summary>
    /// Unlike Dalamud, where this is a pointer into game memory, the object ID serves as the
    /// address here: unique, but not readable memory.
    /// </summary>
    public nint Address => (nint)GameObjectId;
    public uint CurrentHp { get; set; } = 100_000;
    public uint MaxHp { get; set; } = 100_000;
    public byte Level { get; set; } = 100;
    public uint ClassJobId { get; set; }
    public uint OnlineStatusId { get; set; }
    public uint NameId { get; set; }
    /// <summary>The language the game reads this character's rows in: the client's.</summary>
    public Language DataLanguage { get; set; } = Language.English;
    public RowRef<ClassJob> ClassJob => new(ClassJobId, DataLanguage);
    public RowRef<OnlineStatus> OnlineStatus => new(OnlineStatusId, DataLanguage);
}

public sealed class StandInPlayer(string name, uint homeWorldId, uint currentWorldId) : StandInCharacter(name, ObjectKind.Player), IPlayerCharacter
{
    public uint HomeWorldId { get; set; } = homeWorldId;
    public uint CurrentWorldId { get; set; } = currentWorldId;
    public uint MinionId { get; set; }
    public RowRef<World> HomeWorld => new(HomeWorldId, Language.English);
    public RowRef<World> CurrentWorld => new(CurrentWorldId, Language.English);
    public RowRef<Companion>? CurrentMinion => MinionId == 0 ? null : new RowRef<Companion>(MinionId, Language.English);
}

public sealed class StandInNpc : StandInCharacter, IBattleNpc
{
    public StandInNpc(string name, uint nameId) : base(name, ObjectKind.BattleNpc)
    {
        NameId = nameId;
        SubKind = (byte)BattleNpcSubKind.Enemy;
    }

    public BattleNpcSubKind BattleNpcKind => (BattleNpcSubKind)SubKind;
}

/// <summary>A FATE of the table; its timing lives in its FateContext, the game's FATE manager entry (GameMemory).</summary>
public sealed unsafe class StandInFate : IFate
{
    private readonly FateContext* _context = GameMemory.Alloc<FateContext>();

    public StandInFate(ushort fateId, string name, ushort territoryId)
    {
        Name = name;
        TerritoryType = new(territoryId, Language.English);
        _context->FateId = fateId;
        _context->Duration = 900;
        _context->StartTimeEpoch = (int)Framework.GetServerTime();
    }

    public ushort FateId => _context->FateId;
    public SeString Name { get; set; }
    public FateState State { get; set; } = FateState.Running;
    public byte Progress { get; set; }
    public long TimeRemaining => Math.Max(0, StartTimeEpoch + Duration - Framework.GetServerTime());
    public long StartTimeEpoch { get => _context->StartTimeEpoch; set => _context->StartTimeEpoch = (int)value; }
    public short Duration { get => _context->Duration; set => _context->Duration = value; }
    public Vector3 Position { get; set; }
    public float Radius { get; set; } = 20;
    public RowRef<TerritoryType> TerritoryType { get; }
    public nint Address => (nint)_context;

    /// <summary>Sets the start so that the FATE has that many seconds left by the server clock.</summary>
    public void SetSecondsLeft(int seconds) => StartTimeEpoch = Framework.GetServerTime() + seconds - Duration;
}

public sealed class StandInLogEntity(string name, bool isPlayer, uint homeWorldId) : ILogMessageEntity
{
    public ReadOnlySeString Name { get; } = new(name);
    public bool IsPlayer { get; } = isPlayer;
    /// <summary>The entity's home world row, read by the plug-in for its Name.</summary>
    public World? HomeWorld { get; } = new RowRef<World>(homeWorldId, Language.English).ValueNullable;
}

public sealed class StandInLogMessage(uint logMessageId, ILogMessageEntity? source, ILogMessageEntity? target, params string[] parameters) : ILogMessage
{
    public uint LogMessageId { get; } = logMessageId;
    public RowRef<LogMessage> GameData => new(LogMessageId, Language.English);
    public ILogMessageEntity? SourceEntity { get; } = source;
    public ILogMessageEntity? TargetEntity { get; } = target;
    public int ParameterCount => parameters.Length;

    public bool TryGetStringParameter(int index, out ReadOnlySeString value)
    {
        value = index >= 0 && index < parameters.Length ? new ReadOnlySeString(parameters[index]) : default;
        return index >= 0 && index < parameters.Length;
    }

    /// <summary>The log text of the LogMessage row with the entities and parameters written after it.</summary>
    public ReadOnlySeString FormatLogMessageForDebugging() =>
        new(string.Join(" ", new[] { GameData.ValueNullable?.Text.ToString(), SourceEntity?.Name.ToString(), TargetEntity?.Name.ToString() }.Concat(parameters).Where(s => !string.IsNullOrEmpty(s))));
}

public sealed class StandInListing(uint id, string name, string description, DutyCategory category, uint worldId, uint searchAreaTerritoryId) : IPartyFinderListing
{
    public uint Id { get; } = id;
    public SeString Name { get; } = name;
    public SeString Description { get; } = description;
    public RowRef<World> World { get; } = new(worldId, Language.English);
    public RowRef<World> HomeWorld { get; } = new(worldId, Language.English);
    public RowRef<World> CurrentWorld { get; } = new(worldId, Language.English);
    public DutyCategory Category { get; } = category;
    public RowRef<PlaceName> SearchArea { get; } = new(GameDataFile.Sheet<TerritoryType>(Language.English).GetRowOrDefault(searchAreaTerritoryId)?.PlaceName.RowId ?? 0, Language.English);
}
