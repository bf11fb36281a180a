/*
 * Declares the shared types and native bindings of this partial class: a hunt rank enum, snapshot
 * records for nearby players and detected hunt mobs, and Win32 and XInput structs and imports for
 * window focus, idle time and gamepad state.
 */
using System.Runtime.InteropServices;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    /// <summary>
    /// Values rise from B to S, so comparing the underlying integers orders them B &lt; A &lt; S.
    /// </summary>
    private enum HuntRank
    {
        B = 1,
        A = 2,
        S = 3
    }

    private readonly partial record struct AreaPlayerSnapshot
    {
        /// <summary>The territory of the entry's location row; 0 when the entry names none.</summary>
        public uint TerritoryId => LocationRowId ?? 0;

        /// <summary>Both the name and the world read as real text, not ids or placeholders.</summary>
        public bool IsReliable => IsReadableLookupText(Name) && IsReadableLookupText(WorldName);
    }

    /// <summary>
    /// Instance and WorldName are not part of the positional constructor and are set through an
    /// object initializer; WorldName starts as an empty string, not null.
    /// </summary>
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
        public uint Instance { get; init; }
        public string WorldName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Mirrors Win32 LASTINPUTINFO: CbSize must hold the struct's size before GetLastInputInfo is
    /// called, and DwTime receives the tick count of the last input event.
    /// </summary>
    private struct LastInputInfo
    {
        public uint CbSize;

        public uint DwTime;
    }

    private delegate void ProcessChatBoxDelegate(nint uiModule, nint message, nint unused, byte flag);

    /// <summary>
    /// Field order matches Win32 RECT, which GetWindowRect fills with the window's bounds in screen
    /// coordinates.
    /// </summary>
    private struct Rect
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint hWnd, out Rect rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>
    /// This import and the one below bind the same XInputGetState export from two different DLLs;
    /// it returns 0 when the controller at user index 0–3 is connected.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState(uint userIndex, out XInputState state);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetStateLegacy(uint userIndex, out XInputState state);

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

    /// <summary>
    /// DwPacketNumber changes whenever the controller's state changes, so an unchanged number means
    /// no new input since the last read.
    /// </summary>
    private struct XInputState
    {
        public uint DwPacketNumber;

        public XInputGamepad Gamepad;
    }
}
