// Stand-in for the game's raw UI structs (FFXIVClientStructs): unmanaged structs that the host allocates and fills
// through GameMemory; calls the game would act on (button events, callbacks) are recorded there for the host.
using System.Runtime.InteropServices;
using FFXIVClientStructs.StandIn;

namespace FFXIVClientStructs.FFXIV.Component.GUI
{
    public enum AtkValueType
    {
        Undefined = 0,
        Bool = 2,
        Int = 3,
        UInt = 4,
        Float = 5,
        String = 6,
    }

    public enum AtkEventType : byte
    {
        MouseClick = 0,
        ButtonClick = 25,
    }

    public enum NodeType : ushort
    {
        Res = 1,
        Text = 3,
        Component = 1000,
    }

    /// <summary>A pointer to a NUL-terminated UTF-8 string.</summary>
    public unsafe struct CStringPointer
    {
        public byte* Value;

        public override string ToString() => Value is null ? string.Empty : Marshal.PtrToStringUTF8((nint)Value) ?? string.Empty;
    }

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct AtkValue
    {
        [FieldOffset(0)] public AtkValueType Type;
        [FieldOffset(8)] public int Int;
        [FieldOffset(8)] public uint UInt;
        [FieldOffset(8)] public CStringPointer String;
    }

    public struct AtkEventState
    {
        public AtkEventType EventType;
    }

    public struct AtkEvent
    {
        public AtkEventState State;
        public uint Param;
    }

    public unsafe struct AtkEventManager
    {
        public AtkEvent* Event;
    }

    public unsafe struct AtkResNode
    {
        public uint NodeId;
        public NodeType Type;
        public bool Visible;
        public AtkEventManager AtkEventManager;

        public bool IsVisible() => Visible;

        public AtkTextNode* GetAsAtkTextNode()
        {
            fixed (AtkResNode* self = &this)
                return Type == NodeType.Text ? (AtkTextNode*)self : null;
        }
    }

    public unsafe struct AtkTextNode
    {
        public AtkResNode AtkResNode;
        public CStringPointer NodeText;

        public uint NodeId => AtkResNode.NodeId;

        public CStringPointer GetText() => NodeText;
    }

    public unsafe struct AtkComponentNode
    {
        public AtkResNode AtkResNode;
        public AtkComponentBase* Component;
    }

    public unsafe struct AtkComponentBase
    {
        public AtkComponentNode* OwnerNode;
    }

    public unsafe struct AtkComponentButton
    {
        public AtkComponentBase AtkComponentBase;
        public bool IsEnabled;

        public AtkResNode* AtkResNode => &AtkComponentBase.OwnerNode->AtkResNode;
    }

    public unsafe struct AtkUldManager
    {
        public AtkResNode** NodeList;
        public ushort NodeListCount;
    }

    public unsafe struct AtkUnitBase
    {
        public fixed byte Name[32];
        public bool IsVisible;
        public bool IsReady;
        public AtkUldManager UldManager;
        public AtkValue* AtkValues;
        public ushort AtkValuesCount;

        public string NameString
        {
            get
            {
                fixed (byte* name = Name)
                    return Marshal.PtrToStringUTF8((nint)name) ?? string.Empty;
            }
        }

        public AtkComponentButton* GetComponentButtonById(uint id)
        {
            for (var i = 0; i < UldManager.NodeListCount; i++)
            {
                var node = UldManager.NodeList[i];
                if (node->Type == NodeType.Component && node->NodeId == id)
                    return (AtkComponentButton*)((AtkComponentNode*)node)->Component;
            }

            return null;
        }

        /// <summary>
        /// The atkEvent argument is ignored here, unlike the game, where the addon's event handler
        /// receives it.
        /// </summary>
        public bool ReceiveEvent(AtkEventType eventType, int eventParam, AtkEvent* atkEvent)
        {
            GameMemory.Record(NameString, $"event {eventType} param={eventParam}");
            return true;
        }

        /// <summary>
        /// The close argument is ignored in this stub; in the game, passing true closes the addon
        /// after the callback runs.
        /// </summary>
        public bool FireCallback(uint valueCount, AtkValue* values, bool close = false)
        {
            var parts = new List<string>();
            for (var i = 0; i < valueCount; i++)
                parts.Add(values[i].Type == AtkValueType.UInt ? values[i].UInt.ToString() : values[i].Type == AtkValueType.String ? values[i].String.ToString() : values[i].Int.ToString());
            GameMemory.Record(NameString, $"callback {string.Join(",", parts)}");
            return true;
        }
    }

    public unsafe struct StringArrayData
    {
        public CStringPointer* StringArray;
    }

    public unsafe struct AtkArrayDataHolder
    {
        public StringArrayData** StringArrays;
        public int StringArrayCount;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    using FFXIVClientStructs.FFXIV.Component.GUI;

    public unsafe struct RaptureAtkModule
    {
        public AtkArrayDataHolder AtkArrayDataHolder;

        public static RaptureAtkModule* Instance() => GameMemory.Single<RaptureAtkModule>();
    }

    public unsafe struct PopupMenu
    {
        public int EntryCount;
        public CStringPointer* EntryNames;
    }

    public struct AddonSelectString
    {
        public AtkUnitBase AtkUnitBase;
        public PopupMenuDerive PopupMenu;

        public struct PopupMenuDerive
        {
            public PopupMenu PopupMenu;
        }
    }
}
