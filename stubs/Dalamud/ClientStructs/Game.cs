// Stand-in for the game's raw state structs (FFXIVClientStructs): single instances in unmanaged memory that the
// host fills through GameMemory.
using System.Runtime.InteropServices;
using FFXIVClientStructs.StandIn;

namespace FFXIVClientStructs.Interop
{
    public unsafe struct Pointer<T> where T : unmanaged
    {
        public T* Value;
    }
}

namespace FFXIVClientStructs.STD
{
    /// <summary>A contiguous native array, First up to Last.</summary>
    public unsafe struct StdVector<T> where T : unmanaged
    {
        public T* First;
        public T* Last;

        public long LongCount => Last - First;

        public T[] ToArray()
        {
            var result = new T[LongCount];
            for (var i = 0; i < result.Length; i++)
                result[i] = First[i];
            return result;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.UI
{
    public struct PublicInstance
    {
        public uint InstanceId;
    }

    public unsafe struct UIState
    {
        public PublicInstance PublicInstance;

        public static UIState* Instance() => GameMemory.Single<UIState>();
    }

    public unsafe struct PlayerState
    {
        public ulong ContentId;

        public static PlayerState* Instance() => GameMemory.Single<PlayerState>();
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI.Agent
{
    using FFXIVClientStructs.Interop;
    using FFXIVClientStructs.STD;

    public unsafe struct CharaSelectCharacterEntry
    {
        public ulong ContentId;
        public ushort HomeWorldId;
        public fixed byte Name[32];

        public string NameString
        {
            get
            {
                fixed (byte* name = Name)
                    return Marshal.PtrToStringUTF8((nint)name) ?? string.Empty;
            }
        }
    }

    public struct AgentLobbyData
    {
        public StdVector<Pointer<CharaSelectCharacterEntry>> CharaSelectEntries;
    }

    public unsafe struct AgentLobby
    {
        public AgentLobbyData LobbyData;

        public static AgentLobby* Instance() => GameMemory.Single<AgentLobby>();
    }
}
