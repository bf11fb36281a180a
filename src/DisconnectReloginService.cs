/*
 * Automates returning to the game after an unexpected disconnect. RememberCharacter records the
 * active character, with world and data center ids looked up in the World sheet. OnLogout arms a
 * state machine when the logout type and code are in the known disconnect set. Tick is called
 * repeatedly and advances that machine one UI step at a time by clicking addon buttons or firing
 * addon callbacks. It spaces successful steps one second apart and abandons the attempt after two
 * minutes or once the player is logged in. A SelectString listener, registered in the constructor
 * and removed in Dispose, saves a manual service-account choice to configuration.
 */
using Dalamud.Game.Addon.Events;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using System.Runtime.InteropServices;

namespace HuntVoidWatcher;

internal sealed class DisconnectReloginService : IDisposable
{
    /// <summary>
    /// Only this logout type, combined with one of the codes below, counts as a disconnect that
    /// triggers a relogin.
    /// </summary>
    private const int UnexpectedLogoutType = 2;
    private static readonly HashSet<int> UnexpectedDisconnectCodes =
    [
        90001,
        90002,
        2002
    ];

    private readonly IDataManager _dataManager;
    private readonly IGameGui _gameGui;
    private readonly IAddonLifecycle _addonLifecycle;
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfiguration;
    private readonly Action _saveConfiguration;
    /// <summary>
    /// Reset leaves this alone, so the last remembered character stays available for every later
    /// disconnect until RememberCharacter replaces it.
    /// </summary>
    private ReloginTarget? _lastTarget;
    private ReloginState _state = ReloginState.None;
    /// <summary>
    /// Deadline for the whole attempt; it is MinValue while idle.
    /// </summary>
    private DateTimeOffset _expiresAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Tick does nothing before this time, which spaces UI actions after each successful step or
    /// caught exception.
    /// </summary>
    private DateTimeOffset _nextActionAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Set while SelectString is shown and no configured account matched. Together with the
    /// captured choices, it lets the click listener map a clicked index back to an account name.
    /// </summary>
    private bool _awaitingManualServiceAccountSelection;
    private IReadOnlyList<string> _serviceAccountChoices = [];

    public DisconnectReloginService(
        IDataManager dataManager,
        IGameGui gameGui,
        IAddonLifecycle addonLifecycle,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfiguration,
        Action saveConfiguration)
    {
        _dataManager = dataManager;
        _gameGui = gameGui;
        _addonLifecycle = addonLifecycle;
        _pluginLog = pluginLog;
        _getConfiguration = getConfiguration;
        _saveConfiguration = saveConfiguration;
        // This listener receives every SelectString event, which is how a manual click gets
        // recorded; Dispose removes this same handler.
        _addonLifecycle.RegisterListener(AddonEvent.PostReceiveEvent, "SelectString", OnSelectStringReceiveEvent);
    }

    public unsafe void RememberCharacter(string characterName, string homeWorldName, string currentWorldName)
    {
        if (string.IsNullOrWhiteSpace(characterName) || string.IsNullOrWhiteSpace(homeWorldName))
            return;

        // A missing player state gives content id 0, which TrySelectCharacter treats as "no id"
        // and matches by name and home world instead.
        var contentId = PlayerState.Instance() is null ? 0UL : PlayerState.Instance()->ContentId;
        // A character visiting another world logs back in through that world; with no current
        // world the home world is used.
        var loginWorldName = string.IsNullOrWhiteSpace(currentWorldName) ? homeWorldName : currentWorldName;
        var existing = _lastTarget;
        // Returns early when nothing changed, so repeated calls skip the World sheet scans.
        if (existing is not null
            && existing.ContentId == contentId
            && string.Equals(existing.CharacterName, characterName, StringComparison.Ordinal)
            && string.Equals(existing.HomeWorldName, homeWorldName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.LoginWorldName, loginWorldName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The data center id comes from the login world's row, because SelectDataCenter later uses
        // it to reach that world.
        if (!TryFindWorld(homeWorldName, out var homeWorldId, out _)
            || !TryFindWorld(loginWorldName, out var loginWorldId, out var dataCenterId))
        {
            _pluginLog.Warning(
                "Unable to remember character for disconnect relogin because its world could not be resolved. character={CharacterName}, homeWorld={HomeWorld}, loginWorld={LoginWorld}",
                characterName,
                homeWorldName,
                loginWorldName);
            return;
        }

        // Names are stored trimmed for the later comparisons against lobby and world list text.
        _lastTarget = new ReloginTarget(
            contentId,
            characterName.Trim(),
            homeWorldName.Trim(),
            homeWorldId,
            loginWorldName.Trim(),
            loginWorldId,
            dataCenterId);
    }

    /// <summary>
    /// Example: type 2 with code 90002 matches; type 2 with a code outside the set, or any other
    /// type, does not.
    /// </summary>
    public static bool IsUnexpectedDisconnect(int logoutType, int logoutCode) =>
        logoutType == UnexpectedLogoutType && UnexpectedDisconnectCodes.Contains(logoutCode);

    public void OnLogout(int logoutType, int logoutCode)
    {
        if (!_getConfiguration().RelogAfterDisconnect || !IsUnexpectedDisconnect(logoutType, logoutCode))
            return;

        if (_lastTarget is null)
        {
            _pluginLog.Warning(
                "Unexpected disconnect detected (type={LogoutType}, code={LogoutCode}), but no active character was available to restore.",
                logoutType,
                logoutCode);
            return;
        }

        // Starts at the dialog step with a two-minute budget and allows an action on the very next
        // Tick.
        _state = ReloginState.AwaitDisconnectDialog;
        _expiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(2);
        _nextActionAtUtc = DateTimeOffset.UtcNow;
        _pluginLog.Information(
            "Unexpected disconnect detected (type={LogoutType}, code={LogoutCode}). Restoring {CharacterName}@{HomeWorld} through {LoginWorld}.",
            logoutType,
            logoutCode,
            _lastTarget.CharacterName,
            _lastTarget.HomeWorldName,
            _lastTarget.LoginWorldName);
    }

    public void Tick(bool isLoggedIn)
    {
        if (_state == ReloginState.None)
            return;

        // Disabling the option mid-attempt abandons it, and being logged in means the relogin is
        // finished or was not needed.
        if (!_getConfiguration().RelogAfterDisconnect || isLoggedIn)
        {
            Reset();
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (now >= _expiresAtUtc)
        {
            _pluginLog.Warning("Disconnect relogin timed out while waiting for title-screen UI.");
            Reset();
            return;
        }

        // While throttled, Tick returns early. A step that returns false keeps its state, so it is
        // retried on each eligible Tick until the deadline.
        if (now < _nextActionAtUtc || _lastTarget is null)
            return;

        try
        {
            switch (_state)
            {
                case ReloginState.AwaitDisconnectDialog:
                    // The disconnect dialog is dismissed first; the title menu check runs only on
                    // a later tick, once the click has taken effect.
                    if (TryDismissDisconnectDialog())
                    {
                        DelayNextAction(TimeSpan.FromSeconds(1));
                        break;
                    }

                    // The skip option goes straight to character selection, so that path never
                    // reaches the data center, service-account or world steps.
                    if (IsVisible("_TitleMenu"))
                        _state = _getConfiguration().SkipDataCenterSelectionOnRelogin
                            ? ReloginState.OpenCharacterSelect
                            : ReloginState.OpenDataCenterMenu;
                    break;

                case ReloginState.OpenCharacterSelect:
                    if (TryOpenCharacterSelect())
                    {
                        _state = ReloginState.SelectCharacter;
                        DelayNextAction(TimeSpan.FromSeconds(1));
                    }
                    break;

                case ReloginState.OpenDataCenterMenu:
                    if (TryOpenDataCenterMenu())
                    {
                        _state = ReloginState.SelectDataCenter;
                        DelayNextAction(TimeSpan.FromSeconds(1));
                    }
                    break;

                case ReloginState.SelectDataCenter:
                    if (TrySelectDataCenter(_lastTarget.DataCenterId))
                    {
                        _state = ReloginState.SelectServiceAccount;
                        DelayNextAction(TimeSpan.FromSeconds(1));
                    }
                    break;

                case ReloginState.SelectServiceAccount:
                    if (TrySelectRememberedServiceAccount())
                    {
                        _state = ReloginState.SelectWorld;
                        DelayNextAction(TimeSpan.FromSeconds(1));
                    }
                    break;

                case ReloginState.SelectWorld:
                    if (TrySelectWorld(_lastTarget.LoginWorldName))
                    {
                        _state = ReloginState.SelectCharacter;
                        DelayNextAction(TimeSpan.FromSeconds(1));
                    }
                    break;

                case ReloginState.SelectCharacter:
                    if (TrySelectCharacter(_lastTarget))
                    {
                        _state = ReloginState.ConfirmLogin;
                        DelayNextAction(TimeSpan.FromSeconds(1));
                    }
                    break;

                case ReloginState.ConfirmLogin:
                    if (TryConfirmLogin())
                    {
                        _pluginLog.Information("Disconnect relogin submitted for {CharacterName}@{HomeWorld}.", _lastTarget.CharacterName, _lastTarget.HomeWorldName);
                        // The machine returns to idle right after submission; nothing retries
                        // unless another disconnect arms it again.
                        Reset();
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from native UI calls, including FireCallback's unsupported-type error,
            // keep the current state and only push the next try back one second.
            _pluginLog.Warning(ex, "Disconnect relogin UI operation failed; retrying while the attempt remains valid.");
            DelayNextAction(TimeSpan.FromSeconds(1));
        }
    }

    private unsafe bool TryOpenDataCenterMenu()
    {
        var titleMenu = GetVisibleAddon("_TitleMenu");
        if (titleMenu is null)
            return false;

        // A disabled or hidden button makes TryClickButton return false, so the state stays and
        // the click is retried.
        return TryClickButton(titleMenu, 5);
    }

    private unsafe bool TryOpenCharacterSelect()
    {
        var titleMenu = GetVisibleAddon("_TitleMenu");
        if (titleMenu is null)
            return false;

        return TryClickButton(titleMenu, 4);
    }

    private unsafe bool TrySelectDataCenter(uint dataCenterId)
    {
        var titleDcWorldMap = GetVisibleAddon("TitleDCWorldMap");
        if (titleDcWorldMap is null)
            return false;

        // Success is reported as soon as the addon is visible and the callback fires; nothing
        // checks that the map accepted the data center id.
        FireCallback(titleDcWorldMap, 17, (int)dataCenterId);
        return true;
    }

    private unsafe bool TrySelectWorld(string targetWorldName)
    {
        var worldSelect = GetVisibleAddon("_CharaSelectWorldServer");
        if (worldSelect is null)
            return false;

        var module = RaptureAtkModule.Instance();
        if (module is null)
            return false;

        // Reads world names from string array 1 of the UI module and scans its first 16 slots for
        // a case-insensitive match on trimmed text. The matching slot index is passed in the
        // callback.
        var worldNames = module->AtkArrayDataHolder.StringArrays[1];
        if (worldNames is null)
            return false;

        for (var i = 0; i < 16; i++)
        {
            var worldNameBytes = worldNames->StringArray[i].Value;
            var worldName = worldNameBytes is null
                ? string.Empty
                : Marshal.PtrToStringUTF8((nint)worldNameBytes)?.Trim() ?? string.Empty;
            if (!string.Equals(worldName, targetWorldName, StringComparison.OrdinalIgnoreCase))
                continue;

            FireCallback(worldSelect, 24, 0, i);
            return true;
        }

        return false;
    }

    private unsafe bool TrySelectRememberedServiceAccount()
    {
        // A visible world list means no account prompt is pending, so this step counts as done.
        if (IsVisible("_CharaSelectWorldServer"))
            return true;

        var selectString = (AddonSelectString*)GetVisibleAddon("SelectString");
        if (selectString is null)
            return false;

        var choices = GetServiceAccountChoices(selectString);
        if (choices.Count == 0)
            return false;

        var configuration = _getConfiguration();
        var selectedIndex = -1;
        if (!string.IsNullOrWhiteSpace(configuration.ReloginServiceAccountName))
        {
            // FirstOrDefault on a value tuple returns (null, 0) when nothing matches, so index 0
            // is ambiguous. Example: choices [A, B] with configured name C give 0; choices[0] is
            // not C, so the index becomes -1.
            selectedIndex = choices
                .Select((name, index) => (name, index))
                .FirstOrDefault(x => string.Equals(x.name, configuration.ReloginServiceAccountName, StringComparison.OrdinalIgnoreCase))
                .index;

            if (selectedIndex == 0
                && !string.Equals(choices[0], configuration.ReloginServiceAccountName, StringComparison.OrdinalIgnoreCase))
            {
                selectedIndex = -1;
            }
        }

        // The stored index is the fallback when the name is blank or not in the list, as long as
        // it is in range.
        if (selectedIndex < 0
            && configuration.ReloginServiceAccountIndex >= 0
            && configuration.ReloginServiceAccountIndex < choices.Count)
        {
            selectedIndex = configuration.ReloginServiceAccountIndex;
        }

        if (selectedIndex < 0)
        {
            // The choices are captured only once per wait, so repeated ticks don't replace the
            // list the click listener indexes into, and the message is logged once.
            if (!_awaitingManualServiceAccountSelection)
            {
                _serviceAccountChoices = choices;
                _awaitingManualServiceAccountSelection = true;
                _pluginLog.Information("A service-account selection is required for DC-based relogin. Waiting for manual selection so it can be remembered.");
            }

            return false;
        }

        // A single int value selects that entry of the SelectString list.
        FireCallback((AtkUnitBase*)selectString, selectedIndex);
        return true;
    }

    private static unsafe IReadOnlyList<string> GetServiceAccountChoices(AddonSelectString* addon)
    {
        var popupMenu = addon->PopupMenu.PopupMenu;
        var choices = new List<string>();
        // Reads at most 16 entries whatever the reported count. Null name pointers become empty
        // strings, so list indices stay aligned with the menu.
        var count = Math.Min(popupMenu.EntryCount, 16);
        for (var i = 0; i < count; i++)
        {
            var namePtr = popupMenu.EntryNames[i].Value;
            choices.Add(namePtr is null ? string.Empty : Marshal.PtrToStringUTF8((nint)namePtr)?.Trim() ?? string.Empty);
        }

        return choices;
    }

    private void OnSelectStringReceiveEvent(AddonEvent type, AddonArgs args)
    {
        // Records only a button click that arrives during the wait and carries an in-range index;
        // EventParam is used as the index into the captured choices.
        if (!_awaitingManualServiceAccountSelection
            || _state != ReloginState.SelectServiceAccount
            || args is not AddonReceiveEventArgs { AtkEventType: AddonEventType.ButtonClick, EventParam: var selectedIndex }
            || selectedIndex < 0
            || selectedIndex >= _serviceAccountChoices.Count)
        {
            return;
        }

        var selectedName = _serviceAccountChoices[selectedIndex];
        var configuration = _getConfiguration();
        configuration.ReloginServiceAccountIndex = selectedIndex;
        configuration.ReloginServiceAccountName = selectedName;
        configuration.Clamp();
        _saveConfiguration();

        _awaitingManualServiceAccountSelection = false;
        // The user's click already chose the account, so the state jumps past SelectServiceAccount
        // straight to world selection.
        _state = ReloginState.SelectWorld;
        DelayNextAction(TimeSpan.FromSeconds(1));
        _pluginLog.Information(
            "Remembered service-account selection for DC-based relogin. index={ServiceAccountIndex}, name={ServiceAccountName}",
            selectedIndex,
            selectedName);
    }

    private unsafe bool TrySelectCharacter(ReloginTarget target)
    {
        var charaSelect = GetVisibleAddon("_CharaSelectListMenu");
        var lobby = AgentLobby.Instance();
        if (charaSelect is null || lobby is null)
            return false;

        // Entries are scanned in lobby order, and the first match wins.
        var entries = lobby->LobbyData.CharaSelectEntries.ToArray();
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index].Value;
            if (entry is null)
                continue;

            // A zero content id never matches by id. The name comparison is ordinal and also
            // requires the same home world id.
            var matchesContentId = target.ContentId != 0 && entry->ContentId == target.ContentId;
            var matchesName = string.Equals(entry->NameString, target.CharacterName, StringComparison.Ordinal)
                && entry->HomeWorldId == target.HomeWorldId;
            if (!matchesContentId && !matchesName)
                continue;

            FireCallback(charaSelect, 29, 0, index);
            return true;
        }

        return false;
    }

    private unsafe bool TryConfirmLogin()
    {
        var yesNo = GetVisibleAddon("SelectYesno");
        if (yesNo is null)
            return false;

        // Reports success as soon as the callback fires, without checking the outcome.
        FireCallback(yesNo, 0);
        return true;
    }

    private unsafe bool TryDismissDisconnectDialog()
    {
        var dialogue = GetVisibleAddon("Dialogue");
        // Returns false when the Dialogue addon is hidden or its component-4 button can't be
        // clicked.
        return dialogue is not null && TryClickButton(dialogue, 4);
    }

    private unsafe AtkUnitBase* GetVisibleAddon(string name)
    {
        // Hidden addons count as absent, so every step waits until its window is actually shown.
        var addon = (AtkUnitBase*)_gameGui.GetAddonByName(name).Address;
        return addon is null || !addon->IsVisible ? null : addon;
    }

    private unsafe bool IsVisible(string name) => GetVisibleAddon(name) is not null;

    private static unsafe bool TryClickButton(AtkUnitBase* addon, uint componentId)
    {
        // Refuses disabled or invisible buttons. It then replays the event registered on the
        // button's owner node through the addon's ReceiveEvent, using that event's own type and
        // parameter.
        var button = addon->GetComponentButtonById(componentId);
        if (button is null || !button->IsEnabled || !button->AtkResNode->IsVisible())
            return false;

        var ownerNode = button->AtkComponentBase.OwnerNode->AtkResNode;
        var clickEvent = ownerNode.AtkEventManager.Event;
        if (clickEvent is null)
            return false;

        addon->ReceiveEvent(clickEvent->State.EventType, (int)clickEvent->Param, ownerNode.AtkEventManager.Event);
        return true;
    }

    private static unsafe void FireCallback(AtkUnitBase* addon, params object[] values)
    {
        // The values live on the stack only for this call. Only int and uint are converted; any
        // other type throws before the callback fires.
        var atkValues = stackalloc AtkValue[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            switch (values[i])
            {
                case int intValue:
                    atkValues[i].Type = AtkValueType.Int;
                    atkValues[i].Int = intValue;
                    break;
                case uint uintValue:
                    atkValues[i].Type = AtkValueType.UInt;
                    atkValues[i].UInt = uintValue;
                    break;
                default:
                    throw new ArgumentException($"Unsupported callback value type: {values[i].GetType().Name}");
            }
        }

        addon->FireCallback((uint)values.Length, atkValues, true);
    }

    private bool TryFindWorld(string worldName, out uint worldId, out uint dataCenterId)
    {
        worldId = 0;
        dataCenterId = 0;

        // Scans the World sheet in a linear pass. The first row whose trimmed name matches decides
        // the result, and a zero world or data center id makes the lookup fail instead of
        // continuing the scan.
        var worldSheet = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.World>();
        if (worldSheet is null)
            return false;

        foreach (var world in worldSheet)
        {
            if (!string.Equals(world.Name.ToString().Trim(), worldName, StringComparison.OrdinalIgnoreCase))
                continue;

            worldId = world.RowId;
            dataCenterId = world.DataCenter.RowId;
            return worldId != 0 && dataCenterId != 0;
        }

        return false;
    }

    private void DelayNextAction(TimeSpan delay) => _nextActionAtUtc = DateTimeOffset.UtcNow.Add(delay);

    /// <summary>
    /// Returns to idle and drops any pending manual-account wait, so a late SelectString click is
    /// ignored.
    /// </summary>
    private void Reset()
    {
        _state = ReloginState.None;
        _expiresAtUtc = DateTimeOffset.MinValue;
        _nextActionAtUtc = DateTimeOffset.MinValue;
        _serviceAccountChoices = [];
        _awaitingManualServiceAccountSelection = false;
    }

    public void Dispose() => _addonLifecycle.UnregisterListener(OnSelectStringReceiveEvent);

    /// <summary>
    /// None means idle. After the dialog step, one path goes through data center, service account
    /// and world selection, while the skip path goes straight to character selection.
    /// </summary>
    private enum ReloginState
    {
        None,
        AwaitDisconnectDialog,
        OpenCharacterSelect,
        OpenDataCenterMenu,
        SelectDataCenter,
        SelectServiceAccount,
        SelectWorld,
        SelectCharacter,
        ConfirmLogin
    }

    /// <summary>
    /// The character to restore, with world ids resolved once in RememberCharacter so that Tick
    /// needs no sheet lookups.
    /// </summary>
    private sealed record ReloginTarget(
        ulong ContentId,
        string CharacterName,
        string HomeWorldName,
        uint HomeWorldId,
        string LoginWorldName,
        uint LoginWorldId,
        uint DataCenterId);

}
