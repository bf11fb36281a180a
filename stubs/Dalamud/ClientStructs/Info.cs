// Stand-in for the game's framework singleton, its UI module and the area-search result list (FFXIVClientStructs):
// unmanaged structs the host fills through GameMemory.SetSearchResults, and the game's chat box function, handed out
// by signature (StandInFramework.RegisterSignature), which records each command it is given.
using System.Runtime.InteropServices;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.UI.Info;
using FFXIVClientStructs.StandIn;

namespace FFXIVClientStructs.FFXIV.Client.System.Framework
{
    public unsafe partial struct Framework
    {
        public static Framework* Instance() => GameMemory.Single<Framework>();

        public UIModule* GetUIModule() => GameMemory.Single<UIModule>();
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    public struct UIModule
    {
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI.Info
{
    /// <summary>
    /// A list of characters the server answered a request with. A request takes NextRequestId; its answer sets
    /// CurrentRequestId to it, so the two differ while a request is in progress.
    /// </summary>
    public unsafe struct InfoProxyCommonList
    {
        public uint EntryCount;
        public uint DataSize;
        public uint CurrentRequestId;
        public uint NextRequestId;
        public CharacterData* CharData;

        public struct CharacterData
        {
            public ulong ContentId;

            /// <summary>Online statuses: bit N set for OnlineStatus row N.</summary>
            public ulong State;
            public ushort CurrentWorld;
            public ushort HomeWorld;

            /// <summary>The TerritoryType row the character is in.</summary>
            public ushort Location;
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
    }

    /// <summary>The search (/sea) results.</summary>
    public unsafe struct InfoProxySearch
    {
        public InfoProxyCommonList InfoProxyCommonList;

        public static InfoProxySearch* Instance() => GameMemory.Single<InfoProxySearch>();
    }
}

namespace FFXIVClientStructs.StandIn
{
    public static unsafe partial class GameMemory
    {
        /// <summary>The game's chat box function (uiModule, message, unused, flag): records "ChatBox: command TEXT".</summary>
        public static nint ChatBoxFunction => (nint)(delegate* unmanaged<nint, nint, nint, byte, void>)&ProcessChatBox;

        [UnmanagedCallersOnly]
        private static void ProcessChatBox(nint uiModule, nint message, nint unused, byte flag)
        {
            // The message: text pointer at 0, its length (with the terminating NUL) at 16.
            var text = Marshal.PtrToStringUTF8(*(nint*)message, (int)Math.Max(0, (long)*(ulong*)(message + 16) - 1));
            Record("ChatBox", "command " + text);
        }

        /// <summary>The server answers a new search request: the list is replaced and the request ids move on.</summary>
        public static void SetSearchResults(IReadOnlyList<(string Name, ushort WorldId, ushort TerritoryId, ulong StatusMask)> entries)
        {
            var list = &InfoProxySearch.Instance()->InfoProxyCommonList;
            var data = Alloc<InfoProxyCommonList.CharacterData>(entries.Count);
            for (var i = 0; i < entries.Count; i++)
            {
                data[i].ContentId = 0x1000 + (ulong)i;
                data[i].State = entries[i].StatusMask;
                data[i].CurrentWorld = entries[i].WorldId;
                data[i].HomeWorld = entries[i].WorldId;
                data[i].Location = entries[i].TerritoryId;
                var name = global::System.Text.Encoding.UTF8.GetBytes(entries[i].Name);
                for (var j = 0; j < Math.Min(name.Length, 31); j++)
                    data[i].Name[j] = name[j];
            }

            list->CharData = data;
            list->EntryCount = (uint)entries.Count;
            list->DataSize = (uint)(entries.Count * sizeof(InfoProxyCommonList.CharacterData));
            list->CurrentRequestId = ++list->NextRequestId;
        }
    }
}
