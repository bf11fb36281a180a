// Stand-in for the plug-in framework's game-object, FATE and text types: plain objects that the host creates and
// changes (StandInGameObject and its kinds), read by the plug-in through the framework's interfaces.
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Text.SeStringHandling;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace Dalamud.Game.Text.SeStringHandling
{
    /// <summary>Game text; the stand-in keeps only its plain text.</summary>
    public sealed class SeString(string text)
    {
        public string TextValue { get; } = text;

        public static implicit operator SeString(string text) => new(text);

        public override string ToString() => TextValue;
    }
}

namespace Dalamud.Game.ClientState.Objects.Enums
{
    public enum ObjectKind : byte
    {
        None = 0,
        Player = 1,
        BattleNpc = 2,
        EventNpc = 3,
        Companion = 9,
    }

    public enum BattleNpcSubKind : byte
    {
        None = 0,
        Pet = 2,
        Chocobo = 3,
        Enemy = 5,
    }
}

namespace Dalamud.Game.ClientState.Objects.Types
{
    public interface IGameObject
    {
        SeString Name { get; }
        ulong GameObjectId { get; }
        uint OwnerId { get; }
        ObjectKind ObjectKind { get; }
        byte SubKind { get; }
        Vector3 Position { get; }
        float Rotation { get; }
        bool IsTargetable { get; }
        bool IsDead { get; }
        nint Address { get; }
    }

    public interface ICharacter : IGameObject
    {
        uint CurrentHp { get; }
        uint MaxHp { get; }
        byte Level { get; }
        RowRef<ClassJob> ClassJob { get; }
        RowRef<OnlineStatus> OnlineStatus { get; }
        uint NameId { get; }
    }

    public interface IBattleChara : ICharacter;
}

namespace Dalamud.Game.ClientState.Objects.SubKinds
{
    public interface IPlayerCharacter : IBattleChara
    {
        RowRef<World> HomeWorld { get; }
        RowRef<World> CurrentWorld { get; }
        RowRef<Companion>? CurrentMinion { get; }
    }

    public interface IBattleNpc : IBattleChara
    {
        BattleNpcSubKind BattleNpcKind { get; }
    }
}

namespace Dalamud.Game.ClientState.Fates
{
    public enum FateState : byte
    {
        Running = 2,
        Ended = 4,
        Failed = 5,
        Preparation = 7,
        WaitingForEnd = 8,
    }

    public interface IFate
    {
        ushort FateId { get; }
        SeString Name { get; }
        FateState State { get; }
        byte Progress { get; }
        long TimeRemaining { get; }
        long StartTimeEpoch { get; }
        short Duration { get; }
        Vector3 Position { get; }
        float Radius { get; }
        RowRef<TerritoryType> TerritoryType { get; }
        nint Address { get; }
    }
}

namespace Dalamud.Game.Text
{
    public enum XivChatType : ushort
    {
        None = 0,
        Debug = 1,
        Urgent = 2,
        Notice = 3,
        Say = 10,
        Shout = 11,
        TellOutgoing = 12,
        TellIncoming = 13,
        Party = 14,
        Alliance = 15,
        Ls1 = 16,
        FreeCompany = 24,
        NoviceNetwork = 27,
        CustomEmote = 28,
        StandardEmote = 29,
        Yell = 30,
        CrossParty = 32,
        CrossLinkShell1 = 37,
        Echo = 56,
        SystemError = 58,
        SystemMessage = 57,
        GatheringSystemMessage = 59,
        ErrorMessage = 60,
        RetainerSale = 71,
    }
}

namespace Dalamud.Game.Chat
{
    using Lumina.Text.ReadOnly;

    public interface ILogMessageEntity
    {
        ReadOnlySeString Name { get; }
        bool IsPlayer { get; }
    }

    public interface ILogMessage
    {
        uint LogMessageId { get; }
        RowRef<LogMessage> GameData { get; }
        ILogMessageEntity? SourceEntity { get; }
        ILogMessageEntity? TargetEntity { get; }
        int ParameterCount { get; }
        bool TryGetStringParameter(int index, out ReadOnlySeString value);
        ReadOnlySeString FormatLogMessageForDebugging();
    }
}
