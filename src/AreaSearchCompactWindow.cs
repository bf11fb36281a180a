using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface;
using Dalamud.Interface.Components;
using Dalamud.Interface.Windowing;

namespace HuntVoidWatcher;

/// <summary>
/// Compact always-visible overlay. Every control writes straight into the shared configuration,
/// calls Clamp, then saves at once.
/// </summary>
internal sealed class AreaSearchCompactWindow : Window
{
    private readonly ObserverConfiguration _configuration;
    private readonly Action _saveConfigNoSync;
    private readonly Action _openConfigUi;
    private readonly Func<SmobAlertService.AreaSearchControlState> _controlStateProvider;
    private bool _initialPositionApplied;
    private DateTimeOffset _nextPositionPersistAtUtc;

    public AreaSearchCompactWindow(
        ObserverConfiguration configuration,
        Action saveConfigNoSync,
        Action openConfigUi,
        Func<SmobAlertService.AreaSearchControlState> controlStateProvider)
        : base("HVW v" + PluginVersion.Current + "##HvwAreaSearchCompact")
    {
        _configuration = configuration;
        _saveConfigNoSync = saveConfigNoSync;
        _openConfigUi = openConfigUi;
        _controlStateProvider = controlStateProvider;
        // Kept open when the close hotkey is pressed.
        RespectCloseHotkey = false;
        SizeCondition = ImGuiCond.Always;
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(180, 90),
            MaximumSize = new Vector2(360, 220),
        };
        Flags = ImGuiWindowFlags.NoScrollbar
            | ImGuiWindowFlags.NoScrollWithMouse
            | ImGuiWindowFlags.AlwaysAutoResize;
    }

    public override void Draw()
    {
        // Runs once. With a saved position the window is pinned to Position every frame, so moving
        // it depends on HandleBodyDragMove updating Position.
        if (!_initialPositionApplied)
        {
            if (_configuration.AreaSearchCompactOverlayHasSavedPosition)
            {
                Position = new Vector2(
                    _configuration.AreaSearchCompactOverlayPosX,
                    _configuration.AreaSearchCompactOverlayPosY);
                PositionCondition = ImGuiCond.Always;
            }
            else
            {
                PositionCondition = ImGuiCond.FirstUseEver;
            }

            _initialPositionApplied = true;
        }

        var state = _controlStateProvider();
        if (ImGuiComponents.IconButton(FontAwesomeIcon.Cog))
            _openConfigUi();
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Settings");
        ImGui.SameLine();

        var seaEnabled = _configuration.EnableAreaSearchCommand;
        if (ImGui.Checkbox("Sea", ref seaEnabled))
        {
            _configuration.EnableAreaSearchCommand = seaEnabled;
            // Clamp runs before every save so the stored values stay within their configured
            // ranges.
            _configuration.Clamp();
            _saveConfigNoSync();
        }

        ImGui.SameLine();
        var shotEnabled = _configuration.EnableAreaSearchScreenshot;
        if (ImGui.Checkbox("Shot", ref shotEnabled))
        {
            _configuration.EnableAreaSearchScreenshot = shotEnabled;
            _configuration.Clamp();
            _saveConfigNoSync();
        }

        ImGui.SameLine();
        var autoByIdle = _configuration.AreaSearchAutoToggleByInputIdle;
        if (ImGui.Checkbox("Auto", ref autoByIdle))
        {
            _configuration.AreaSearchAutoToggleByInputIdle = autoByIdle;
            _configuration.Clamp();
            _saveConfigNoSync();
        }

        if (_configuration.AreaSearchAutoToggleByInputIdle)
        {
            // Stored in seconds, shown in whole minutes with round-half-to-even: 90 s shows 2 m,
            // 150 s also shows 2 m.
            var idleMinutes = Math.Clamp(
                (int)Math.Round(_configuration.AreaSearchAutoIdleThresholdSeconds / 60f),
                1,
                60);
            ImGui.SetNextItemWidth(58f);
            if (ImGui.SliderInt("Idle m", ref idleMinutes, 1, 60))
            {
                // A threshold that is not a multiple of 60 is only replaced when the slider
                // actually changes.
                _configuration.AreaSearchAutoIdleThresholdSeconds = idleMinutes * 60;
                _configuration.Clamp();
                _saveConfigNoSync();
            }
        }

        var pauseMinutes = _configuration.AreaSearchTemporaryDisableMinutes;
        ImGui.SetNextItemWidth(58f);
        if (ImGui.SliderInt("Pause m", ref pauseMinutes, 1, 180))
        {
            _configuration.AreaSearchTemporaryDisableMinutes = pauseMinutes;
            _configuration.Clamp();
            _saveConfigNoSync();
        }

        ImGui.SameLine();
        if (!state.TemporaryPauseActive)
        {
            if (ImGui.SmallButton("Pause"))
            {
                var now = DateTimeOffset.UtcNow;
                // At least one minute, even if the stored minutes are 0 or less. The end is saved
                // as absolute Unix seconds, so the pause survives a reload.
                var until = now.AddMinutes(Math.Max(1, _configuration.AreaSearchTemporaryDisableMinutes));
                _configuration.AreaSearchTemporaryDisableUntilUnixSeconds = until.ToUnixTimeSeconds();
                _configuration.Clamp();
                _saveConfigNoSync();
            }
        }
        else if (ImGui.SmallButton("Resume"))
        {
            // Zero clears the deadline, which ends the pause.
            _configuration.AreaSearchTemporaryDisableUntilUnixSeconds = 0;
            _configuration.Clamp();
            _saveConfigNoSync();
        }

        // Uses the effective state, not the checkboxes, so a pause or idle suppression shows OFF.
        var modeText = state.EffectiveCommandEnabled || state.EffectiveScreenshotEnabled ? "ON" : "OFF";
        // Rounded up: 4 min 10 s left shows "Pause 5m". A negative remainder shows 0.
        var pauseText = state.TemporaryPauseActive && state.PauseRemaining.HasValue
            ? $"Pause {Math.Max(0, (int)Math.Ceiling(state.PauseRemaining.Value.TotalMinutes))}m"
            : "Pause -";
        var autoText = state.AutoSuppressed
            ? $"Auto OFF ({Math.Max(0, state.InputIdleSeconds)}s)"
            : $"Idle {Math.Max(0, state.InputIdleSeconds)}s";
        ImGui.TextDisabled($"Eff:{modeText}  {pauseText}");
        ImGui.TextDisabled(autoText);

        // Drag runs before persisting so the saved position includes this frame's move.
        HandleBodyDragMove();
        PersistPositionIfMoved();
    }

    private void HandleBodyDragMove()
    {
        // Dragging still works while a popup blocks the window.
        if (!ImGui.IsWindowHovered(ImGuiHoveredFlags.AllowWhenBlockedByPopup))
            return;
        if (!ImGui.IsMouseDown(ImGuiMouseButton.Left))
            return;

        var io = ImGui.GetIO();
        var delta = io.MouseDelta;
        // Skips near-zero deltas so Position is not rewritten while the mouse is still.
        if (MathF.Abs(delta.X) < 0.01f && MathF.Abs(delta.Y) < 0.01f)
            return;

        // Position stays null until a saved position or an earlier drag sets it.
        var current = Position ?? ImGui.GetWindowPos();
        Position = new Vector2(current.X + delta.X, current.Y + delta.Y);
    }

    /// <summary>
    /// Checks at most once per second. Saves only if nothing is stored yet or the window moved 0.5
    /// px or more.
    /// </summary>
    private void PersistPositionIfMoved()
    {
        var now = DateTimeOffset.UtcNow;
        if (now < _nextPositionPersistAtUtc)
            return;
        // The next check time is set before comparing, so an unchanged position still waits a full
        // second.
        _nextPositionPersistAtUtc = now.AddSeconds(1);

        var pos = ImGui.GetWindowPos();
        if (_configuration.AreaSearchCompactOverlayHasSavedPosition &&
            MathF.Abs(_configuration.AreaSearchCompactOverlayPosX - pos.X) < 0.5f &&
            MathF.Abs(_configuration.AreaSearchCompactOverlayPosY - pos.Y) < 0.5f)
        {
            return;
        }

        _configuration.AreaSearchCompactOverlayHasSavedPosition = true;
        _configuration.AreaSearchCompactOverlayPosX = pos.X;
        _configuration.AreaSearchCompactOverlayPosY = pos.Y;
        _saveConfigNoSync();
    }
}
