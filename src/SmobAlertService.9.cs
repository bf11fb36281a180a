namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    private enum HuntRank
    {
        /// <summary>
        /// Ranks start at 1, so a default HuntRank of 0 matches no rank.
        /// </summary>
        B = 1,
        A = 2,
        S = 3
    }

    private readonly partial record struct AreaPlayerSnapshot
    {
    }

    private readonly record struct SmobDetectionSnapshot(
    string MobName,
    uint MobNameId,
    float WorldX,
    float WorldZ,
    float MapX,
    float MapY,
    uint CurrentHp,
    uint MaxHp,
    SmobMarkerDefinition Marker)
    {
        /// <summary>
        /// Set only by init; WorldName starts empty rather than null.
        /// </summary>
        public uint Instance { get; init; }
        public string WorldName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Field order and widths mirror a native structure, so reordering or resizing fields breaks
    /// interop.
    /// </summary>
    private struct LastInputInfo
    {
        public uint CbSize;

        public uint DwTime;
    }

    private delegate void ProcessChatBoxDelegate(nint uiModule, nint message, nint unused, byte a4);

    private struct Rect
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }

    private struct XInputGamepad
    {
        public ushort WButtons;

        public byte BLeftTrigger;

        public byte BRightTrigger;

        public short SThumbLX;

        public short SThumbLY;

        public short SThumbRX;

        public short SThumbRY;
    }

    private struct XInputState
    {
        public uint DwPacketNumber;

        public XInputGamepad Gamepad;
    }
}
