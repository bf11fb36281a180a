// Stand-in for the game's memory: the host's side of the raw structs. Allocates the single game objects and the
// addons, and records what the plug-in asks the game UI to do.
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace FFXIVClientStructs.StandIn
{
    public static unsafe partial class GameMemory
    {
        private static readonly Dictionary<Type, nint> Singles = [];
        private static readonly Dictionary<string, nint> Addons = new(StringComparer.Ordinal);

        /// <summary>What the plug-in did to the game UI: (addon name, action).</summary>
        public static event Action<string, string>? Recorded;

        public static List<string> Log { get; } = [];

        public static void Record(string addon, string action)
        {
            lock (Log)
                Log.Add($"{addon}: {action}");
            Recorded?.Invoke(addon, action);
        }

        public static T* Single<T>() where T : unmanaged
        {
            lock (Singles)
            {
                if (!Singles.TryGetValue(typeof(T), out var address))
                    Singles[typeof(T)] = address = (nint)NativeMemory.AllocZeroed((nuint)sizeof(T));
                return (T*)address;
            }
        }

        public static T* Alloc<T>(int count = 1) where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)(sizeof(T) * Math.Max(1, count)));

        /// <summary>A NUL-terminated UTF-8 copy of the text, never freed.</summary>
        public static byte* Utf8(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text + "\0");
            var memory = Alloc<byte>(bytes.Length);
            bytes.CopyTo(new Span<byte>(memory, bytes.Length));
            return memory;
        }

        public static CStringPointer[] Strings(IReadOnlyList<string> texts, out CStringPointer* array)
        {
            array = Alloc<CStringPointer>(texts.Count);
            for (var i = 0; i < texts.Count; i++)
                array[i].Value = Utf8(texts[i]);
            return new ReadOnlySpan<CStringPointer>(array, texts.Count).ToArray();
        }

        /// <summary>A new game: no addons, zeroed single objects, an empty record (the old memory is left behind).</summary>
        public static void Reset()
        {
            lock (Addons)
                Addons.Clear();
            lock (Singles)
                Singles.Clear();
            lock (Log)
                Log.Clear();
        }

        /// <summary>The addon of that name, or zero when the game has not created it.</summary>
        public static nint FindAddon(string name)
        {
            lock (Addons)
                return Addons.TryGetValue(name, out var address) ? address : 0;
        }

        /// <summary>The addon of that name, created (hidden, no nodes) on first use; SelectString gets its popup menu.</summary>
        public static AtkUnitBase* Addon(string name)
        {
            lock (Addons)
            {
                if (Addons.TryGetValue(name, out var existing))
                    return (AtkUnitBase*)existing;
                var addon = name == "SelectString" ? (AtkUnitBase*)Alloc<AddonSelectString>() : Alloc<AtkUnitBase>();
                var bytes = Encoding.UTF8.GetBytes(name);
                for (var i = 0; i < Math.Min(bytes.Length, 31); i++)
                    addon->Name[i] = bytes[i];
                addon->IsReady = true;
                addon->UldManager.NodeList = (AtkResNode**)Alloc<nint>(64);
                Addons[name] = (nint)addon;
                return addon;
            }
        }

        public static void SetVisible(string name, bool visible) => Addon(name)->IsVisible = visible;

        /// <summary>Adds an enabled, visible button component with a click event to the addon.</summary>
        public static void AddButton(string addonName, uint componentId, uint eventParam = 0)
        {
            var addon = Addon(addonName);
            var node = Alloc<AtkComponentNode>();
            var button = Alloc<AtkComponentButton>();
            var clickEvent = Alloc<AtkEvent>();
            clickEvent->State.EventType = AtkEventType.ButtonClick;
            clickEvent->Param = eventParam == 0 ? componentId : eventParam;
            node->AtkResNode.NodeId = componentId;
            node->AtkResNode.Type = NodeType.Component;
            node->AtkResNode.Visible = true;
            node->AtkResNode.AtkEventManager.Event = clickEvent;
            node->Component = &button->AtkComponentBase;
            button->AtkComponentBase.OwnerNode = node;
            button->IsEnabled = true;
            AddNode(addon, &node->AtkResNode);
        }

        private static void AddNode(AtkUnitBase* addon, AtkResNode* node)
        {
            if (addon->UldManager.NodeListCount >= 64)
                throw new InvalidOperationException("The stand-in addon holds at most 64 nodes.");
            addon->UldManager.NodeList[addon->UldManager.NodeListCount++] = node;
        }

        /// <summary>Fills the string array that the character-select world list reads.</summary>
        public static void SetStringArray(int index, IReadOnlyList<string> texts)
        {
            var module = RaptureAtkModule.Instance();
            if (module->AtkArrayDataHolder.StringArrays is null)
            {
                module->AtkArrayDataHolder.StringArrays = (StringArrayData**)Alloc<nint>(16);
                module->AtkArrayDataHolder.StringArrayCount = 16;
            }

            var data = Alloc<StringArrayData>();
            Strings(texts, out data->StringArray);
            module->AtkArrayDataHolder.StringArrays[index] = data;
        }

        /// <summary>Fills the character list of the lobby (character select), in screen order.</summary>
        public static void SetLobbyCharacters(IReadOnlyList<(ulong ContentId, string Name, ushort HomeWorldId)> characters)
        {
            var entries = Alloc<FFXIVClientStructs.Interop.Pointer<FFXIVClientStructs.FFXIV.Client.UI.Agent.CharaSelectCharacterEntry>>(characters.Count);
            for (var i = 0; i < characters.Count; i++)
            {
                var entry = Alloc<FFXIVClientStructs.FFXIV.Client.UI.Agent.CharaSelectCharacterEntry>();
                entry->ContentId = characters[i].ContentId;
                entry->HomeWorldId = characters[i].HomeWorldId;
                var name = Encoding.UTF8.GetBytes(characters[i].Name);
                for (var j = 0; j < Math.Min(name.Length, 31); j++)
                    entry->Name[j] = name[j];
                entries[i].Value = entry;
            }

            var lobby = FFXIVClientStructs.FFXIV.Client.UI.Agent.AgentLobby.Instance();
            lobby->LobbyData.CharaSelectEntries.First = entries;
            lobby->LobbyData.CharaSelectEntries.Last = entries + characters.Count;
        }

        /// <summary>Fills the SelectString addon's menu entries.</summary>
        public static void SetSelectStringEntries(IReadOnlyList<string> entries)
        {
            var addon = (AddonSelectString*)Addon("SelectString");
            Strings(entries, out addon->PopupMenu.PopupMenu.EntryNames);
            addon->PopupMenu.PopupMenu.EntryCount = entries.Count;
        }
    }
}
