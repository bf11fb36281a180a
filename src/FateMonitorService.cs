/*
 * Tracks every watched FATE in the current zone and reports each one's lifecycle to a webhook.
 * Tick is called repeatedly and throttled to one scan per 50 ms. Each scan turns every watched
 * table entry into an immutable FateSnapshot and updates a per-id FateState in _active. Webhook,
 * permission and highlight work goes to Task.Run and is not awaited. A spawn posts one message,
 * later progress edits that message, and completion, despawn or interruption end it with a final
 * edit. The notification senders for one event take turns through that event's SendLock. A
 * permission service decides whether this client may report an event and whether it owns the
 * separate highlight notifications. That ownership is released when the event ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Game;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Fates;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using FFXIVClientStructs.FFXIV.Client.Game.Fate;
using FFXIVClientStructs.FFXIV.Client.System.Framework;
using FFXIVClientStructs.FFXIV.Client.System.String;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Lumina.Excel.Sheets;

namespace HuntVoidWatcher;

internal sealed partial class FateMonitorService
{
    /// <summary>
    /// Tick runs a scan only when this much time has passed since the last one. Calls that come
    /// sooner return right after the config and login checks, so those two checks still run on
    /// every call.
    /// </summary>
    private const int FateTickIntervalMilliseconds = 50;
    /// <summary>
    /// Minimum gap between periodic "progress_tick" edits for one event. A completion send also
    /// resets the timer, so a periodic edit never follows straight after it.
    /// </summary>
    private const int ProgressUpdateMinIntervalSeconds = 5;
    /// <summary>
    /// Minimum gap between highlight progress updates for an event whose highlight ownership this
    /// client holds.
    /// </summary>
    private const int HighlightProgressUpdateMinIntervalSeconds = 3;
    /// <summary>
    /// NormalizeFinalProgressForDespawn raises any last-seen progress at or above this to 100. An
    /// event last seen at 96% is therefore reported as complete when it ends.
    /// </summary>
    private const int DespawnCompletionProgressThreshold = 95;
    /// <summary>
    /// If an event disappears with at least this many seconds left on its last known timer, the
    /// termination message reports it as completed even below 95%. With fewer seconds left it is
    /// reported as a despawn.
    /// </summary>
    private const int EarlyDespawnCompletionRemainingSecondsThreshold = 5;
    /// <summary>
    /// The map re-read waits this long, then SpawnMapSecondResampleDelayMs more, so the last map
    /// sample is taken about 1.35 s after the spawn send starts.
    /// </summary>
    private const int SpawnMapInitialResampleDelayMs = 900;
    private const int SpawnMapSecondResampleDelayMs = 450;
    /// <summary>
    /// The name re-read waits this long before each of up to SpawnNameResampleAttempts reads, about
    /// 1.2 s at most. It stops early once the name no longer looks incomplete.
    /// </summary>
    private const int SpawnNameResampleDelayMs = 300;
    private const int SpawnNameResampleAttempts = 4;
    private readonly IFateTable _fateTable;
    private readonly IFramework _framework;
    private readonly IClientState _clientState;
    private readonly IGameGui _gameGui;
    private readonly IObjectTable _objectTable;
    private readonly IDataManager _dataManager;
    private readonly ITextureProvider _textureProvider;
    private readonly ITextureReadbackProvider _textureReadbackProvider;
    private readonly IDalamudPluginInterface _pluginInterface;
    private readonly DiscordWebhookClient _webhookClient;
    private readonly HighlightNotificationService _highlightNotificationService;
    private readonly NotificationPermissionService _notificationPermissionService;
    private readonly PresenceQueryService _presenceQueryService;
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfig;
    /// <summary>
    /// State of each tracked event, keyed by fate id, for the current territory, instance, world
    /// and watch list. It is cleared whenever any of those change. An id missing from a scan is
    /// treated as despawned and removed.
    /// </summary>
    private readonly Dictionary<uint, FateState> _active = new();
    /// <summary>
    /// Territory, instance and world seen at the last reset. Each scan compares them with the live
    /// values to detect a move.
    /// </summary>
    private uint _lastTerritoryId;
    private uint _lastInstance;
    /// <summary>
    /// Earliest time the next scan may run. MinValue lets the first call scan at once.
    /// </summary>
    private DateTimeOffset _nextTickAt = DateTimeOffset.MinValue;
    private string _lastWorldName = string.Empty;
    /// <summary>
    /// Canonical form of the watch list from BuildWatchSignature. Reordering or repeating entries
    /// does not count as a change.
    /// </summary>
    private string _lastWatchSignature = string.Empty;

    public FateMonitorService(
        IFateTable fateTable,
        IFramework framework,
        IClientState clientState,
        IGameGui gameGui,
        IObjectTable objectTable,
        IDataManager dataManager,
        ITextureProvider textureProvider,
        ITextureReadbackProvider textureReadbackProvider,
        IDalamudPluginInterface pluginInterface,
        DiscordWebhookClient webhookClient,
        HighlightNotificationService highlightNotificationService,
        NotificationPermissionService notificationPermissionService,
        PresenceQueryService presenceQueryService,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfig)
    {
        _fateTable = fateTable;
        _framework = framework;
        _clientState = clientState;
        _gameGui = gameGui;
        _objectTable = objectTable;
        _dataManager = dataManager;
        _textureProvider = textureProvider;
        _textureReadbackProvider = textureReadbackProvider;
        _pluginInterface = pluginInterface;
        _webhookClient = webhookClient;
        _highlightNotificationService = highlightNotificationService;
        _notificationPermissionService = notificationPermissionService;
        _presenceQueryService = presenceQueryService;
        _pluginLog = pluginLog;
        _getConfig = getConfig;
    }

    /// <summary>
    /// Runs one monitoring step, and the order of steps matters. First the disable and empty-list
    /// checks drop all state. The login check interrupts tracked events before the throttle. A move
    /// or a watch-list change then resets state. Next, each watched table entry is scanned. Last,
    /// ids not seen in this scan are despawned.
    /// </summary>
    public void Tick()
    {
        var config = _getConfig();
        // With monitoring off or no webhook URL, ownerships are released and all states are
        // dropped with no termination messages. Logout, by contrast, sends an interrupted message
        // for each tracked event.
        if (!config.EnableFateMonitoring || string.IsNullOrWhiteSpace(config.FateWebhookUrl))
        {
            if (config.EnableDebugLog && _active.Count > 0)
            {
                _pluginLog.Information("FATE monitor disabled/invalid webhook; clearing active states. activeCount={Count}", _active.Count);
            }

            // ToArray copies the states before Clear, because the release tasks run later and
            // still need the state objects.
            ReleaseHighlightOwners(config, _active.Values.ToArray());
            _active.Clear();
            return;
        }

        // A logged-out client, no local player or territory 0 ends tracking with one interrupted
        // message per event. This check sits before the throttle, so it acts on the first such
        // call.
        if (!_clientState.IsLoggedIn || _objectTable.LocalPlayer is null || _clientState.TerritoryType == 0)
        {
            InterruptActiveFates(config, "logout_or_disconnect");
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (now < _nextTickAt)
        {
            return;
        }

        _nextTickAt = now.AddMilliseconds(FateTickIntervalMilliseconds);

        // The watch list is parsed again on every scan, so edits to the setting take effect on the
        // next scan.
        var watch = FateWatchParser.Parse(config.WatchedFates);
        if (watch.Length == 0)
        {
            if (config.EnableDebugLog && _active.Count > 0)
            {
                _pluginLog.Information("FATE watch list empty; clearing active states. activeCount={Count}", _active.Count);
            }

            ReleaseHighlightOwners(config, _active.Values.ToArray());
            _active.Clear();
            _lastWatchSignature = string.Empty;
            return;
        }

        var watchSignature = BuildWatchSignature(watch);
        // A change of territory, instance or world counts as a move. World names are compared
        // ignoring case.
        var territoryChanged = _lastTerritoryId != _clientState.TerritoryType
            || _lastInstance != _clientState.Instance
            || !string.Equals(_lastWorldName, ResolveCurrentWorldName(), StringComparison.OrdinalIgnoreCase);
        var watchChanged = !string.Equals(_lastWatchSignature, watchSignature, StringComparison.Ordinal);
        if (territoryChanged || watchChanged)
        {
            // Only a move sends interrupted messages. A change to the watch list alone drops the
            // entries below without any message.
            if (territoryChanged)
            {
                InterruptActiveFates(config, "territory_changed");
            }

            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "FATE state reset. territoryChanged={TerritoryChanged}, watchChanged={WatchChanged}, territory={Territory}, watchCount={WatchCount}",
                    territoryChanged,
                    watchChanged,
                    _clientState.TerritoryType,
                    watch.Length);
            }

            // After a move, InterruptActiveFates has already emptied the map. This Clear matters
            // when only the watch list changed.
            _active.Clear();
            _lastTerritoryId = _clientState.TerritoryType;
            _lastInstance = _clientState.Instance;
            _lastWorldName = ResolveCurrentWorldName();
            _lastWatchSignature = watchSignature;
        }

        // Ids chosen for map images. A newly seen event whose id is in this set gets a rendered
        // map on its spawn message. ParseIdCsv drops zero and non-numeric entries.
        var mapNotifyIds = ParseIdCsv(config.FateMapNotifyIdsCsv);
        // IsWatched uses three lookup sets: ids, trimmed names compared ignoring case, and names
        // passed through NormalizeFateWatchName so that width, spacing and quote differences still
        // match.
        var watchIds = watch.Where(x => x.FateId.HasValue).Select(x => x.FateId!.Value).ToHashSet();
        var watchNames = watch.Where(x => !string.IsNullOrWhiteSpace(x.Name)).Select(x => x.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var watchNamesNormalized = watch
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => NormalizeFateWatchName(x.Name))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.Ordinal);

        // Ids of watched events present in this scan. Any id in _active that is not here is
        // despawned after the loop.
        var seen = new HashSet<uint>();
        foreach (var fate in _fateTable)
        {
            if (fate is null)
            {
                continue;
            }

            // An exception from one entry is logged and the scan moves on to the other entries.
            try
            {
                if (!IsWatched(fate, watchIds, watchNames, watchNamesNormalized))
                {
                    continue;
                }

                var snapshot = BuildSnapshot(fate);
                seen.Add(snapshot.FateId);

                var isNew = false;
                // First sighting of this id. The world and reporter key are captured now, so later
                // messages keep them even after the player moves on.
                if (!_active.TryGetValue(snapshot.FateId, out var state))
                {
                    isNew = true;
                    // A timer already above zero at spawn sets HasSeenOfficialTimer.
                    // IsStartWaitingState then never shows this event as waiting for its start.
                    state = new FateState
                    {
                        FateId = snapshot.FateId,
                        FateName = snapshot.FateName,
                        TerritoryId = snapshot.TerritoryId,
                        Instance = snapshot.Instance,
                        WorldName = ResolveCurrentWorldName(),
                        ReporterKey = BuildReporterKeyOnMainThread(),
                        SpawnedAtUtc = now,
                        LastWorldX = snapshot.WorldX,
                        LastWorldZ = snapshot.WorldZ,
                        LastRadius = snapshot.Radius,
                        LastProgress = 0,
                        LastProgressUpdateSentAtUtc = now,
                        LastHighlightUpdateSentAtUtc = DateTimeOffset.MinValue,
                        HighlightStartPermissionGranted = false,
                        HighlightStartPermissionResolved = false,
                        HighlightStartPermissionInFlight = false,
                        MapNotifyEnabled = mapNotifyIds.Contains(snapshot.FateId),
                        HasSeenOfficialTimer = snapshot.TimeRemainingSeconds > 0,
                    };
                    _active[snapshot.FateId] = state;

                    // Map images are only rendered for the spawn send, so this choice is made once
                    // per event.
                    var includeMap = state.MapNotifyEnabled;
                    NearbyPlayersInfo? nearbyInfo = null;
                    // Nearby players are counted only once progress reaches 1. The search radius
                    // is the event radius plus 20, never below 20: radius 35 gives 55, radius 0
                    // gives 20.
                    if (snapshot.Progress >= 1)
                    {
                        nearbyInfo = CaptureNearbyPlayersInfo(
                            snapshot.WorldX,
                            snapshot.WorldZ,
                            Math.Max(20f, snapshot.Radius + 20f));
                        state.LastNearbyPlayerCount = nearbyInfo.Value.Count;
                        state.LastNearbyPlayersSummary = nearbyInfo.Value.Summary;
                    }

                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Information(
                            "FATE spawn queued. fateId={FateId}, name={FateName}, territory={Territory}, progress={Progress}, includeMap={IncludeMap}, nearbyPlayers={NearbyPlayers}",
                            snapshot.FateId,
                            snapshot.FateName,
                            snapshot.TerritoryId,
                            snapshot.Progress,
                            includeMap,
                            nearbyInfo?.Count ?? -1);
                    }

                    // The flag is set before the spawn send is queued, so later scans skip
                    // progress edits until the spawn message and its message id exist. The send
                    // clears the flag in its finally block.
                    state.SpawnSendInFlight = true;
                    // The snapshot is a record struct, so the closure keeps a copy with the
                    // spawn-time values. The live state object is shared with the task.
                    _ = Task.Run(() => SendFateNotificationAsync(
                        config,
                        snapshot,
                        state,
                        "spawn",
                        includeMapImage: includeMap,
                        nearbyPlayersInfo: nearbyInfo));
                    // Highlight activation is tried on first sighting and again on each later scan
                    // until it succeeds. ShouldEnableHighlightMonitoring may hold it back for
                    // trigger events.
                    TryActivateHighlightMonitoring(state, snapshot, now, config.EnableDebugLog);
                }

                // Mutable fields are refreshed from every scan. The termination message, built
                // after the event is gone from the table, uses these last values.
                state.FateName = snapshot.FateName;
                state.TerritoryId = snapshot.TerritoryId;
                state.LastWorldX = snapshot.WorldX;
                state.LastWorldZ = snapshot.WorldZ;
                state.LastRadius = snapshot.Radius;
                if (snapshot.TimeRemainingSeconds > 0)
                {
                    state.HasSeenOfficialTimer = true;
                }

                // The nearby info is refreshed on every scan once the event has started. A count
                // of -1 in the state means it was never captured, and later sends then leave the
                // players line out.
                if (snapshot.Progress >= 1)
                {
                    var nearbyInfo = CaptureNearbyPlayersInfo(
                        snapshot.WorldX,
                        snapshot.WorldZ,
                        Math.Max(20f, snapshot.Radius + 20f));
                    state.LastNearbyPlayerCount = nearbyInfo.Count;
                    state.LastNearbyPlayersSummary = nearbyInfo.Summary;
                }

                if (!state.HighlightMonitoringStarted)
                {
                    TryActivateHighlightMonitoring(state, snapshot, now, config.EnableDebugLog);
                }

                // Debug-only UI probe, run at most once every 3 s per event and only after
                // highlight monitoring has started.
                if (state.HighlightMonitoringStarted && config.EnableDebugLog && now >= state.LastUiProbeAtUtc.AddSeconds(3))
                {
                    state.LastUiProbeAtUtc = now;
                    _ = Task.Run(() => LogFateProgressAddonProbeAsync(snapshot));
                }

                // Highlight progress is pushed only while ownership is held, at most every 3 s.
                // The timestamp is set before queuing, so a slow update cannot cause a second one
                // on the next scan.
                if (state.HighlightMonitoringStarted && state.HighlightOwnerHeld && now >= state.LastHighlightUpdateSentAtUtc.AddSeconds(HighlightProgressUpdateMinIntervalSeconds))
                {
                    state.LastHighlightUpdateSentAtUtc = now;
                    _ = Task.Run(() => UpdateFateHighlightProgressAsync(state, snapshot));
                }

                // Permission was denied, so nothing is sent. Progress, time left and completion
                // time are still recorded, and termination checks the same flag before sending
                // anything.
                if (state.NotificationSuppressedByPermissionApi)
                {
                    state.LastProgress = snapshot.Progress;
                    state.LastTimeRemainingSeconds = snapshot.TimeRemainingSeconds;
                    if (snapshot.Progress >= 100 && state.CompletedAtUtc == default)
                    {
                        state.CompletedAtUtc = now;
                    }
                    continue;
                }

                // The spawn send covers the first scan. Values are recorded without any change
                // checks, so the next scan compares against this scan's progress.
                if (isNew)
                {
                    state.LastProgress = snapshot.Progress;
                    state.LastTimeRemainingSeconds = snapshot.TimeRemainingSeconds;
                    if (snapshot.Progress >= 100 && state.CompletedAtUtc == default)
                    {
                        state.CompletedAtUtc = now;
                    }
                    continue;
                }

                var previousProgress = state.LastProgress;
                var nextProgress = snapshot.Progress;
                var completionQueued = false;

                // While the spawn send runs there is no message id to edit yet, so values are only
                // recorded. A completion seen in this window sets CompletedAtUtc here, and the
                // completion branch below needs that value to still be unset.
                if (state.SpawnSendInFlight)
                {
                    state.LastProgress = nextProgress;
                    state.LastTimeRemainingSeconds = snapshot.TimeRemainingSeconds;
                    if (snapshot.Progress >= 100 && state.CompletedAtUtc == default)
                    {
                        state.CompletedAtUtc = now;
                    }
                    continue;
                }

                // Progress going from 0 to at least 1 marks the event as started. The start
                // highlight stays pending until ownership and the spawn-highlight conditions below
                // allow it.
                if (previousProgress < 1 && nextProgress >= 1)
                {
                    state.HighlightStartPending = true;
                }

                // The start highlight is queued only when this client holds ownership, progress
                // was already at least 1 on the previous scan, and the spawn highlight was skipped
                // or is tracked. This keeps the start message after the spawn one.
                if (state.HighlightMonitoringStarted
                    && nextProgress >= 1
                    && previousProgress >= 1
                    && state.HighlightStartPending
                    && state.HighlightOwnerHeld
                    && (state.SkipSpawnHighlight || _highlightNotificationService.HasTracked(BuildFateSpawnHighlightKey(state))))
                {
                    // The pending flag is cleared before queuing, so later scans cannot queue the
                    // start highlight a second time.
                    state.HighlightStartPending = false;
                    _ = Task.Run(() => TryUpsertFateStartHighlightAsync(state, snapshot));
                }

                // The event has started but this client is not the owner, so acquisition is
                // retried. TryAcquireHighlightOwnerAsync returns at once while a request is in
                // flight, so repeated scans do not stack requests.
                if (state.HighlightMonitoringStarted && nextProgress >= 1 && !state.HighlightOwnerHeld && state.HighlightStartPending)
                {
                    _ = Task.Run(() => TryAcquireHighlightOwnerAsync(state, snapshot, sendIfAcquired: true));
                }

                // Completion is detected on the step to 100. The CompletedAtUtc check makes it
                // fire once, even if the value later drops and rises again.
                if (nextProgress >= 100 && previousProgress < 100 && state.CompletedAtUtc == default)
                {
                    // When the timer reads 0 at completion, the last known time left is shown
                    // instead. For example, a last scan of 312 s followed by 0 now shows 05:12.
                    var completionSnapshot = snapshot with
                    {
                        TimeRemainingSeconds = snapshot.TimeRemainingSeconds > 0
                            ? snapshot.TimeRemainingSeconds
                            : Math.Max(0, state.LastTimeRemainingSeconds),
                    };
                    // Termination prefers CompletedAtRemainingSeconds over the last time left, so
                    // the final message shows the time at completion.
                    state.CompletedAtUtc = now;
                    state.CompletedAtRemainingSeconds = completionSnapshot.TimeRemainingSeconds;
                    completionQueued = true;
                    // The periodic timer is reset here, so a progress_tick edit does not follow
                    // right after the completion edit.
                    state.LastProgressUpdateSentAtUtc = now;

                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Information(
                            "FATE completion queued immediately. fateId={FateId}, name={FateName}, progress={Progress}",
                            snapshot.FateId,
                            snapshot.FateName,
                            nextProgress);
                    }

                    _ = Task.Run(() => SendFateNotificationAsync(
                        config,
                        completionSnapshot,
                        state,
                        "progress_100",
                        includeMapImage: false,
                        nearbyPlayersInfo: state.LastNearbyPlayerCount < 0
                            ? null
                            : new NearbyPlayersInfo(state.LastNearbyPlayerCount, state.LastNearbyPlayersSummary ?? string.Empty)));
                }

                // The periodic edit is sent at most every 5 s whether or not anything changed, and
                // never in the same scan as a completion send.
                if (!completionQueued && now >= state.LastProgressUpdateSentAtUtc.AddSeconds(ProgressUpdateMinIntervalSeconds))
                {
                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Information(
                            "FATE periodic update queued. fateId={FateId}, name={FateName}, progress={Progress}, remaining={Remaining}, reason={Reason}",
                            snapshot.FateId,
                            snapshot.FateName,
                            nextProgress,
                            snapshot.TimeRemainingSeconds,
                            "progress_tick");
                    }

                    state.LastProgressUpdateSentAtUtc = now;
                    _ = Task.Run(() => SendFateNotificationAsync(
                        config,
                        snapshot,
                        state,
                        "progress_tick",
                        includeMapImage: false,
                        nearbyPlayersInfo: state.LastNearbyPlayerCount < 0
                            ? null
                            : new NearbyPlayersInfo(state.LastNearbyPlayerCount, state.LastNearbyPlayersSummary ?? string.Empty)));
                }

                // Stored for the next scan's change checks: the start and completion steps compare
                // against these values.
                state.LastProgress = nextProgress;
                state.LastTimeRemainingSeconds = snapshot.TimeRemainingSeconds;
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "FATE scan failed for one entry.");
            }
        }

        // ToArray takes a copy of the keys, because entries are removed inside the loop.
        foreach (var id in _active.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            var state = _active[id];
            _active.Remove(id);

            if (config.EnableDebugLog)
            {
                _pluginLog.Information("FATE despawn queued. fateId={FateId}, name={FateName}, finalProgress={Progress}", state.FateId, state.FateName, state.LastProgress);
            }

            // The state object is removed from _active but lives on in the task. Its SendLock
            // makes this final message wait for any send still running for the same event.
            _ = Task.Run(() => SendFateTerminationNotificationAsync(config, state, "despawn"));
        }
    }

    /// <summary>
    /// Copies and clears all states before queuing, so Tick starts fresh. Each event then gets an
    /// "interrupted" termination message, which also releases its ownership and permission gate.
    /// </summary>
    private void InterruptActiveFates(ObserverConfiguration config, string interruptionContext)
    {
        if (_active.Count == 0)
        {
            return;
        }

        var states = _active.Values.ToArray();
        _active.Clear();
        foreach (var state in states)
        {
            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "FATE interrupt queued. fateId={FateId}, name={FateName}, progress={Progress}, context={Context}",
                    state.FateId,
                    state.FateName,
                    state.LastProgress,
                    interruptionContext);
            }

            _ = Task.Run(() => SendFateTerminationNotificationAsync(
                config,
                state,
                terminationReason: "interrupted"));
        }
    }

    /// <summary>
    /// Starts a release task for each state that holds highlight ownership, without sending any
    /// message. A blank stored world name is replaced by the current one.
    /// </summary>
    private void ReleaseHighlightOwners(ObserverConfiguration config, IReadOnlyCollection<FateState> states)
    {
        foreach (var state in states)
        {
            if (!state.HighlightOwnerHeld)
            {
                continue;
            }

            var worldName = string.IsNullOrWhiteSpace(state.WorldName) ? ResolveCurrentWorldName() : state.WorldName;
            _ = Task.Run(() => ReleaseHighlightOwnerGateAsync(config, state, worldName));
        }
    }

    /// <summary>
    /// Tries the id first, then the trimmed name ignoring case, then the normalized name. An event
    /// with a blank name can only match by id.
    /// </summary>
    private static bool IsWatched(
        IFate fate,
        HashSet<uint> byId,
        HashSet<string> byName,
        HashSet<string> byNameNormalized)
    {
        if (byId.Contains(fate.FateId))
        {
            return true;
        }

        var name = fate.Name.TextValue?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (byName.Contains(name))
        {
            return true;
        }

        var normalized = NormalizeFateWatchName(name);
        return !string.IsNullOrWhiteSpace(normalized) && byNameNormalized.Contains(normalized);
    }

    /// <summary>
    /// Builds a text form that ignores order and repeats: sorted distinct ids, a bar, then sorted
    /// names that are distinct ignoring case. For example, entries "Foo", 123, 45 and "foo" give
    /// "45,123|Foo", where the first spelling is kept and id 0 is left out.
    /// </summary>
    private static string BuildWatchSignature(IReadOnlyList<FateWatchParser.Entry> watch)
    {
        if (watch.Count == 0)
        {
            return string.Empty;
        }

        var ids = watch
            .Where(x => x.FateId.HasValue && x.FateId.Value != 0)
            .Select(x => x.FateId!.Value)
            .Distinct()
            .OrderBy(x => x)
            .Select(x => x.ToString());
        var names = watch
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => x.Name.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

        return $"{string.Join(",", ids)}|{string.Join(",", names)}";
    }

    /// <summary>
    /// Makes a matching key. NFKC folds full-width letters and digits into their plain forms, then
    /// whitespace and the listed quote and bracket characters are removed and the rest is
    /// lower-cased. For example, "Ａ B「C」" becomes "abc".
    /// </summary>
    private static string NormalizeFateWatchName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var nfkc = raw.Trim().Normalize(NormalizationForm.FormKC);
        var sb = new StringBuilder(nfkc.Length);
        foreach (var ch in nfkc)
        {
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            if (ch is '"' or '\'' or '‘' or '’' or '“' or '”' or '「' or '」' or '『' or '』')
            {
                continue;
            }

            sb.Append(char.ToLowerInvariant(ch));
        }

        return sb.ToString();
    }

    /// <summary>
    /// One-shot switch for highlight monitoring. If the event has already started when monitoring
    /// begins, the spawn highlight is skipped and the start highlight is marked pending. An
    /// ownership request is always queued.
    /// </summary>
    private void TryActivateHighlightMonitoring(FateState state, FateSnapshot snapshot, DateTimeOffset now, bool enableDebugLog)
    {
        if (state.HighlightMonitoringStarted)
        {
            return;
        }

        if (!ShouldEnableHighlightMonitoring(state.WorldName, snapshot.TerritoryId, snapshot.FateName))
        {
            if (enableDebugLog)
            {
                _pluginLog.Information(
                    "FATE highlight gated by S-mob shortest window. fateId={FateId}, name={FateName}, territory={TerritoryId}",
                    snapshot.FateId,
                    snapshot.FateName,
                    snapshot.TerritoryId);
            }
            return;
        }

        state.HighlightMonitoringStarted = true;
        // Sets the highlight throttle timestamp, so the first progress update comes no sooner than
        // 3 s after activation.
        state.LastHighlightUpdateSentAtUtc = now;
        if (snapshot.Progress >= 1)
        {
            state.SkipSpawnHighlight = true;
            state.HighlightStartPending = true;
        }

        _ = Task.Run(() => TryAcquireHighlightOwnerAsync(state, snapshot, sendIfAcquired: true));

        if (enableDebugLog)
        {
            _pluginLog.Information(
                "FATE highlight activated. fateId={FateId}, name={FateName}, territory={TerritoryId}, progress={Progress}",
                snapshot.FateId,
                snapshot.FateName,
                snapshot.TerritoryId,
                snapshot.Progress);
        }
    }

    /// <summary>
    /// Events that are not trigger events are always enabled. A trigger event is blocked while its
    /// related S-mob is spawned in the current area. Otherwise it depends on the presence service's
    /// cached readiness for this world and area, where the area key includes the instance suffix.
    /// </summary>
    private bool ShouldEnableHighlightMonitoring(string? worldName, uint territoryId, string fateName)
    {
        var territoryName = ResolveTerritoryName(territoryId);
        if (!IsSmobTriggerFate(territoryName, fateName))
        {
            return true;
        }

        if (SmobTriggerSpawnDetector.TryFindSpawnedTriggerSmobInCurrentArea(_clientState, _objectTable, territoryId, out var spawnedSmobName))
        {
            if (_getConfig().EnableDebugLog)
            {
                _pluginLog.Information(
                    "FATE highlight gated by current S-mob spawn. world={World}, territoryId={TerritoryId}, territoryName=\"{TerritoryName}\", fate=\"{FateName}\", spawned=\"{SpawnedSmobName}\"",
                    worldName,
                    territoryId,
                    territoryName,
                    fateName,
                    spawnedSmobName);
            }
            return false;
        }

        var resolvedWorldName = string.IsNullOrWhiteSpace(worldName) ? ResolveCurrentWorldName() : worldName;
        var locationKey = GameDataNameResolver.AppendInstanceSuffix(territoryName, _clientState.Instance);
        return _presenceQueryService.IsSmobAreaReadyCached(resolvedWorldName, locationKey);
    }

    /// <summary>
    /// Compares the normalized territory and event names against three fixed pairs of names. Both
    /// sides go through NormalizeFateWatchName, so spacing, width and quote differences do not
    /// matter. A blank input never matches.
    /// </summary>
    private static bool IsSmobTriggerFate(string territoryName, string fateName)
    {
        if (string.IsNullOrWhiteSpace(territoryName) || string.IsNullOrWhiteSpace(fateName))
        {
            return false;
        }

        var areaKey = NormalizeFateWatchName(territoryName);
        var fateKey = NormalizeFateWatchName(fateName);
        return (areaKey == NormalizeFateWatchName("高地ドラヴァニア")
                && fateKey == NormalizeFateWatchName("卵をめぐる竜の戦争"))
            || (areaKey == NormalizeFateWatchName("アジムステップ")
                && fateKey == NormalizeFateWatchName("石人の英雄「ゲルゲイ・チョロー」"))
            || (areaKey == NormalizeFateWatchName("シャーローニ荒野")
                && fateKey == NormalizeFateWatchName("悪魔の種火「フレイムドリンカー」"));
    }

    /// <summary>
    /// Sends or edits the event's webhook message under the state's SendLock. It checks permission,
    /// settles an incomplete name and the map position, renders and uploads the map, and builds the
    /// text. It then posts on spawn or edits the existing message otherwise. The finally block
    /// always deletes the rendered file and releases the lock.
    /// </summary>
    private async Task SendFateNotificationAsync(
        ObserverConfiguration config,
        FateSnapshot snapshot,
        FateState state,
        string reason,
        bool includeMapImage,
        NearbyPlayersInfo? nearbyPlayersInfo)
    {
        await state.SendLock.WaitAsync();
        string? image = null;
        try
        {
            var lang = config.NotificationLanguage;
            var isSpawn = string.Equals(reason, "spawn", StringComparison.OrdinalIgnoreCase);
            // Permission is asked on every spawn send. For other reasons it is asked only if no
            // decision has completed and no message exists yet. A denial sets the flag that makes
            // Tick and termination stop sending for this event.
            if (isSpawn || (!state.PermissionDecisionCompleted && string.IsNullOrWhiteSpace(state.MessageId)))
            {
                var allowed = await IsReportAllowedAsync(config, snapshot, reason, state.ReporterKey, state.WorldName);
                state.PermissionDecisionCompleted = true;
                if (!allowed)
                {
                    state.NotificationSuppressedByPermissionApi = true;
                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Information(
                            "FATE notification suppressed by permission API. fateId={FateId}, name={FateName}, territory={TerritoryId}",
                            snapshot.FateId,
                            snapshot.FateName,
                            snapshot.TerritoryId);
                    }
                    return;
                }
            }
            var snapshotForMessage = snapshot;
            // A name with empty or unclosed bracket pairs is read again for up to about 1.2 s. The
            // improved name is also written back to the state for later messages.
            if (isSpawn && IsLikelyIncompleteFateName(snapshotForMessage.FateName))
            {
                snapshotForMessage = await CaptureStableSpawnSnapshotForNameAsync(snapshotForMessage, config.EnableDebugLog);
                state.FateName = snapshotForMessage.FateName;
            }

            var username = BuildFateSenderName(
                GameDataNameResolver.AppendInstanceSuffix(snapshotForMessage.TerritoryName, snapshotForMessage.Instance),
                snapshotForMessage.FateName);
            var snapshotForMap = snapshotForMessage;
            if (includeMapImage && isSpawn)
            {
                // The map position is re-sampled from the original snapshot, not the name-settled
                // one. Only the map image uses this result; the message text keeps
                // snapshotForMessage.
                snapshotForMap = await CaptureStableSpawnSnapshotForMapAsync(snapshot, config.EnableDebugLog);
            }
            image = includeMapImage && isSpawn
                ? await RenderFateMapImageAsync(snapshotForMap, config)
                : null;
            // When a shared image webhook is set, the map is first posted there and the resulting
            // hosted URL goes into the embed. Otherwise the file is attached to the spawn message
            // itself.
            var useSharedImageUpload = isSpawn
                && includeMapImage
                && !string.IsNullOrWhiteSpace(config.SharedImageUploadWebhookUrl)
                && !string.IsNullOrWhiteSpace(image)
                && File.Exists(image);
            if (useSharedImageUpload)
            {
                state.MapImageUrl = await UploadSharedImageAsync(
                    config.SharedImageUploadWebhookUrl,
                    image!,
                    config.EnableDebugLog,
                    $"fate:{snapshot.FateId}");
            }

            // True only when the file is attached directly, because no hosted URL exists.
            // MapAttached then tells later edits that the message carries an attachment, so they
            // must point to it by URL.
            var mapAttachedThisSend = isSpawn
                && includeMapImage
                && string.IsNullOrWhiteSpace(state.MapImageUrl)
                && !string.IsNullOrWhiteSpace(image)
                && File.Exists(image);
            if (mapAttachedThisSend)
            {
                state.MapAttached = true;
                state.MapImageFileName = Path.GetFileName(image);
            }
            else if (!string.IsNullOrWhiteSpace(state.MapImageUrl))
            {
                state.MapAttached = false;
                state.MapImageFileName = null;
            }

            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "FATE send begin. fateId={FateId}, reason={Reason}, includeMap={IncludeMap}, imageExists={ImageExists}, webhookSet={WebhookSet}, sharedImageUpload={SharedImageUpload}, sharedImageUrlSet={SharedImageUrlSet}, messageId={MessageId}",
                    snapshot.FateId,
                    reason,
                    includeMapImage,
                    !string.IsNullOrWhiteSpace(image) && File.Exists(image),
                    !string.IsNullOrWhiteSpace(config.FateWebhookUrl),
                    useSharedImageUpload,
                    !string.IsNullOrWhiteSpace(state.MapImageUrl),
                    state.MessageId ?? "<null>");
            }

            var worldName = string.IsNullOrWhiteSpace(state.WorldName) ? ResolveCurrentWorldName() : state.WorldName;
            var spawnedAtUtc = state.SpawnedAtUtc == default ? DateTimeOffset.UtcNow : state.SpawnedAtUtc;
            var now = DateTimeOffset.UtcNow;
            // The end time shows a placeholder until Tick has stamped a completion time.
            var endTimeText = state.CompletedAtUtc == default ? "--:--:--" : FormatJstTime(state.CompletedAtUtc);
            // Strike-through is used only for progress sends at 100%. Spawn messages keep the
            // plain name.
            var strikethrough = reason.StartsWith("progress_", StringComparison.OrdinalIgnoreCase)
                && snapshotForMessage.Progress >= 100;
            var isStartWaiting = IsStartWaitingState(state, snapshotForMessage, spawnedAtUtc, now);
            var status = LocalizeFateStatus(reason, snapshotForMessage.Progress, lang, isStartWaiting: isStartWaiting);
            var statusEmoji = isStartWaiting ? "⏱️" : GetFateStatusEmoji(reason);
            var fateNameForDisplay = strikethrough ? $"~~{snapshotForMessage.FateName}~~" : snapshotForMessage.FateName;
            var progressBar = BuildProgressBar(snapshotForMessage.Progress);
            // When editing a message that has an attached map but no known URL, the message is
            // read up to twice, 150 ms apart, to learn the URL.
            if (!isSpawn && state.MapAttached && string.IsNullOrWhiteSpace(state.MapImageUrl) && !string.IsNullOrWhiteSpace(state.MessageId))
            {
                var mapRefresh = await RefreshMapMessageContextAsync(
                    config.FateWebhookUrl,
                    state.MessageId!,
                    attempts: 2,
                    delayMs: 150,
                    enableDebugLog: config.EnableDebugLog,
                    context: "prebuild:" + reason);
                if (!string.IsNullOrWhiteSpace(mapRefresh.MessageId))
                {
                    state.MessageId = mapRefresh.MessageId;
                }

                state.MapImageUrl = mapRefresh.MapImageUrl;
            }
            var progressLabel = L(lang, "Progress", "進行度");
            var imageUrlForPayload = mapAttachedThisSend
                ? $"attachment://{Path.GetFileName(image!)}"
                : (!string.IsNullOrWhiteSpace(state.MapImageUrl)
                    ? state.MapImageUrl
                    : await ResolveExternalMapImageUrlAsync(config.FateWebhookUrl, state, "prebuild:" + reason, config.EnableDebugLog));

            var remainingSeconds = Math.Max(0, snapshotForMessage.TimeRemainingSeconds);
            // Shows a "start wait" label in place of the timer when IsStartWaitingState holds.
            // FormatRemainingTime renders the remaining seconds as mm:ss.
            var remainingText = isStartWaiting ? L(lang, "Start Wait", "開始待ち") : FormatRemainingTime(remainingSeconds);
            var details =
                $"🌍 {worldName}\n" +
                $"⚔️ {fateNameForDisplay}\n" +
                $"⏳ {remainingText}\n" +
                $"📈 {progressLabel}: {snapshotForMessage.Progress}%\n" +
                $"`{progressBar}`\n" +
                $"{statusEmoji} {L(lang, "Status", "状態")}: {status}\n" +
                $"📅 {FormatJstDate(spawnedAtUtc)}\n" +
                $"🕒 {FormatJstTime(spawnedAtUtc)} - {endTimeText}";
            // The players line appears only once the event has started, and only if the caller
            // passed nearby info.
            if (nearbyPlayersInfo.HasValue && snapshotForMessage.Progress >= 1)
            {
                details +=
                    $"\n👥 {L(lang, "Nearby Players", "近傍プレイヤー")}: {nearbyPlayersInfo.Value.Count}";
                if (!string.IsNullOrWhiteSpace(nearbyPlayersInfo.Value.Summary))
                {
                    details += $"\n{nearbyPlayersInfo.Value.Summary}";
                }
            }

            var embed = BuildFateEmbed(
                worldName,
                fateNameForDisplay,
                details,
                reason,
                snapshotForMessage.Progress,
                imageUrlForPayload);
            object[] embeds = [embed];

            // A spawn posts a new message in one of three ways: embed with a hosted image URL,
            // embed with the file attached, or embed only.
            if (isSpawn)
            {
                if (!string.IsNullOrWhiteSpace(state.MapImageUrl))
                {
                    // Spawn image is externally hosted and message-embedded; avoid additional text-only send.
                    state.MessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                        config.FateWebhookUrl,
                        string.Empty,
                        embeds,
                        username);
                }
                else if (!string.IsNullOrWhiteSpace(image) && File.Exists(image))
                {
                    try
                    {
                        // The attachment URL in the post response is stored, so later edits can
                        // embed the image by URL rather than attach it again.
                        var spawnResult = await _webhookClient.SendMessageWithFileAndGetResultAsync(
                            config.FateWebhookUrl,
                            string.Empty,
                            image!,
                            Path.GetFileName(image)!,
                            embeds,
                            username);
                        state.MessageId = spawnResult.MessageId;
                        state.MapImageUrl = spawnResult.FirstAttachmentUrl;

                        if (config.EnableDebugLog)
                        {
                            _pluginLog.Information(
                                "FATE spawn result context. fateId={FateId}, messageId={MessageId}, firstAttachmentUrlSet={HasAttachmentUrl}",
                                snapshot.FateId,
                                state.MessageId ?? "<null>",
                                !string.IsNullOrWhiteSpace(state.MapImageUrl));
                        }

                        // If the response had no attachment URL, the message is asked for it once.
                        // If it still has none and carries an attached map, it is read up to five
                        // more times, 250 ms apart.
                        if (!string.IsNullOrWhiteSpace(state.MessageId) && string.IsNullOrWhiteSpace(state.MapImageUrl))
                        {
                            state.MapImageUrl = await _webhookClient.TryGetFirstAttachmentUrlAsync(
                                config.FateWebhookUrl,
                                state.MessageId!);
                        }

                        if (state.MapAttached && !string.IsNullOrWhiteSpace(state.MessageId) && string.IsNullOrWhiteSpace(state.MapImageUrl))
                        {
                            var mapRefresh = await RefreshMapMessageContextAsync(
                                config.FateWebhookUrl,
                                state.MessageId!,
                                attempts: 5,
                                delayMs: 250,
                                enableDebugLog: config.EnableDebugLog,
                                context: "spawn");
                            if (!string.IsNullOrWhiteSpace(mapRefresh.MessageId))
                            {
                                state.MessageId = mapRefresh.MessageId;
                            }

                            state.MapImageUrl = mapRefresh.MapImageUrl;
                        }
                    }
                    catch (Exception fileEx)
                    {
                        _pluginLog.Warning(fileEx, "FATE image upload failed. fallback to text. fateId={FateId}", snapshot.FateId);
                        state.MessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                            config.FateWebhookUrl,
                            string.Empty,
                            embeds,
                            username);
                        state.MapImageUrl = null;
                    }
                }
                else
                {
                    state.MessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                        config.FateWebhookUrl,
                        string.Empty,
                        embeds,
                        username);
                }
            }
            else
            {
                // Any non-spawn reason edits the existing message, or posts a new one when no
                // message id is known.
                if (!string.IsNullOrWhiteSpace(state.MessageId))
                {
                    var currentImageUrl = await ResolveExternalMapImageUrlAsync(
                        config.FateWebhookUrl,
                        state,
                        "edit:" + reason,
                        config.EnableDebugLog);
                    // A periodic edit that cannot find the image URL for an attached map is
                    // skipped, so the message is not edited with an embed that lacks the image. A
                    // later tick tries again, and completion edits are never skipped this way.
                    if (state.MapAttached
                        && string.IsNullOrWhiteSpace(currentImageUrl)
                        && string.Equals(reason, "progress_tick", StringComparison.OrdinalIgnoreCase))
                    {
                        if (config.EnableDebugLog)
                        {
                            _pluginLog.Information(
                                "FATE progress edit deferred to preserve map image. fateId={FateId}, messageId={MessageId}, reason={Reason}",
                                snapshot.FateId,
                                state.MessageId ?? "<null>",
                                reason);
                        }
                        return;
                    }

                    embed = BuildFateEmbed(
                        worldName,
                        fateNameForDisplay,
                        details,
                        reason,
                        snapshotForMessage.Progress,
                        currentImageUrl);
                    embeds = [embed];
                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Information(
                            "FATE edit context. fateId={FateId}, reason={Reason}, messageId={MessageId}, mapAttached={MapAttached}, mapImageUrlSet={MapImageUrlSet}, embedImageUrlSet={EmbedImageUrlSet}, embedImageUrl={EmbedImageUrl}, attachmentsMode=url_only",
                            snapshot.FateId,
                            reason,
                            state.MessageId ?? "<null>",
                            state.MapAttached,
                            !string.IsNullOrWhiteSpace(state.MapImageUrl),
                            !string.IsNullOrWhiteSpace(currentImageUrl),
                            currentImageUrl ?? "<null>");
                    }
                    try
                    {
                        var messageId = state.MessageId ?? string.Empty;
                        await _webhookClient.EditMessageAsync(
                            config.FateWebhookUrl,
                            messageId,
                            string.Empty,
                            embeds);
                        // After an edit of a message with an attached map,
                        // VerifyAndRepairMapEmbedAsync reads the message back.
                        if (state.MapAttached)
                        {
                            await VerifyAndRepairMapEmbedAsync(
                                config.FateWebhookUrl,
                                messageId,
                                worldName,
                                fateNameForDisplay,
                                details,
                                reason,
                                snapshotForMessage.Progress,
                                state,
                                config.EnableDebugLog,
                                "edit:" + reason);
                        }
                    }
                    catch (Exception ex)
                    {
                        _pluginLog.Warning(ex, "FATE edit failed; fallback to post new message. fateId={FateId}, reason={Reason}, oldMessageId={MessageId}", snapshot.FateId, reason, state.MessageId ?? "<null>");
                        try
                        {
                            if (state.MapAttached && string.IsNullOrWhiteSpace(state.MapImageUrl))
                            {
                                var mapRefresh = await RefreshMapMessageContextAsync(
                                    config.FateWebhookUrl,
                                    state.MessageId ?? string.Empty,
                                    attempts: 2,
                                    delayMs: 150,
                                    enableDebugLog: config.EnableDebugLog,
                                    context: "edit-retry:" + reason);
                                state.MapImageUrl = mapRefresh.MapImageUrl;
                            }

                            var retryUrl = !string.IsNullOrWhiteSpace(state.MapImageUrl) ? state.MapImageUrl : null;
                            var retryEmbed = BuildFateEmbed(
                                worldName,
                                fateNameForDisplay,
                                details,
                                reason,
                                snapshotForMessage.Progress,
                                retryUrl);
                            await _webhookClient.EditMessageAsync(
                                config.FateWebhookUrl,
                                state.MessageId ?? string.Empty,
                                string.Empty,
                                new object[] { retryEmbed });
                        }
                        catch
                        {
                            state.MessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                                config.FateWebhookUrl,
                                string.Empty,
                                embeds,
                                username);
                        }
                    }
                }
                else
                {
                    state.MessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                        config.FateWebhookUrl,
                        string.Empty,
                        embeds,
                        username);
                }
            }

            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "FATE send success. fateId={FateId}, reason={Reason}, progress={Progress}, messageId={MessageId}",
                    snapshot.FateId,
                    reason,
                    snapshotForMessage.Progress,
                    state.MessageId ?? "<null>");
            }
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "FATE notification failed. fateId={FateId}, reason={Reason}", snapshot.FateId, reason);
        }
        finally
        {
            // The rendered map file is deleted even when sending failed; it is only needed during
            // the upload.
            SmobMapRenderer.DeleteGeneratedMapFile(image, _pluginLog);
            // Only spawn sends clear SpawnSendInFlight. This releases Tick's hold on progress
            // edits for this event.
            if (string.Equals(reason, "spawn", StringComparison.OrdinalIgnoreCase))
            {
                state.SpawnSendInFlight = false;
            }
            state.SendLock.Release();
        }
    }

    /// <summary>
    /// Reads the message up to attempts times and returns the first usable image URL. A well-formed
    /// attachment URL is preferred, then the best embed URL. At least one read is made, and the
    /// delay comes only between reads: attempts 3 with delay 200 means up to three reads and two
    /// 200 ms waits.
    /// </summary>
    private async Task<(string? MessageId, string? MapImageUrl)> RefreshMapMessageContextAsync(
        string webhookUrl,
        string messageId,
        int attempts,
        int delayMs,
        bool enableDebugLog,
        string context)
    {
        for (var i = 0; i < Math.Max(1, attempts); i++)
        {
            var snapshot = await _webhookClient.TryGetMessageSnapshotAsync(webhookUrl, messageId);
            // The id reported by the read is used when present; otherwise the id passed in is
            // kept.
            var resolvedMessageId = string.IsNullOrWhiteSpace(snapshot.MessageId) ? messageId : snapshot.MessageId;
            var firstAttachmentUrl = snapshot.FirstAttachmentUrl;
            var embedBestUrl = ResolveBestExternalImageUrl(snapshot);
            var bestUrl = !string.IsNullOrWhiteSpace(firstAttachmentUrl)
                && Uri.IsWellFormedUriString(firstAttachmentUrl, UriKind.Absolute)
                    ? firstAttachmentUrl
                    : embedBestUrl;

            if (enableDebugLog)
            {
                _pluginLog.Information(
                    "FATE map context refresh poll. context={Context}, try={Try}/{Attempts}, messageId={MessageId}, snapshotMessageId={SnapshotMessageId}, attachmentUrlSet={AttachmentUrlSet}, embedImageUrlSet={EmbedImageUrlSet}, proxyImageUrlSet={ProxyImageUrlSet}, resolvedUrlSet={ResolvedUrlSet}",
                    context,
                    i + 1,
                    Math.Max(1, attempts),
                    messageId,
                    snapshot.MessageId ?? "<null>",
                    !string.IsNullOrWhiteSpace(firstAttachmentUrl),
                    !string.IsNullOrWhiteSpace(embedBestUrl),
                    !string.IsNullOrWhiteSpace(snapshot.FirstEmbedProxyImageUrl),
                    !string.IsNullOrWhiteSpace(bestUrl));
            }

            if (!string.IsNullOrWhiteSpace(bestUrl))
            {
                return (resolvedMessageId, bestUrl);
            }

            if (i + 1 < attempts && delayMs > 0)
            {
                await Task.Delay(delayMs);
            }
        }

        // When no URL is found, the original id and null are returned. Callers store that null as
        // the state's map URL.
        return (messageId, null);
    }

    /// <summary>
    /// Returns the cached URL when it is absolute and well formed. Otherwise only a message known
    /// to carry an attached map is read, three times at 200 ms. The result, null included, is
    /// cached in the state, and a newer message id from the read replaces the stored one.
    /// </summary>
    private async Task<string?> ResolveExternalMapImageUrlAsync(
        string webhookUrl,
        FateState state,
        string context,
        bool enableDebugLog)
    {
        if (!string.IsNullOrWhiteSpace(state.MapImageUrl) && Uri.IsWellFormedUriString(state.MapImageUrl, UriKind.Absolute))
        {
            return state.MapImageUrl;
        }

        if (!state.MapAttached || string.IsNullOrWhiteSpace(state.MessageId))
        {
            return null;
        }

        var mapRefresh = await RefreshMapMessageContextAsync(
            webhookUrl,
            state.MessageId!,
            attempts: 3,
            delayMs: 200,
            enableDebugLog: enableDebugLog,
            context: context);
        if (!string.IsNullOrWhiteSpace(mapRefresh.MessageId))
        {
            state.MessageId = mapRefresh.MessageId;
        }

        state.MapImageUrl = mapRefresh.MapImageUrl;
        return state.MapImageUrl;
    }

    /// <summary>
    /// Posts the file with no embed, under a fixed sender name, to a separate webhook and returns
    /// the attachment URL. Missing inputs or any failure give null, and the caller then falls back
    /// to attaching the file to the spawn message.
    /// </summary>
    private async Task<string?> UploadSharedImageAsync(
        string webhookUrl,
        string filePath,
        bool enableDebugLog,
        string context)
    {
        if (string.IsNullOrWhiteSpace(webhookUrl) || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var result = await _webhookClient.SendMessageWithFileAndGetResultAsync(
                webhookUrl,
                string.Empty,
                filePath,
                Path.GetFileName(filePath),
                null,
                "HuntVoidWatcher Image Cache");

            if (enableDebugLog)
            {
                _pluginLog.Information(
                    "Shared image upload result. context={Context}, messageId={MessageId}, attachmentUrlSet={AttachmentUrlSet}",
                    context,
                    result.MessageId ?? "<null>",
                    !string.IsNullOrWhiteSpace(result.FirstAttachmentUrl));
            }

            return result.FirstAttachmentUrl;
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Shared image upload failed. context={Context}", context);
            return null;
        }
    }

    /// <summary>
    /// Picks the first absolute, well-formed URL in this order: attachment, embed proxy image, then
    /// embed image. It returns null if none qualifies.
    /// </summary>
    private static string? ResolveBestExternalImageUrl(WebhookMessageSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.FirstAttachmentUrl)
            && Uri.IsWellFormedUriString(snapshot.FirstAttachmentUrl, UriKind.Absolute))
        {
            return snapshot.FirstAttachmentUrl;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.FirstEmbedProxyImageUrl)
            && Uri.IsWellFormedUriString(snapshot.FirstEmbedProxyImageUrl, UriKind.Absolute))
        {
            return snapshot.FirstEmbedProxyImageUrl;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.FirstEmbedImageUrl)
            && Uri.IsWellFormedUriString(snapshot.FirstEmbedImageUrl, UriKind.Absolute))
        {
            return snapshot.FirstEmbedImageUrl;
        }

        return null;
    }

    /// <summary>
    /// Reads the edited message back and logs which image URLs it carries. When an image URL is
    /// present, nothing more is done.
    /// </summary>
    private async Task VerifyAndRepairMapEmbedAsync(
        string webhookUrl,
        string messageId,
        string worldName,
        string fateNameForDisplay,
        string details,
        string reason,
        int progress,
        FateState state,
        bool enableDebugLog,
        string context)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return;
        }

        var snapshot = await _webhookClient.TryGetMessageSnapshotAsync(webhookUrl, messageId);
        var bestUrl = ResolveBestExternalImageUrl(snapshot);
        var hasEmbedImage = !string.IsNullOrWhiteSpace(bestUrl);
        if (enableDebugLog)
        {
            _pluginLog.Information(
                "FATE post-edit verify. context={Context}, messageId={MessageId}, hasEmbedImage={HasEmbedImage}, attachmentUrlSet={AttachmentUrlSet}, embedImageUrlSet={EmbedImageUrlSet}, proxyImageUrlSet={ProxyImageUrlSet}",
                context,
                messageId,
                hasEmbedImage,
                !string.IsNullOrWhiteSpace(snapshot.FirstAttachmentUrl),
                !string.IsNullOrWhiteSpace(snapshot.FirstEmbedImageUrl),
                !string.IsNullOrWhiteSpace(snapshot.FirstEmbedProxyImageUrl));
        }

        if (hasEmbedImage)
        {
            return;
        }

        state.MapImageUrl = ResolveBestExternalImageUrl(snapshot);
        var repairImageUrl = !string.IsNullOrWhiteSpace(state.MapImageUrl) ? state.MapImageUrl : null;
        if (string.IsNullOrWhiteSpace(repairImageUrl))
        {
            return;
        }

        var repairEmbed = BuildFateEmbed(
            worldName,
            fateNameForDisplay,
            details,
            reason,
            progress,
            repairImageUrl);
        await _webhookClient.EditMessageAsync(
            webhookUrl,
            messageId,
            string.Empty,
            new object[] { repairEmbed });

        if (enableDebugLog)
        {
            _pluginLog.Information(
                "FATE post-edit repair applied. context={Context}, messageId={MessageId}, repairImageUrlSet={RepairImageUrlSet}",
                context,
                messageId,
                !string.IsNullOrWhiteSpace(repairImageUrl));
        }
    }

    /// <summary>
    /// Captures one event's values. Time left comes from the server-based calculation, with the
    /// table's TimeRemaining as fallback. Progress is clamped to 0–100, a blank name becomes
    /// "FATE#id", and the instance comes from the client state.
    /// </summary>
    private FateSnapshot BuildSnapshot(IFate fate)
    {
        var fateId = fate.FateId;
        var territoryId = ResolveFateTerritoryId(fate);
        var remaining = 0;
        try
        {
            // IFate.TimeRemaining is represented in seconds in current Dalamud versions.
            remaining = Math.Max(0, (int)Math.Floor(Convert.ToDouble(fate.TimeRemaining, CultureInfo.InvariantCulture)));
        }
        catch
        {
            remaining = 0;
        }

        var serverRemaining = ResolveServerBasedFateRemainingSeconds(fateId, remaining);

        return new FateSnapshot(
            FateId: fateId,
            FateName: fate.Name.TextValue ?? $"FATE#{fateId}",
            TerritoryId: territoryId,
            TerritoryName: ResolveTerritoryName(territoryId),
            Progress: Math.Clamp((int)fate.Progress, 0, 100),
            TimeRemainingSeconds: serverRemaining,
            MapX: ResolveMapCoordinateX(territoryId, fate.Position.X, fate.Position.Z),
            MapY: ResolveMapCoordinateY(territoryId, fate.Position.X, fate.Position.Z),
            WorldX: fate.Position.X,
            WorldZ: fate.Position.Z,
            Radius: Math.Max(0f, fate.Radius))
        {
            Instance = _clientState.Instance,
        };
    }

    /// <summary>
    /// Computes time left as start + duration − server now, never below 0. For example, start 1000,
    /// duration 900 and server time 1500 give 400. The fallback is used when the manager or event
    /// entry is missing, when start or duration is not positive, or on any exception.
    /// </summary>
    private static unsafe int ResolveServerBasedFateRemainingSeconds(uint fateId, int fallbackSeconds)
    {
        try
        {
            var manager = FateManager.Instance();
            if (manager == null)
            {
                return Math.Max(0, fallbackSeconds);
            }

            // The event manager is queried by a 16-bit id, so fateId is narrowed to ushort.
            var fateContext = manager->GetFateById((ushort)fateId);
            if (fateContext == null)
            {
                return Math.Max(0, fallbackSeconds);
            }

            var startTimeEpoch = fateContext->StartTimeEpoch;
            var duration = fateContext->Duration;
            if (startTimeEpoch <= 0 || duration <= 0)
            {
                return Math.Max(0, fallbackSeconds);
            }

            var serverNow = Framework.GetServerTime();
            var endTimeEpoch = startTimeEpoch + duration;
            var remaining = endTimeEpoch - (int)serverNow;
            return Math.Max(0, remaining);
        }
        catch
        {
            return Math.Max(0, fallbackSeconds);
        }
    }

    private float ResolveMapCoordinateX(uint territoryId, float worldX, float worldZ)
    {
        var coordinate = ResolveMapCoordinate(territoryId, worldX, worldZ);
        return coordinate?.X ?? 0f;
    }

    private float ResolveMapCoordinateY(uint territoryId, float worldX, float worldZ)
    {
        var coordinate = ResolveMapCoordinate(territoryId, worldX, worldZ);
        return coordinate?.Y ?? 0f;
    }

    /// <summary>
    /// Converts world X and Z into map coordinates using the territory's Map row. A missing row, a
    /// missing map or an exception gives null, which the X and Y helpers turn into 0.
    /// HasMapCoordinate then treats 0 as having no position.
    /// </summary>
    private Vector2? ResolveMapCoordinate(uint territoryId, float worldX, float worldZ)
    {
        try
        {
            var territories = _dataManager.GetExcelSheet<TerritoryType>();
            if (territories is null || !territories.TryGetRow(territoryId, out var territory))
            {
                return null;
            }

            // Lumina marks nullable row references via ValueNullable.
            var map = territory.Map.ValueNullable;
            if (map is null)
            {
                return null;
            }

            return Dalamud.Utility.MapUtil.WorldToMap(new Vector2(worldX, worldZ), map.Value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks up the territory at runtime by property name: first TerritoryType.RowId, then
    /// GameData.TerritoryType.RowId. A missing property yields null rather than an exception. If
    /// neither gives a non-zero id, the current territory is used, and 0 only when that is also 0.
    /// </summary>
    private uint ResolveFateTerritoryId(IFate fate)
    {
        try
        {
            var territoryType = fate.GetType().GetProperty("TerritoryType")?.GetValue(fate);
            if (TryToUInt(territoryType?.GetType().GetProperty("RowId")?.GetValue(territoryType), out var rowId) && rowId != 0)
            {
                return rowId;
            }

            var fateGameData = fate.GetType().GetProperty("GameData")?.GetValue(fate);
            var territoryFromGameData = fateGameData?.GetType().GetProperty("TerritoryType")?.GetValue(fateGameData);
            if (TryToUInt(territoryFromGameData?.GetType().GetProperty("RowId")?.GetValue(territoryFromGameData), out var rowIdFromGameData) && rowIdFromGameData != 0)
            {
                return rowIdFromGameData;
            }
        }
        catch
        {
            // Fall through to current territory fallback.
        }

        var currentTerritory = _clientState.TerritoryType;
        if (currentTerritory != 0)
        {
            return currentTerritory;
        }

        return 0;
    }

    /// <summary>
    /// Accepts byte, ushort, uint, non-negative int, and long within uint range. Boxed values are
    /// matched by exact type, so a short, or a negative int, returns false with result 0.
    /// </summary>
    private static bool TryToUInt(object? value, out uint result)
    {
        switch (value)
        {
            case byte b:
                result = b;
                return true;
            case ushort us:
                result = us;
                return true;
            case uint ui:
                result = ui;
                return true;
            case int i when i >= 0:
                result = (uint)i;
                return true;
            case long l when l >= 0 && l <= uint.MaxValue:
                result = (uint)l;
                return true;
            default:
                result = 0;
                return false;
        }
    }

    /// <summary>
    /// Writes the final message for a removed event. It waits on SendLock so it runs after any
    /// spawn or progress send still in flight for the same event. If permission was denied, it
    /// releases the lock and sends nothing.
    /// </summary>
    private async Task SendFateTerminationNotificationAsync(
        ObserverConfiguration config,
        FateState state,
        string terminationReason)
    {
        await state.SendLock.WaitAsync();
        if (state.NotificationSuppressedByPermissionApi)
        {
            state.SendLock.Release();
            return;
        }

        try
        {
            var lang = config.NotificationLanguage;
            var username = BuildFateSenderName(
                GameDataNameResolver.AppendInstanceSuffix(ResolveTerritoryName(state.TerritoryId), state.Instance),
                state.FateName);
            var worldName = string.IsNullOrWhiteSpace(state.WorldName) ? ResolveCurrentWorldName() : state.WorldName;
            var now = DateTimeOffset.UtcNow;
            var spawnedAtUtc = state.SpawnedAtUtc == default ? now : state.SpawnedAtUtc;
            // A last progress of 95–100 becomes 100 here and so counts as completed below.
            var finalProgress = NormalizeFinalProgressForDespawn(state.LastProgress);
            var interrupted = string.Equals(terminationReason, "interrupted", StringComparison.OrdinalIgnoreCase);
            // CompletedAtRemainingSeconds is -1 until completion was seen, and then the last time
            // left is used.
            var lastRemaining = Math.Max(0, state.CompletedAtRemainingSeconds >= 0
                ? state.CompletedAtRemainingSeconds
                : state.LastTimeRemainingSeconds);
            // An interruption is never reported as completion. Examples: progress 60 with 120 s
            // left is completed, because 120 ≥ 5. Progress 60 with 3 s left is a despawn. Progress
            // 96 is completed at any time left.
            var completed = !interrupted && (finalProgress >= 100 || lastRemaining >= EarlyDespawnCompletionRemainingSecondsThreshold);
            // The end time is the stamped completion time when there is one. Otherwise it is now,
            // including for despawns and interruptions.
            var completedAt = completed && state.CompletedAtUtc != default ? state.CompletedAtUtc : now;
            var remainingAtEnd = completed ? lastRemaining : Math.Max(0, state.LastTimeRemainingSeconds);
            var statusReason = completed ? "completed" : interrupted ? "interrupted" : "despawn";
            var statusEmoji = completed ? "☑️" : interrupted ? "⏸️" : "❌";
            var status = completed
                ? L(lang, "complete", "完了")
                : interrupted
                    ? L(lang, "monitoring interrupted", "監視中断")
                    : L(lang, "despawn", "消滅");
            var progressBar = BuildProgressBar(finalProgress);
            var text =
                $"🌍 {worldName}\n" +
                $"⚔️ ~~{state.FateName}~~\n" +
                $"⏳ {FormatRemainingTime(remainingAtEnd)}\n" +
                $"📈 {L(lang, "Progress", "進行度")}: {finalProgress}%\n" +
                $"`{progressBar}`\n" +
                $"{statusEmoji} {L(lang, "Status", "状態")}: {status}\n" +
                $"📅 {FormatJstDate(spawnedAtUtc)}\n" +
                $"🕒 {FormatJstTime(spawnedAtUtc)} - {FormatJstTime(completedAt)}";

            if (state.LastNearbyPlayerCount >= 0)
            {
                text += $"\n👥 {L(lang, "Nearby Players", "近傍プレイヤー")}: {state.LastNearbyPlayerCount}";
                if (!string.IsNullOrWhiteSpace(state.LastNearbyPlayersSummary))
                {
                    text += $"\n{state.LastNearbyPlayersSummary}";
                }
            }

            // The existing message is edited when its id is known. Otherwise, for example when the
            // spawn send never got an id, a new message is posted.
            if (!string.IsNullOrWhiteSpace(state.MessageId))
            {
                if (state.MapAttached
                    && string.IsNullOrWhiteSpace(state.MapImageUrl)
                    && !string.IsNullOrWhiteSpace(state.MessageId))
                {
                    state.MapImageUrl = await ResolveExternalMapImageUrlAsync(
                        config.FateWebhookUrl,
                        state,
                        statusReason,
                        config.EnableDebugLog);
                }

                var currentImageUrl = await ResolveExternalMapImageUrlAsync(
                    config.FateWebhookUrl,
                    state,
                    statusReason,
                    config.EnableDebugLog);
                if (config.EnableDebugLog)
                {
                    _pluginLog.Information(
                        "FATE despawn edit context. fateId={FateId}, messageId={MessageId}, mapAttached={MapAttached}, mapImageUrlSet={MapImageUrlSet}, embedImageUrlSet={EmbedImageUrlSet}, embedImageUrl={EmbedImageUrl}, attachmentsMode=url_only",
                        state.FateId,
                        state.MessageId ?? "<null>",
                        state.MapAttached,
                        !string.IsNullOrWhiteSpace(state.MapImageUrl),
                        !string.IsNullOrWhiteSpace(currentImageUrl),
                        currentImageUrl ?? "<null>");
                }
                var embed = BuildFateEmbed(
                    worldName,
                    $"~~{state.FateName}~~",
                    text,
                    statusReason,
                    finalProgress,
                    currentImageUrl);
                var messageId = state.MessageId ?? string.Empty;
                await _webhookClient.EditMessageAsync(
                    config.FateWebhookUrl,
                    messageId,
                    string.Empty,
                    new object[] { embed });
                if (state.MapAttached)
                {
                    await VerifyAndRepairMapEmbedAsync(
                        config.FateWebhookUrl,
                        messageId,
                        worldName,
                        $"~~{state.FateName}~~",
                        text,
                        statusReason,
                        finalProgress,
                        state,
                        config.EnableDebugLog,
                        statusReason);
                }
            }
            else
            {
                var embed = BuildFateEmbed(
                    worldName,
                    $"~~{state.FateName}~~",
                    text,
                    statusReason,
                    finalProgress,
                    null);
                await _webhookClient.SendMessageAsync(
                    config.FateWebhookUrl,
                    string.Empty,
                    new object[] { embed },
                    username);
            }

            // Only interruptions release the reporting permission for this event.
            if (interrupted)
            {
                await ReleaseFatePermissionGateAsync(config, state, worldName);
            }

            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "FATE termination send success. fateId={FateId}, reason={Reason}, progress={Progress}, messageId={MessageId}",
                    state.FateId,
                    statusReason,
                    finalProgress,
                    state.MessageId ?? "<null>");
            }

            // If highlight monitoring started but ownership is not held, one last acquisition is
            // tried, with sending turned off, so the highlight cleanup below can run as owner.
            if (state.HighlightMonitoringStarted && !state.HighlightOwnerHeld)
            {
                var finalSnapshot = new FateSnapshot(
                    FateId: state.FateId,
                    FateName: state.FateName,
                    TerritoryId: state.TerritoryId,
                    TerritoryName: ResolveTerritoryName(state.TerritoryId),
                    Progress: finalProgress,
                    TimeRemainingSeconds: remainingAtEnd,
                    MapX: 0f,
                    MapY: 0f,
                    WorldX: state.LastWorldX,
                    WorldZ: state.LastWorldZ,
                    Radius: state.LastRadius)
                {
                    Instance = state.Instance,
                };
                await TryAcquireHighlightOwnerAsync(state, finalSnapshot, sendIfAcquired: false);
            }

            // Completed: the start highlight is updated to 100% if start permission was granted,
            // both tracked highlights are deleted, and a completion notice is sent. Despawn: both
            // are deleted and a despawn notice is sent. Interrupted: both are only deleted. All of
            // this needs ownership.
            if (completed)
            {
                if (state.HighlightMonitoringStarted && state.HighlightOwnerHeld && state.HighlightStartPermissionGranted)
                {
                    await _highlightNotificationService.UpsertFateStartAsync(
                        BuildFateHighlightKey(state),
                        worldName,
                        ResolveTerritoryName(state.TerritoryId),
                        state.Instance,
                        state.FateName,
                        100,
                        remainingAtEnd);
                }
                if (state.HighlightMonitoringStarted && state.HighlightOwnerHeld)
                {
                    await _highlightNotificationService.DeleteTrackedAsync(BuildFateSpawnHighlightKey(state));
                    await _highlightNotificationService.DeleteTrackedAsync(BuildFateHighlightKey(state));
                    await _highlightNotificationService.SendAsync(
                        "FATE完了",
                        worldName,
                        ResolveTerritoryName(state.TerritoryId),
                        state.Instance,
                        state.FateName,
                        _highlightNotificationService.BuildFateProgressDetail(100, remainingAtEnd));
                }
            }
            else if (!interrupted)
            {
                if (state.HighlightMonitoringStarted && state.HighlightOwnerHeld)
                {
                    await _highlightNotificationService.DeleteTrackedAsync(BuildFateSpawnHighlightKey(state));
                    await _highlightNotificationService.DeleteTrackedAsync(BuildFateHighlightKey(state));
                    await _highlightNotificationService.SendAsync(
                        "FATE消滅",
                        worldName,
                        ResolveTerritoryName(state.TerritoryId),
                        state.Instance,
                        state.FateName,
                        _highlightNotificationService.BuildFateProgressDetail(finalProgress, remainingAtEnd));
                }
            }
            else if (state.HighlightMonitoringStarted && state.HighlightOwnerHeld)
            {
                await _highlightNotificationService.DeleteTrackedAsync(BuildFateSpawnHighlightKey(state));
                await _highlightNotificationService.DeleteTrackedAsync(BuildFateHighlightKey(state));
            }

            // Ownership is released after every termination. The call does nothing when ownership
            // is not held.
            await ReleaseHighlightOwnerGateAsync(config, state, worldName);
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "FATE termination notification failed. fateId={FateId}, reason={Reason}", state.FateId, terminationReason);
        }
        finally
        {
            state.SendLock.Release();
        }
    }

    /// <summary>
    /// Clamps to 0–100, then raises anything at or above 95 to 100. For example, 97 becomes 100 and
    /// 80 stays 80.
    /// </summary>
    private static int NormalizeFinalProgressForDespawn(int progress)
    {
        var normalized = Math.Clamp(progress, 0, 100);
        if (normalized >= DespawnCompletionProgressThreshold)
        {
            return 100;
        }

        return normalized;
    }

    /// <summary>
    /// Counts players by horizontal distance on X and Z, ignoring height. Entries become
    /// "Name@World", are de-duplicated ignoring case, and the first 8 are joined with " / ". For
    /// example, 11 distinct players give 8 listed plus " (+3)", and the count is 11.
    /// </summary>
    private NearbyPlayersInfo CaptureNearbyPlayersInfo(float x, float z, float radius)
    {
        var rows = new List<(string Name, string World)>();
        foreach (var obj in _objectTable.PlayerObjects)
        {
            if (obj is not IPlayerCharacter player)
            {
                continue;
            }

            var dx = player.Position.X - x;
            var dz = player.Position.Z - z;
            var distance = MathF.Sqrt((dx * dx) + (dz * dz));
            if (distance > radius)
            {
                continue;
            }

            var name = player.Name.TextValue?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // A player whose current world cannot be resolved is listed with "?" as the world.
            var world = player.CurrentWorld.ValueNullable?.Name.ToString() ?? "?";
            rows.Add((name, world));
        }

        var keys = rows
            .Select(row => $"{row.Name}@{row.World}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var summary = string.Join(" / ", keys.Take(8));
        if (keys.Count > 8)
        {
            summary += $" (+{keys.Count - 8})";
        }

        return new NearbyPlayersInfo(keys.Count, summary);
    }

    /// <summary>
    /// Renders a marked map for the event's territory into a FateMaps folder under the plugin's
    /// config directory. Any exception gives null, and the spawn message then goes out without a
    /// map.
    /// </summary>
    private async Task<string?> RenderFateMapImageAsync(FateSnapshot snapshot, ObserverConfiguration config)
    {
        try
        {
            var outputDirectory = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "FateMaps");
            Directory.CreateDirectory(outputDirectory);
            var marker = BuildFateMarker(snapshot);
            return await SmobMapRenderer.RenderMarkedMapAsync(
                _framework,
                _dataManager,
                _textureProvider,
                _textureReadbackProvider,
                fallbackMapImageDirectory: string.Empty,
                snapshot.TerritoryId,
                marker,
                outputDirectory,
                _pluginLog,
                config.FateMapLabelFontSize);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Map coordinates start at 1, so normalized = (coord − 1) / range, clamped to 0–1, and the raw
    /// position is on a 0–1023 grid. With range 40, MapX 21 gives 0.5, and 511.5 rounds to even,
    /// giving 512.
    /// </summary>
    private SmobMarkerDefinition BuildFateMarker(FateSnapshot snapshot)
    {
        var coordinateRange = GetMapCoordinateRangeForTerritory(snapshot.TerritoryId);
        var xNorm = Math.Clamp((snapshot.MapX - 1f) / coordinateRange, 0f, 1f);
        var yNorm = Math.Clamp((snapshot.MapY - 1f) / coordinateRange, 0f, 1f);
        var rawX = (int)MathF.Round(xNorm * 1023f);
        var rawY = (int)MathF.Round(yNorm * 1023f);
        return new SmobMarkerDefinition(
            snapshot.TerritoryId,
            snapshot.FateName,
            rawX,
            rawY,
            NormalizedX: xNorm,
            NormalizedY: yNorm);
    }

    /// <summary>
    /// Takes two delayed samples of the live event. A later sample replaces the earlier best only
    /// if it has a map position, so an empty read never overwrites a good one.
    /// </summary>
    private async Task<FateSnapshot> CaptureStableSpawnSnapshotForMapAsync(FateSnapshot initial, bool enableDebugLog)
    {
        var best = initial;

        await Task.Delay(SpawnMapInitialResampleDelayMs);
        var sample1 = await TryCaptureLiveFateSnapshotAsync(initial);
        if (sample1 is not null && HasMapCoordinate(sample1.Value))
        {
            best = sample1.Value;
        }

        await Task.Delay(SpawnMapSecondResampleDelayMs);
        var sample2 = await TryCaptureLiveFateSnapshotAsync(initial);
        if (sample2 is not null && HasMapCoordinate(sample2.Value))
        {
            best = sample2.Value;
        }

        if (enableDebugLog)
        {
            _pluginLog.Information(
                "FATE map snapshot stabilized. fateId={FateId}, initial=({InitX:F2},{InitY:F2}), final=({FinalX:F2},{FinalY:F2}), territory={TerritoryId}",
                initial.FateId,
                initial.MapX,
                initial.MapY,
                best.MapX,
                best.MapY,
                best.TerritoryId);
        }

        return best;
    }

    /// <summary>
    /// Re-reads the live event until its name no longer looks incomplete. The last sample read is
    /// kept even if still incomplete, and reads that find nothing keep the previous best.
    /// </summary>
    private async Task<FateSnapshot> CaptureStableSpawnSnapshotForNameAsync(FateSnapshot initial, bool enableDebugLog)
    {
        var best = initial;
        if (!IsLikelyIncompleteFateName(best.FateName))
        {
            return best;
        }

        for (var i = 0; i < SpawnNameResampleAttempts; i++)
        {
            await Task.Delay(SpawnNameResampleDelayMs);
            var sample = await TryCaptureLiveFateSnapshotAsync(initial);
            if (sample is null)
            {
                continue;
            }

            best = sample.Value;
            if (!IsLikelyIncompleteFateName(best.FateName))
            {
                break;
            }
        }

        if (enableDebugLog)
        {
            _pluginLog.Information(
                "FATE name snapshot stabilized. fateId={FateId}, initial=\"{InitialName}\", final=\"{FinalName}\"",
                initial.FateId,
                initial.FateName,
                best.FateName);
        }

        return best;
    }

    /// <summary>
    /// Reads the fate table on the framework thread and rebuilds the snapshot for the same id. It
    /// returns null if the player is now in another territory or instance, if the event is gone, or
    /// on any exception.
    /// </summary>
    private async Task<FateSnapshot?> TryCaptureLiveFateSnapshotAsync(FateSnapshot initial)
    {
        try
        {
            return await _framework.RunOnFrameworkThread(() =>
            {
                foreach (var fate in _fateTable)
                {
                    if (_clientState.TerritoryType != initial.TerritoryId)
                    {
                        continue;
                    }

                    if (_clientState.Instance != initial.Instance)
                    {
                        continue;
                    }

                    if (fate is null || fate.FateId != initial.FateId)
                    {
                        continue;
                    }

                    return BuildSnapshot(fate);
                }

                return (FateSnapshot?)null;
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A name counts as incomplete when it is blank, contains an empty bracket pair, or ends with
    /// an opening bracket that is still waiting for its quoted part.
    /// </summary>
    private static bool IsLikelyIncompleteFateName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        var trimmed = name.Trim();
        return trimmed.Contains("「」", StringComparison.Ordinal)
               || trimmed.Contains("『』", StringComparison.Ordinal)
               || trimmed.EndsWith("「", StringComparison.Ordinal)
               || trimmed.EndsWith("『", StringComparison.Ordinal);
    }

    /// <summary>
    /// Scales the full-map range by 100 / SizeFactor. SizeFactor 100 gives 40, 200 gives 20, and a
    /// non-positive value is treated as 100. Lookup failures give 40.
    /// </summary>
    private float GetMapCoordinateRangeForTerritory(uint territoryId)
    {
        const float defaultRange = 40f; // [1..41], full map width/height baseline

        try
        {
            var territories = _dataManager.GetExcelSheet<TerritoryType>();
            if (territories is null || !territories.TryGetRow(territoryId, out var territory))
            {
                return defaultRange;
            }

            var map = territory.Map.ValueNullable;
            if (map is null)
            {
                return defaultRange;
            }

            var sizeFactor = map.Value.SizeFactor;
            var scale = sizeFactor <= 0 ? 100f : sizeFactor;
            var range = defaultRange * (100f / scale);
            return range <= 0.001f ? defaultRange : range;
        }
        catch
        {
            return defaultRange;
        }
    }

    /// <summary>
    /// Returns the territory's place name, or the id as text when the row or its place name is
    /// missing or the lookup throws.
    /// </summary>
    private string ResolveTerritoryName(uint territoryId)
    {
        try
        {
            var territories = _dataManager.GetExcelSheet<TerritoryType>();
            if (territories is null || !territories.TryGetRow(territoryId, out var territory))
            {
                return territoryId.ToString();
            }

            return territory.PlaceName.ValueNullable?.Name.ToString() ?? territoryId.ToString();
        }
        catch
        {
            return territoryId.ToString();
        }
    }

    private string ResolveTerritoryDisplayName(uint territoryId)
    {
        var baseName = ResolveTerritoryName(territoryId);
        return AppendInstanceToTerritoryName(baseName);
    }

    private string AppendInstanceToTerritoryName(string territoryName)
    {
        var normalized = string.IsNullOrWhiteSpace(territoryName) ? "Unknown" : territoryName.Trim();
        var instance = _clientState.Instance;
        if (instance <= 0)
        {
            return normalized;
        }

        return $"{normalized} {instance}";
    }

    /// <summary>
    /// Debug-only logging. It reads UI timer texts and the event manager's timing on the framework
    /// thread, so they can be compared with the time left that Tick computed.
    /// </summary>
    private async Task LogFateProgressAddonProbeAsync(FateSnapshot snapshot)
    {
        try
        {
            var probe = await _framework.RunOnFrameworkThread(CaptureFateProgressAddonProbeUnsafe);
            var timingProbe = await _framework.RunOnFrameworkThread(
                () => CaptureFateTimingProbeUnsafe(snapshot.FateId));

            _pluginLog.Information(
                "FATE addon probe. fateId={FateId}, name={FateName}, timeRemaining={TimeRemaining}, probe={Probe}, timing={Timing}",
                snapshot.FateId,
                snapshot.FateName,
                snapshot.TimeRemainingSeconds,
                string.IsNullOrWhiteSpace(probe) ? "<empty>" : probe,
                string.IsNullOrWhiteSpace(timingProbe) ? "<empty>" : timingProbe);
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(
                ex,
                "FATE addon probe failed. fateId={FateId}, name={FateName}",
                snapshot.FateId,
                snapshot.FateName);
        }
    }

    private static string FormatNullableInt(int? value)
    {
        return value?.ToString(CultureInfo.InvariantCulture) ?? "<null>";
    }

    /// <summary>
    /// This is for debug use only. It reads the event's start and duration from the event manager
    /// and the server time, to compare with the time left that Tick computed. It must run on the
    /// framework thread.
    /// </summary>
    private static unsafe string CaptureFateTimingProbeUnsafe(uint fateId)
    {
        var manager = FateManager.Instance();
        if (manager == null)
        {
            return "fatemanager_missing";
        }

        var fateContext = manager->GetFateById((ushort)fateId);
        int? startTimeEpoch = fateContext == null ? null : fateContext->StartTimeEpoch;
        int? duration = fateContext == null ? null : fateContext->Duration;
        var serverNow = (int)Framework.GetServerTime();
        int? remaining = startTimeEpoch > 0 && duration > 0
            ? startTimeEpoch.Value + duration.Value - serverNow
            : null;
        return $"start={FormatNullableInt(startTimeEpoch)}, duration={FormatNullableInt(duration)}, server={serverNow}, remaining={FormatNullableInt(remaining)}";
    }

    /// <summary>
    /// Collects text shaped like m:ss or mm:ss, first from the FateProgress addon and then from
    /// every visible, ready loaded addon. The scan loop stops once 8 hits exist, and the output is
    /// capped at 8 entries.
    /// </summary>
    private unsafe string CaptureFateProgressAddonProbeUnsafe()
    {
        var stage = AtkStage.Instance();
        if (stage == null || stage->RaptureAtkUnitManager == null)
        {
            return "atkstage_missing";
        }

        var manager = stage->RaptureAtkUnitManager;
        var hits = new List<string>();
        // The regex needs word boundaries, so "12:34" matches but "1:234" does not.
        var timeRegex = new Regex(@"\b\d{1,2}:\d{2}\b", RegexOptions.Compiled);

        // Primary: FateProgress addon direct text extraction.
        var addon = _gameGui.GetAddonByName<AddonFateProgress>("FateProgress", 1);
        if (addon != null)
        {
            var direct = ExtractMmssTextsFromAddon((FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitBase*)addon, timeRegex, "FateProgress");
            if (direct.Count > 0)
            {
                hits.AddRange(direct);
            }
        }

        // Fallback: engine-managed loaded addons (visible + ready only).
        var loaded = manager->AtkUnitManager.AllLoadedUnitsList;
        for (var i = 0; i < loaded.Count && hits.Count < 8; i++)
        {
            var unit = loaded.Entries[i].Value;
            if (unit == null || !unit->IsVisible || !unit->IsReady)
            {
                continue;
            }

            var name = unit->NameString;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var extracted = ExtractMmssTextsFromAddon(unit, timeRegex, name);
            if (extracted.Count == 0)
            {
                continue;
            }

            hits.AddRange(extracted);
        }

        return hits.Count == 0 ? "no_mmss_text_found" : string.Join(" | ", hits.Take(8));
    }

    /// <summary>
    /// Reads every text node, then every string AtkValue, of one addon and keeps texts matching the
    /// pattern. Line breaks are replaced with spaces so each hit stays on one log line, tagged with
    /// the addon name and the node id or value index.
    /// </summary>
    private static unsafe List<string> ExtractMmssTextsFromAddon(
        FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitBase* addon,
        Regex pattern,
        string addonName)
    {
        var hits = new List<string>();
        var nodes = addon->UldManager.NodeList;
        var nodeCount = addon->UldManager.NodeListCount;
        for (var idx = 0; idx < nodeCount; idx++)
        {
            var node = nodes[idx];
            if (node == null)
            {
                continue;
            }

            var textNode = node->GetAsAtkTextNode();
            if (textNode == null)
            {
                continue;
            }

            var text = textNode->GetText().ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            if (!pattern.IsMatch(text))
            {
                continue;
            }

            hits.Add($"{addonName}:node:{textNode->NodeId}='{text.Replace("\r", " ").Replace("\n", " ")}'");
        }

        var atkValues = addon->AtkValues;
        var atkCount = addon->AtkValuesCount;
        for (var i = 0; i < atkCount; i++)
        {
            if (atkValues[i].Type != FFXIVClientStructs.FFXIV.Component.GUI.AtkValueType.String)
            {
                continue;
            }

            if (atkValues[i].String.Value == null)
            {
                continue;
            }

            var text = atkValues[i].String.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            if (!pattern.IsMatch(text))
            {
                continue;
            }

            hits.Add($"{addonName}:atk:{i}='{text.Replace("\r", " ").Replace("\n", " ")}'");
        }

        return hits;
    }

    /// <summary>
    /// The key for the start highlight. It differs from the spawn key only by prefix, so the two
    /// highlight messages are tracked and deleted separately.
    /// </summary>
    private static string BuildFateHighlightKey(FateState state)
    {
        return NotificationIdentity.FateHighlightKey(
            "fate",
            state.WorldName,
            state.TerritoryId,
            state.Instance,
            state.FateId);
    }

    private static string BuildFateSpawnHighlightKey(FateState state)
    {
        return NotificationIdentity.FateHighlightKey(
            "fate_spawn",
            state.WorldName,
            state.TerritoryId,
            state.Instance,
            state.FateId);
    }

    /// <summary>
    /// Builds an anonymous object that becomes the webhook embed. The image part is included only
    /// when the URL is not blank, so a null URL produces an embed with no image field.
    /// </summary>
    private static object BuildFateEmbed(
        string worldName,
        string fateName,
        string description,
        string reason,
        int progress,
        string? imageUrl)
    {
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            return new
            {
                description = description,
                color = ResolveFateEmbedColor(reason, progress),
                image = new
                {
                    url = imageUrl,
                },
            };
        }

        return new
        {
            description = description,
            color = ResolveFateEmbedColor(reason, progress),
        };
    }

    /// <summary>
    /// Terminal reasons are checked first, so a despawn keeps its own colour even at 100%. Then
    /// progress_100 or any progress of 100 shares the completed colour, spawn below 100 has its
    /// own, and all else uses the default.
    /// </summary>
    private static int ResolveFateEmbedColor(string reason, int progress)
    {
        if (string.Equals(reason, "completed", StringComparison.OrdinalIgnoreCase))
        {
            return 0x2ECC71;
        }

        if (string.Equals(reason, "interrupted", StringComparison.OrdinalIgnoreCase))
        {
            return 0x95A5A6;
        }

        if (string.Equals(reason, "despawn", StringComparison.OrdinalIgnoreCase))
        {
            return 0xE74C3C;
        }

        if (string.Equals(reason, "progress_100", StringComparison.OrdinalIgnoreCase) || progress >= 100)
        {
            return 0x2ECC71;
        }

        if (string.Equals(reason, "spawn", StringComparison.OrdinalIgnoreCase))
        {
            return 0x3498DB;
        }

        return 0xF1C40F;
    }

    /// <summary>
    /// Draws a 20-cell bar followed by the percentage. Filled cells = round(progress / 5), rounding
    /// halves away from zero. For example, 47% fills 9 cells, 48% fills 10 and 63% fills 13.
    /// </summary>
    private static string BuildProgressBar(int progress)
    {
        var clamped = Math.Clamp(progress, 0, 100);
        var filled = (int)Math.Round(clamped / 100d * 20, MidpointRounding.AwayFromZero);
        var filledClamped = Math.Clamp(filled, 0, 20);
        var bar = BuildUnifiedGauge(filledClamped, width: 20);
        return $"{bar} {clamped}%";
    }

    private static string BuildUnifiedGauge(int filled, int width)
    {
        filled = Math.Clamp(filled, 0, width);
        var empty = width - filled;
        var emptyChar = ResolveGaugeEmptyChar(filled, width);
        return new string('█', filled) + new string(emptyChar, empty);
    }

    /// <summary>
    /// Empty cells use the lighter shade when nothing, or at most a quarter of the bar, is filled.
    /// For example, 5 of 20 uses the light shade and 6 of 20 the medium one.
    /// </summary>
    private static char ResolveGaugeEmptyChar(int filled, int width)
    {
        if (filled <= 0)
        {
            return '░';
        }

        var ratio = width <= 0 ? 0d : filled / (double)width;
        return ratio <= 0.25d ? '░' : '▒';
    }

    /// <summary>
    /// Builds "[Area] Fate" within 80 characters. For example, a 10-character area and a
    /// 90-character name give fateMax 67, so the name is cut to 66 characters plus "…" and the
    /// total is exactly 80. The fate name is never cut below 12 characters before the area is
    /// shortened instead.
    /// </summary>
    private static string BuildFateSenderName(string territoryName, string fateName)
    {
        const int maxDiscordNameLength = 80;
        var normalizedArea = string.IsNullOrWhiteSpace(territoryName) ? "Unknown Area" : territoryName.Trim();
        var normalizedFate = string.IsNullOrWhiteSpace(fateName) ? "FATE" : fateName.Trim();
        var name = $"[{normalizedArea}] {normalizedFate}";
        if (name.Length <= maxDiscordNameLength)
        {
            return name;
        }

        // Keep [Area] format: shorten fate name first, then shorten area if still too long.
        var fateMax = Math.Max(12, maxDiscordNameLength - normalizedArea.Length - 3);
        if (fateMax < normalizedFate.Length)
        {
            normalizedFate = normalizedFate.Substring(0, Math.Max(1, fateMax - 1)) + "…";
        }

        name = $"[{normalizedArea}] {normalizedFate}";
        if (name.Length <= maxDiscordNameLength)
        {
            return name;
        }

        normalizedArea = normalizedArea.Substring(0, Math.Max(1, maxDiscordNameLength - normalizedFate.Length - 4)) + "…";
        name = $"[{normalizedArea}] {normalizedFate}";
        return name.Length <= maxDiscordNameLength ? name : name.Substring(0, maxDiscordNameLength);
    }

    /// <summary>
    /// Splits on commas, trims each part, and keeps positive numbers. For example, " 12, x, 0, 12 "
    /// gives {12}.
    /// </summary>
    private static HashSet<uint> ParseIdCsv(string? csv)
    {
        var ids = new HashSet<uint>();
        if (string.IsNullOrWhiteSpace(csv))
        {
            return ids;
        }

        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (uint.TryParse(part, out var id) && id != 0)
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Mutable per-event record shared between Tick and the background tasks. SendLock orders the
    /// notification senders that wait on it, while Tick reads and writes the other fields directly.
    /// </summary>
    private sealed class FateState
    {
        public uint FateId { get; set; }
        public string FateName { get; set; } = string.Empty;
        public uint TerritoryId { get; set; }
        public uint Instance { get; set; }
        public string WorldName { get; set; } = string.Empty;
        public string ReporterKey { get; set; } = "unknown@unknown";
        public DateTimeOffset SpawnedAtUtc { get; set; }
        public float LastWorldX { get; set; }
        public float LastWorldZ { get; set; }
        public float LastRadius { get; set; }
        public int LastProgress { get; set; }
        public int LastTimeRemainingSeconds { get; set; }
        /// <summary>
        /// -1 means no completion was recorded. Termination then falls back to
        /// LastTimeRemainingSeconds.
        /// </summary>
        public int CompletedAtRemainingSeconds { get; set; } = -1;
        /// <summary>
        /// -1 means nearby players were never captured. Sends then leave out the players line.
        /// </summary>
        public int LastNearbyPlayerCount { get; set; } = -1;
        public string? LastNearbyPlayersSummary { get; set; }
        /// <summary>
        /// default means no completion has been stamped yet. Tick and the senders test for this
        /// value.
        /// </summary>
        public DateTimeOffset CompletedAtUtc { get; set; }
        public DateTimeOffset LastProgressUpdateSentAtUtc { get; set; }
        public DateTimeOffset LastHighlightUpdateSentAtUtc { get; set; }
        public bool HighlightStartPermissionGranted { get; set; }
        public bool HighlightStartPermissionResolved { get; set; }
        public bool HighlightStartPermissionInFlight { get; set; }
        public bool HighlightOwnerHeld { get; set; }
        public bool HighlightOwnerAcquireInFlight { get; set; }
        public bool HighlightOwnerQueryFailed { get; set; }
        public bool HighlightStartPending { get; set; }
        public bool HighlightStartActive { get; set; }
        public bool HighlightStartMessageInFlight { get; set; }
        public bool SkipSpawnHighlight { get; set; }
        public bool HighlightMonitoringStarted { get; set; }
        public string? MessageId { get; set; }
        public string? MapImageUrl { get; set; }
        public string? MapImageFileName { get; set; }
        public bool MapAttached { get; set; }
        /// <summary>
        /// Set only when the event's id is in the map notification list.
        /// </summary>
        public bool MapNotifyEnabled { get; set; }
        public bool NotificationSuppressedByPermissionApi { get; set; }
        /// <summary>
        /// Once true, later non-spawn sends stop asking for permission.
        /// </summary>
        public bool PermissionDecisionCompleted { get; set; }
        public bool HasSeenOfficialTimer { get; set; }
        public bool SpawnSendInFlight { get; set; }
        public DateTimeOffset LastUiProbeAtUtc { get; set; }
        /// <summary>
        /// One permit, so at most one send for this event runs at a time.
        /// </summary>
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    /// <summary>
    /// Immutable copy of one event as seen in one scan. Instance is set by initializer or `with`,
    /// so a copy taken for a background task keeps the scan's values.
    /// </summary>
    private readonly record struct FateSnapshot(
        uint FateId,
        string FateName,
        uint TerritoryId,
        string TerritoryName,
        int Progress,
        int TimeRemainingSeconds,
        float MapX,
        float MapY,
        float WorldX,
        float WorldZ,
        float Radius)
    {
        public uint Instance { get; init; }
    }

    private readonly record struct NearbyPlayersInfo(int Count, string Summary);

    /// <summary>
    /// Returns the Japanese text only for the JP setting; any other value gives the English text.
    /// </summary>
    private static string L(ObserverConfiguration.NotificationLanguageType lang, string en, string jp)
    {
        return lang == ObserverConfiguration.NotificationLanguageType.JP ? jp : en;
    }

    /// <summary>
    /// Checks are made in order: start wait, spawn, despawn, interrupted, completed, then progress
    /// reasons. "progress_100" parses as 100 and reads as completed. "progress_tick" does not
    /// parse, so its progress decides between in progress and spawned, and any unknown reason is
    /// returned as is.
    /// </summary>
    private static string LocalizeFateStatus(
        string reason,
        int progress,
        ObserverConfiguration.NotificationLanguageType lang,
        bool isStartWaiting)
    {
        if (isStartWaiting)
        {
            return lang == ObserverConfiguration.NotificationLanguageType.JP ? "開始待ち" : "waiting for start";
        }

        if (string.Equals(reason, "spawn", StringComparison.OrdinalIgnoreCase))
        {
            if (progress > 0)
            {
                return lang == ObserverConfiguration.NotificationLanguageType.JP ? "進行中" : "in progress";
            }
            return lang == ObserverConfiguration.NotificationLanguageType.JP ? "発生中" : "spawned";
        }

        if (string.Equals(reason, "despawn", StringComparison.OrdinalIgnoreCase))
        {
            return lang == ObserverConfiguration.NotificationLanguageType.JP ? "消滅" : "despawn";
        }

        if (string.Equals(reason, "interrupted", StringComparison.OrdinalIgnoreCase))
        {
            return lang == ObserverConfiguration.NotificationLanguageType.JP ? "監視中断" : "monitoring interrupted";
        }

        if (string.Equals(reason, "completed", StringComparison.OrdinalIgnoreCase))
        {
            return lang == ObserverConfiguration.NotificationLanguageType.JP ? "完了" : "completed";
        }

        if (reason.StartsWith("progress_", StringComparison.OrdinalIgnoreCase))
        {
            var progressText = reason["progress_".Length..];
            if (uint.TryParse(progressText, out var progressValue))
            {
                if (progressValue >= 100)
                {
                    return lang == ObserverConfiguration.NotificationLanguageType.JP ? "完了" : "completed";
                }

                if (progressValue > 0)
                {
                    return lang == ObserverConfiguration.NotificationLanguageType.JP ? "進行中" : "in progress";
                }

                return lang == ObserverConfiguration.NotificationLanguageType.JP ? "発生中" : "spawned";
            }

            if (progress > 0)
            {
                return lang == ObserverConfiguration.NotificationLanguageType.JP ? "進行中" : "in progress";
            }

            return lang == ObserverConfiguration.NotificationLanguageType.JP ? "発生中" : "spawned";
        }

        if (string.Equals(reason, "progress_tick", StringComparison.OrdinalIgnoreCase))
        {
            if (progress > 0)
            {
                return lang == ObserverConfiguration.NotificationLanguageType.JP ? "進行中" : "in progress";
            }

            return lang == ObserverConfiguration.NotificationLanguageType.JP ? "発生中" : "spawned";
        }

        return reason;
    }

    /// <summary>
    /// "progress_100" gets the completion mark and other progress reasons the chart mark. Unknown
    /// reasons get the info mark.
    /// </summary>
    private static string GetFateStatusEmoji(string reason)
    {
        if (string.Equals(reason, "spawn", StringComparison.OrdinalIgnoreCase))
        {
            return "🟢";
        }

        if (string.Equals(reason, "despawn", StringComparison.OrdinalIgnoreCase))
        {
            return "❌";
        }

        if (string.Equals(reason, "interrupted", StringComparison.OrdinalIgnoreCase))
        {
            return "⏸️";
        }

        if (reason.StartsWith("progress_", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "progress_tick", StringComparison.OrdinalIgnoreCase))
        {
            return reason.Equals("progress_100", StringComparison.OrdinalIgnoreCase) ? "☑️" : "📈";
        }

        return "ℹ️";
    }

    /// <summary>
    /// Dates and times are always shown in Tokyo time, whatever the machine's time zone.
    /// </summary>
    private static string FormatJstDate(DateTimeOffset utc)
    {
        var jst = TimeZoneInfo.ConvertTime(utc, GetTokyoTimeZone());
        return jst.ToString("yyyy/MM/dd");
    }

    private static string FormatJstTime(DateTimeOffset utc)
    {
        var jst = TimeZoneInfo.ConvertTime(utc, GetTokyoTimeZone());
        return jst.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Only the minutes and seconds fields of the TimeSpan are printed. So 312 s shows 05:12, while
    /// 3725 s shows 02:05 because the hour is left out.
    /// </summary>
    private static string FormatRemainingTime(int remainingSeconds)
    {
        var clamped = Math.Max(0, remainingSeconds);
        var duration = TimeSpan.FromSeconds(clamped);
        return duration.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Start wait holds only while no timer has ever been seen for the event and both progress and
    /// time left are 0. Once a timer appears, the event never returns to start wait.
    /// </summary>
    private static bool IsStartWaitingState(
        FateState state,
        FateSnapshot snapshot,
        DateTimeOffset spawnedAtUtc,
        DateTimeOffset nowUtc)
    {
        if (state.HasSeenOfficialTimer)
        {
            return false;
        }

        if (snapshot.Progress > 0 || snapshot.TimeRemainingSeconds > 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries the Windows zone id first and the IANA id second, so both id styles are covered.
    /// </summary>
    private static TimeZoneInfo GetTokyoTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
        }
        catch
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
        }
    }

    /// <summary>
    /// Returns the local player's current world name, trimmed, or "Unknown" when it cannot be
    /// resolved.
    /// </summary>
    private string ResolveCurrentWorldName()
    {
        try
        {
            var player = _objectTable.LocalPlayer;
            var worldName = player?.CurrentWorld.ValueNullable?.Name.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(worldName) ? "Unknown" : worldName;
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Maps the reason to an event type and identifies the event as "fateId:territoryId:instance".
    /// It returns only the service's Allow value, so a fallback decision counts only through Allow.
    /// </summary>
    private async Task<bool> IsReportAllowedAsync(
        ObserverConfiguration config,
        FateSnapshot snapshot,
        string reason,
        string reporterKey,
        string worldName)
    {
        var eventType = string.Equals(reason, "spawn", StringComparison.OrdinalIgnoreCase)
            ? "fate_spawn"
            : string.Equals(reason, "despawn", StringComparison.OrdinalIgnoreCase)
                ? "fate_despawn"
                : "fate_update";
        var eventIdentity = $"{snapshot.FateId}:{snapshot.TerritoryId}:{snapshot.Instance}";
        var decision = await _notificationPermissionService.RequestPermissionAsync(
            new NotificationPermissionRequest(
                "fate",
                eventType,
                string.IsNullOrWhiteSpace(worldName) ? "Unknown" : worldName,
                snapshot.TerritoryId,
                snapshot.TerritoryName,
                eventIdentity,
                snapshot.FateName,
                reporterKey,
                DateTimeOffset.UtcNow.ToString("O"),
                PluginVersion.Current));
        if (config.EnableDebugLog)
        {
            _pluginLog.Information(
                "FATE permission decision. fateId={FateId}, eventType={EventType}, allow={Allow}, fallback={Fallback}, reason={Reason}",
                snapshot.FateId,
                eventType,
                decision.Allow,
                decision.IsFallback,
                decision.Reason);
        }

        return decision.Allow;
    }

    /// <summary>
    /// Sends the start highlight once ownership is held. It marks start permission granted and the
    /// spawn highlight as skipped, then sends the start message before deleting the tracked spawn
    /// highlight.
    /// </summary>
    private async Task TryUpsertFateStartHighlightAsync(FateState state, FateSnapshot snapshot)
    {
        if (snapshot.Progress < 1)
        {
            return;
        }

        var remainingSeconds = ResolveHighlightRemainingSeconds(state, snapshot, DateTimeOffset.UtcNow);
        if (!state.HighlightOwnerHeld)
        {
            return;
        }

        state.HighlightStartPermissionResolved = true;
        state.HighlightStartPermissionGranted = true;

        state.SkipSpawnHighlight = true;
        await UpsertFateStartHighlightMessageAsync(state, snapshot, remainingSeconds);
        await _highlightNotificationService.DeleteTrackedAsync(BuildFateSpawnHighlightKey(state));
    }

    /// <summary>
    /// For an owned event, refreshes the spawn highlight until it is skipped and the start
    /// highlight once it is active. Both use the snapshot's time left.
    /// </summary>
    private async Task UpdateFateHighlightProgressAsync(FateState state, FateSnapshot snapshot)
    {
        if (!state.HighlightOwnerHeld)
        {
            return;
        }

        var territoryName = ResolveTerritoryName(state.TerritoryId);
        var remainingSeconds = ResolveHighlightRemainingSeconds(state, snapshot, DateTimeOffset.UtcNow);

        if (!state.SkipSpawnHighlight)
        {
            await _highlightNotificationService.UpsertFateSpawnAsync(
                BuildFateSpawnHighlightKey(state),
                state.WorldName,
                territoryName,
                state.Instance,
                state.FateName,
                snapshot.Progress,
                remainingSeconds);
        }

        if (state.HighlightStartActive)
        {
            await UpsertFateStartHighlightMessageAsync(state, snapshot, remainingSeconds);
        }
    }

    /// <summary>
    /// Asks the permission service for highlight ownership. The in-flight flag blocks overlapping
    /// requests, and a fallback answer is treated as a denial. If granted with sending on: below
    /// progress 1 it posts the spawn highlight. At progress 1 or more, if the last scan was already
    /// started, it posts the start highlight at once; otherwise it marks it pending for Tick.
    /// </summary>
    private async Task TryAcquireHighlightOwnerAsync(FateState state, FateSnapshot snapshot, bool sendIfAcquired)
    {
        if (state.HighlightOwnerHeld || state.HighlightOwnerAcquireInFlight)
        {
            return;
        }

        state.HighlightOwnerAcquireInFlight = true;
        try
        {
            var config = _getConfig();
            var decision = await _notificationPermissionService.RequestPermissionAsync(
                new NotificationPermissionRequest(
                    "fate_highlight",
                    "fate_highlight_owner",
                    string.IsNullOrWhiteSpace(state.WorldName) ? "Unknown" : state.WorldName,
                    snapshot.TerritoryId,
                    snapshot.TerritoryName,
                    $"{snapshot.FateId}:{snapshot.TerritoryId}:{snapshot.Instance}",
                    snapshot.FateName,
                    state.ReporterKey,
                    DateTimeOffset.UtcNow.ToString("O"),
                    PluginVersion.Current));

            // A fallback answer marks the ownership query as failed.
            state.HighlightOwnerQueryFailed = decision.IsFallback;
            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "FATE highlight owner decision. fateId={FateId}, allow={Allow}, fallback={Fallback}, reason={Reason}",
                    snapshot.FateId,
                    decision.Allow,
                    decision.IsFallback,
                    decision.Reason);
            }

            if (!decision.Allow || decision.IsFallback)
            {
                return;
            }

            state.HighlightOwnerHeld = true;
            state.HighlightStartPermissionResolved = true;
            state.HighlightStartPermissionGranted = false;

            if (!sendIfAcquired)
            {
                return;
            }

            var remainingSeconds = ResolveHighlightRemainingSeconds(state, snapshot, DateTimeOffset.UtcNow);
            if (snapshot.Progress >= 1)
            {
                state.SkipSpawnHighlight = true;
                state.HighlightStartPending = true;
                if (state.LastProgress >= 1)
                {
                    state.HighlightStartPending = false;
                    state.HighlightStartPermissionGranted = true;
                    await UpsertFateStartHighlightMessageAsync(state, snapshot, remainingSeconds);
                    await _highlightNotificationService.DeleteTrackedAsync(BuildFateSpawnHighlightKey(state));
                }
            }
            else
            {
                await _highlightNotificationService.UpsertFateSpawnAsync(
                    BuildFateSpawnHighlightKey(state),
                    state.WorldName,
                    state.TerritoryId == 0 ? snapshot.TerritoryName : ResolveTerritoryName(state.TerritoryId),
                    state.Instance,
                    snapshot.FateName,
                    snapshot.Progress,
                    remainingSeconds);
            }
        }
        finally
        {
            state.HighlightOwnerAcquireInFlight = false;
        }
    }

    /// <summary>
    /// Releases ownership with the same request identity used to acquire it. HighlightOwnerHeld is
    /// cleared whatever the release call returns.
    /// </summary>
    private async Task ReleaseHighlightOwnerGateAsync(ObserverConfiguration config, FateState state, string worldName)
    {
        if (!state.HighlightOwnerHeld)
        {
            return;
        }

        var released = await _notificationPermissionService.ReleasePermissionAsync(
            new NotificationPermissionRequest(
                "fate_highlight",
                "fate_highlight_owner",
                string.IsNullOrWhiteSpace(worldName) ? "Unknown" : worldName,
                state.TerritoryId,
                ResolveTerritoryName(state.TerritoryId),
                $"{state.FateId}:{state.TerritoryId}:{state.Instance}",
                state.FateName,
                state.ReporterKey,
                DateTimeOffset.UtcNow.ToString("O"),
                PluginVersion.Current));
        state.HighlightOwnerHeld = false;

        if (config.EnableDebugLog)
        {
            _pluginLog.Information(
                "FATE highlight owner release. fateId={FateId}, released={Released}",
                state.FateId,
                released);
        }
    }

    /// <summary>
    /// A call made while another is running returns without sending and is not queued.
    /// HighlightStartActive is set so later progress updates keep refreshing the start message.
    /// </summary>
    private async Task UpsertFateStartHighlightMessageAsync(FateState state, FateSnapshot snapshot, int remainingSeconds)
    {
        if (state.HighlightStartMessageInFlight)
        {
            return;
        }

        state.HighlightStartMessageInFlight = true;
        try
        {
            state.HighlightStartActive = true;
            await _highlightNotificationService.UpsertFateStartAsync(
                BuildFateHighlightKey(state),
                state.WorldName,
                state.TerritoryId == 0 ? snapshot.TerritoryName : ResolveTerritoryName(state.TerritoryId),
                state.Instance,
                snapshot.FateName,
                snapshot.Progress,
                remainingSeconds);
        }
        finally
        {
            state.HighlightStartMessageInFlight = false;
        }
    }

    /// <summary>
    /// Returns the snapshot's time left, never below 0.
    /// </summary>
    private static int ResolveHighlightRemainingSeconds(FateState state, FateSnapshot snapshot, DateTimeOffset nowUtc)
    {
        _ = state;
        _ = nowUtc;
        return Math.Max(0, snapshot.TimeRemainingSeconds);
    }

    /// <summary>
    /// Releases this event's reporting permission with the same identity format as the requests,
    /// using the "fate_interrupt" event type.
    /// </summary>
    private async Task ReleaseFatePermissionGateAsync(ObserverConfiguration config, FateState state, string worldName)
    {
        var request = new NotificationPermissionRequest(
            "fate",
            "fate_interrupt",
            string.IsNullOrWhiteSpace(worldName) ? "Unknown" : worldName,
            state.TerritoryId,
            ResolveTerritoryName(state.TerritoryId),
            $"{state.FateId}:{state.TerritoryId}:{state.Instance}",
            state.FateName,
            state.ReporterKey,
            DateTimeOffset.UtcNow.ToString("O"),
            PluginVersion.Current);
        var released = await _notificationPermissionService.ReleasePermissionAsync(request);
        if (config.EnableDebugLog)
        {
            _pluginLog.Information(
                "FATE permission gate release. fateId={FateId}, released={Released}",
                state.FateId,
                released);
        }
    }

    /// <summary>
    /// Builds a lower-cased "name@world" key, for example "unknown@&lt;world&gt;" when the player
    /// name is blank. Tick builds it at first sighting and stores it in the state.
    /// </summary>
    private string BuildReporterKeyOnMainThread()
    {
        var playerName = _objectTable.LocalPlayer?.Name.TextValue?.Trim();
        var world = ResolveCurrentWorldName();
        if (string.IsNullOrWhiteSpace(playerName))
        {
            return $"unknown@{world}".ToLowerInvariant();
        }

        return $"{playerName}@{world}".ToLowerInvariant();
    }

    /// <summary>
    /// Zero coordinates are what the map resolvers return on failure. A position needs a non-zero
    /// territory and at least one coordinate above 0.01.
    /// </summary>
    private static bool HasMapCoordinate(FateSnapshot snapshot)
    {
        return snapshot.TerritoryId != 0 && (snapshot.MapX > 0.01f || snapshot.MapY > 0.01f);
    }
}
