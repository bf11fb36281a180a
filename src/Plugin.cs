using Dalamud.Game;
using Dalamud.Game.Command;
using Dalamud.Interface.Windowing;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;

namespace HuntVoidWatcher;

/// <summary>
/// The plug-in the framework loads: it loads the settings, creates every service and window, joins
/// them to the framework's events, and undoes all of it on Dispose.
/// </summary>
public sealed class Plugin : IDalamudPlugin
{
    /// <summary>Failed unlock tries allowed before the key entry is locked for UnlockCooldown.</summary>
    private const int UnlockAttemptsBeforeCooldown = 3;
    private const string CommandName = "/hvw";
    private static readonly TimeSpan UnlockCooldown = TimeSpan.FromSeconds(30);

    private readonly IDalamudPluginInterface _pluginInterface;
    private readonly IFramework _framework;
    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IChatGui _chatGui;
    private readonly IDataManager _dataManager;
    private readonly IPluginLog _pluginLog;
    private readonly ICommandManager _commandManager;
    private readonly ObserverConfiguration _configuration;
    private readonly WindowSystem _windowSystem = new("HuntVoidWatcher");
    private readonly ConfigurationWindow _configurationWindow;
    private readonly DiscordWebhookClient _webhookClient = new();
    private readonly DisconnectReloginService _disconnectReloginService;
    private readonly SpreadsheetSyncService _spreadsheetSyncService;
    private readonly ChatRelayService _chatRelayService;
    private readonly PartyFinderMonitorService _partyFinderMonitorService;
    private readonly SmobTriggerDetectionService _smobTriggerDetectionService;
    private readonly ClientStateNotificationService _clientStateNotificationService;
    private readonly CharacterTrackingService _characterTrackingService;
    private readonly UserWatchService _userWatchService;
    private readonly FateMonitorService _fateMonitorService;
    private readonly SmobAlertService _smobAlertService;
    private readonly SonarFallbackService _sonarFallbackService;
    private readonly AreaSearchCompactWindow _areaSearchCompactWindow;
    private int _failedUnlockAttempts;
    private DateTimeOffset? _unlockNextRetryUtc;

    public Plugin(
        IDalamudPluginInterface pluginInterface,
        IFramework framework,
        IClientState clientState,
        IObjectTable objectTable,
        IChatGui chatGui,
        IDataManager dataManager,
        IGameGui gameGui,
        IAddonLifecycle addonLifecycle,
        IPartyFinderGui partyFinderGui,
        IFateTable fateTable,
        ITextureProvider textureProvider,
        ITextureReadbackProvider textureReadbackProvider,
        ISigScanner sigScanner,
        ICommandManager commandManager,
        IPluginLog pluginLog)
    {
        _pluginInterface = pluginInterface;
        _framework = framework;
        _clientState = clientState;
        _objectTable = objectTable;
        _chatGui = chatGui;
        _dataManager = dataManager;
        _pluginLog = pluginLog;
        _commandManager = commandManager;
        _configuration = pluginInterface.GetPluginConfig() as ObserverConfiguration ?? new ObserverConfiguration();
        _configuration.Clamp();
        SaveConfiguration();
        SmobMapRenderer.DeleteGeneratedMapFilesInDirectory(Path.Combine(pluginInterface.ConfigDirectory.FullName, "SmobMaps"), pluginLog);
        SmobMapRenderer.DeleteGeneratedMapFilesInDirectory(Path.Combine(pluginInterface.ConfigDirectory.FullName, "FateMaps"), pluginLog);

        var notificationPermissionService = new NotificationPermissionService(pluginLog, GetConfiguration);
        var presenceQueryService = new PresenceQueryService(pluginLog, GetConfiguration);
        var highlightNotificationService = new HighlightNotificationService(_webhookClient, pluginLog, GetConfiguration);
        var gamePresenceProvider = new DalamudGamePresenceProvider(clientState, objectTable, dataManager);
        _disconnectReloginService = new DisconnectReloginService(dataManager, gameGui, addonLifecycle, pluginLog, GetConfiguration, SaveConfiguration);
        _spreadsheetSyncService = new SpreadsheetSyncService(
            new AppsScriptSpreadsheetClient(GetConfiguration),
            gamePresenceProvider,
            pluginLog,
            GetConfiguration);
        _chatRelayService = new ChatRelayService(_webhookClient, pluginLog, clientState, objectTable, dataManager, GetConfiguration);
        _partyFinderMonitorService = new PartyFinderMonitorService(
            clientState,
            dataManager,
            objectTable,
            partyFinderGui,
            _webhookClient,
            notificationPermissionService,
            presenceQueryService,
            pluginLog,
            GetConfiguration);
        _smobTriggerDetectionService = new SmobTriggerDetectionService(
            clientState,
            objectTable,
            dataManager,
            _webhookClient,
            highlightNotificationService,
            presenceQueryService,
            pluginLog,
            GetConfiguration);
        _clientStateNotificationService = new ClientStateNotificationService(
            gamePresenceProvider,
            _webhookClient,
            highlightNotificationService,
            pluginLog,
            GetConfiguration);
        _characterTrackingService = new CharacterTrackingService(clientState, objectTable, dataManager, _webhookClient, highlightNotificationService, pluginLog, GetConfiguration);
        _userWatchService = new UserWatchService(_webhookClient, pluginLog, clientState, objectTable, dataManager, GetConfiguration);
        _fateMonitorService = new FateMonitorService(
            fateTable,
            framework,
            clientState,
            gameGui,
            objectTable,
            dataManager,
            textureProvider,
            textureReadbackProvider,
            pluginInterface,
            _webhookClient,
            highlightNotificationService,
            notificationPermissionService,
            presenceQueryService,
            pluginLog,
            GetConfiguration);
        _smobAlertService = new SmobAlertService(
            framework,
            clientState,
            objectTable,
            dataManager,
            textureProvider,
            textureReadbackProvider,
            pluginInterface,
            sigScanner,
            _webhookClient,
            highlightNotificationService,
            notificationPermissionService,
            presenceQueryService,
            pluginLog,
            GetConfiguration);
        _sonarFallbackService = new SonarFallbackService(
            clientState,
            objectTable,
            dataManager,
            framework,
            pluginInterface,
            textureProvider,
            textureReadbackProvider,
            _webhookClient,
            highlightNotificationService,
            notificationPermissionService,
            presenceQueryService,
            pluginLog,
            GetConfiguration);

        _configurationWindow = new ConfigurationWindow(
            _configuration,
            OnConfigurationSaved,
            SendSmobTestNotification,
            () => SendTestNotification(_configuration.CharacterTrackingWebhookUrl, "Character tracking"),
            () => SendTestNotification(_configuration.ChatRelayWebhookUrl, "Chat relay"),
            () => SendTestNotification(_configuration.FateWebhookUrl, "FATE"),
            () => Array.ForEach(UserWatchParser.Parse(_configuration.UserWatchEntries), entry => SendTestNotification(entry.WebhookUrl, $"User watch ({entry.DisplayName})")),
            () => _configuration.AccessUnlockedOnce,
            TryUnlock,
            GetCurrentTerritory,
            ResolveJapaneseTerritoryName,
            LoadSelectableWorlds(),
            LoadSelectableFates());
        _windowSystem.AddWindow(_configurationWindow);
        _areaSearchCompactWindow = new AreaSearchCompactWindow(_configuration, SaveConfiguration, OpenConfigurationWindow, _smobAlertService.GetAreaSearchControlState);
        _windowSystem.AddWindow(_areaSearchCompactWindow);

        _pluginInterface.UiBuilder.Draw += _windowSystem.Draw;
        _pluginInterface.UiBuilder.OpenConfigUi += OpenConfigurationWindow;
        _framework.Update += OnFrameworkUpdate;
        _clientState.Login += OnLogin;
        _clientState.Logout += OnLogout;
        _clientState.TerritoryChanged += OnTerritoryChanged;
        _clientState.Login += _clientStateNotificationService.OnLogin;
        _clientState.Logout += _clientStateNotificationService.OnLogout;
        _clientState.TerritoryChanged += _clientStateNotificationService.OnTerritoryChanged;
        _clientState.Logout += _smobAlertService.OnLogout;
        _clientState.TerritoryChanged += _smobAlertService.OnTerritoryChanged;
        _chatGui.ChatMessage += _chatRelayService.OnChatMessage;
        _chatGui.ChatMessage += _smobTriggerDetectionService.OnChatMessage;
        _chatGui.LogMessage += _smobTriggerDetectionService.OnLogMessage;
        _chatGui.ChatMessage += _characterTrackingService.OnChatMessage;
        _chatGui.ChatMessage += _smobAlertService.OnChatMessage;
        _chatGui.ChatMessage += _sonarFallbackService.OnChatMessage;
        _commandManager.AddHandler(CommandName, new CommandInfo(OnCommand) { HelpMessage = "Opens the settings; \"smoblist\" and \"npcsnapshot\" write the hunt candidate list and the nearby battle NPCs to files." });
    }

    public void Dispose()
    {
        _commandManager.RemoveHandler(CommandName);
        _chatGui.ChatMessage -= _sonarFallbackService.OnChatMessage;
        _chatGui.ChatMessage -= _smobAlertService.OnChatMessage;
        _chatGui.ChatMessage -= _characterTrackingService.OnChatMessage;
        _chatGui.LogMessage -= _smobTriggerDetectionService.OnLogMessage;
        _chatGui.ChatMessage -= _smobTriggerDetectionService.OnChatMessage;
        _chatGui.ChatMessage -= _chatRelayService.OnChatMessage;
        _clientState.TerritoryChanged -= _smobAlertService.OnTerritoryChanged;
        _clientState.Logout -= _smobAlertService.OnLogout;
        _clientState.TerritoryChanged -= _clientStateNotificationService.OnTerritoryChanged;
        _clientState.Logout -= _clientStateNotificationService.OnLogout;
        _clientState.Login -= _clientStateNotificationService.OnLogin;
        _clientState.TerritoryChanged -= OnTerritoryChanged;
        _clientState.Logout -= OnLogout;
        _clientState.Login -= OnLogin;
        _framework.Update -= OnFrameworkUpdate;
        _pluginInterface.UiBuilder.OpenConfigUi -= OpenConfigurationWindow;
        _pluginInterface.UiBuilder.Draw -= _windowSystem.Draw;
        _windowSystem.RemoveAllWindows();

        _spreadsheetSyncService.RequestOfflineSync("plugin_unload", force: true);
        _spreadsheetSyncService.Dispose();
        _partyFinderMonitorService.Dispose();
        _disconnectReloginService.Dispose();
        _smobAlertService.Dispose();
    }

    private ObserverConfiguration GetConfiguration() => _configuration;

    private void SaveConfiguration() => _pluginInterface.SavePluginConfig(_configuration);

    private void OnConfigurationSaved()
    {
        SaveConfiguration();
        _spreadsheetSyncService.RequestOnlineSync("settings_saved", force: true);
    }

    private void OpenConfigurationWindow() => _configurationWindow.IsOpen = true;

    private void OnFrameworkUpdate(IFramework framework)
    {
        var isLoggedIn = _clientState.IsLoggedIn;
        if (isLoggedIn && _objectTable.LocalPlayer is { } player)
        {
            _disconnectReloginService.RememberCharacter(
                player.Name.TextValue,
                GameDataNameResolver.ResolveHomeWorldName(player, _dataManager),
                GameDataNameResolver.ResolveCurrentWorldName(player, string.Empty));
        }

        _disconnectReloginService.Tick(isLoggedIn);
        _spreadsheetSyncService.Tick();
        _chatRelayService.Tick();
        _partyFinderMonitorService.Tick();
        _smobTriggerDetectionService.Tick();
        _characterTrackingService.Tick();
        _userWatchService.Tick();
        _fateMonitorService.Tick();
        _smobAlertService.Tick();
        _sonarFallbackService.Tick();
        _areaSearchCompactWindow.IsOpen = _configuration.ShowAreaSearchCompactOverlay;
    }

    private void OnLogin() => _spreadsheetSyncService.RequestOnlineSync("login", force: true, resetStayStart: true);

    private void OnLogout(int type, int code)
    {
        _spreadsheetSyncService.RequestOfflineSync("logout", force: true);
        _disconnectReloginService.OnLogout(type, code);
        _characterTrackingService.CloseAll("logout");
    }

    private void OnTerritoryChanged(ushort territoryId)
    {
        _spreadsheetSyncService.RequestOnlineSync("territory_changed", force: true, resetStayStart: true);
        _characterTrackingService.CloseAll("territory_changed");
    }

    /// <summary>
    /// The plug-in holds no key, so no key can pass: a blank key is "empty", any other "invalid",
    /// and repeated failures lock the entry for a while ("cooldown").
    /// </summary>
    private (bool Success, string Message, DateTimeOffset? NextRetryUtc) TryUnlock(string key)
    {
        var now = DateTimeOffset.UtcNow;
        if (_unlockNextRetryUtc is { } nextRetry && now < nextRetry)
            return (false, "cooldown", nextRetry);

        if (string.IsNullOrWhiteSpace(key))
            return (false, "empty", null);

        _failedUnlockAttempts++;
        if (_failedUnlockAttempts < UnlockAttemptsBeforeCooldown)
            return (false, "invalid", null);

        _failedUnlockAttempts = 0;
        _unlockNextRetryUtc = now.Add(UnlockCooldown);
        return (false, "cooldown", _unlockNextRetryUtc);
    }

    private (uint TerritoryId, string TerritoryName, bool IsSmob) GetCurrentTerritory()
    {
        uint territoryId = _clientState.TerritoryType;
        var territoryName = GameDataNameResolver.ResolveTerritoryName(_dataManager, territoryId, string.Empty);
        return (territoryId, territoryName, SmobAreaCatalog.IsSmobArea(territoryId, territoryName));
    }

    private string ResolveJapaneseTerritoryName(uint territoryId)
    {
        var name = _dataManager.GetExcelSheet<TerritoryType>(ClientLanguage.Japanese).GetRowOrDefault(territoryId)?.PlaceName.ValueNullable?.Name.ToString().Trim();
        return string.IsNullOrWhiteSpace(name) ? territoryId.ToString() : name;
    }

    private IReadOnlyList<SelectableWorldEntry> LoadSelectableWorlds() =>
        _dataManager.GetExcelSheet<World>()
            .Where(world => world.IsPublic)
            .Select(world => new SelectableWorldEntry(world.Name.ToString(), world.DataCenter.ValueNullable?.Name.ToString() ?? string.Empty))
            .ToArray();

    private IReadOnlyList<SelectableFateEntry> LoadSelectableFates() =>
        _dataManager.GetExcelSheet<Fate>()
            .Select(fate => new SelectableFateEntry(fate.RowId, fate.Name.ToString(), string.Empty))
            .ToArray();

    /// <summary>
    /// /hvw opens the settings; "smoblist" and "npcsnapshot" write the hunt candidate lists and the
    /// battle NPCs around the player to files and print where.
    /// </summary>
    private void OnCommand(string command, string arguments)
    {
        switch (arguments.Trim().ToLowerInvariant())
        {
            case "":
                OpenConfigurationWindow();
                break;
            case "smoblist":
                _chatGui.Print($"[HuntVoidWatcher] Hunt candidate list written: {_smobAlertService.ExportSmobNameList()}");
                break;
            case "npcsnapshot":
                _chatGui.Print($"[HuntVoidWatcher] Battle NPC snapshot written: {_smobAlertService.ExportCurrentBattleNpcSnapshot()}");
                break;
            default:
                _chatGui.Print($"[HuntVoidWatcher] Unknown argument \"{arguments}\". Use {CommandName}, {CommandName} smoblist or {CommandName} npcsnapshot.");
                break;
        }
    }

    /// <summary>The S-mob tab's test: a map with the player's marker to the S-mob webhook, then the area search follow-up.</summary>
    private void SendSmobTestNotification() =>
        _ = Task.Run(async () =>
        {
            try
            {
                await _smobAlertService.SendTestNotificationWithMapAsync();
                _pluginLog.Information("S-mob test notification sent.");
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "S-mob test notification failed.");
            }
        });

    private void SendTestNotification(string webhookUrl, string label)
    {
        if (string.IsNullOrWhiteSpace(webhookUrl))
        {
            _pluginLog.Warning("{Label} test notification skipped: the webhook URL is empty.", label);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _webhookClient.SendMessageAsync(webhookUrl, $"[HuntVoidWatcher] {label} test notification v{PluginVersion.Current}");
                _pluginLog.Information("{Label} test notification sent.", label);
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "{Label} test notification failed.", label);
            }
        });
    }
}
