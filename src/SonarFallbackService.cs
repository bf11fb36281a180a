/*
 * Turns S-rank hunt and FATE notices posted by the Sonar sender in chat into webhook messages,
 * after a delay set in the configuration. OnChatMessage confirms the source, parses the text into
 * an event record and queues it under a dedup key. Each call to Tick takes the entries that are
 * due and runs ProcessAsync for each on a thread-pool task. Processing resolves territory and FATE
 * ids from game data and asks NotificationPermissionService whether to report, then sends an embed
 * and a highlight. _pendingLock guards the queue and dedup map shared by these two paths, and the
 * S-rank name list is loaded lazily once.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

internal sealed class SonarFallbackService
{
    /// <summary>
    /// Matches an S-mob line: an optional "[h:mm]" time, an optional bracketed tag, an optional
    /// "&lt;Sonar&gt;", then "Rank X:", the body, "(x, y)" coordinates, an optional instance glyph,
    /// "&lt;world&gt;" and an optional " was just killed". The body group is lazy, so it stops
    /// before the last coordinate pair; for "Rank S: Foo Bar (12.3, 45.6) &lt;W&gt;" it yields rank
    /// S, body "Foo Bar", x 12.3, y 45.6 and world "W".
    /// </summary>
    private static readonly Regex SonarSmobRegex = new(
        @"^\s*(?:\[\d{1,2}:\d{2}\]\s*)?(?:\[[^\]]+\]\s*)?(?:<Sonar>\s*)?Rank\s+(?<rank>[A-Z]):\s*(?<body>.+?)\s+\((?<x>\d+(?:\.\d+)?),\s*(?<y>\d+(?:\.\d+)?)\)\s*(?<instance>[\uE0B1-\uE0B9])?\s*<(?<world>[^>]+)>(?<killed>\s+was just killed)?\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same prefix, coordinates, instance and world as the S-mob pattern, but it starts with
    /// "FATE:" and must end with "(NN% with m:ss remaining)"; progress and remaining are captured
    /// as text and converted in TryParseFate.
    /// </summary>
    private static readonly Regex SonarFateRegex = new(
        @"^\s*(?:\[\d{1,2}:\d{2}\]\s*)?(?:\[[^\]]+\]\s*)?(?:<Sonar>\s*)?FATE:\s*(?<body>.+?)\s+\((?<x>\d+(?:\.\d+)?),\s*(?<y>\d+(?:\.\d+)?)\)\s*(?<instance>[\uE0B1-\uE0B9])?\s*<(?<world>[^>]+)>\s+\((?<progress>\d+)%\s+with\s+(?<remaining>\d+:\d{2})\s+remaining\)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used only to confirm the source when the sender field is not Sonar; unlike the two parsing
    /// patterns it ignores case, and it needs the "&lt;Sonar&gt;" marker instead of making it
    /// optional.
    /// </summary>
    private static readonly Regex SonarMessagePrefixRegex = new(
        @"^\s*(?:\[\d{1,2}:\d{2}\]\s*)?(?:\[[^\]]+\]\s*)?<Sonar>\s*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IDataManager _dataManager;
    private readonly IFramework _framework;
    private readonly Dalamud.Plugin.IDalamudPluginInterface _pluginInterface;
    private readonly ITextureProvider _textureProvider;
    private readonly ITextureReadbackProvider _textureReadbackProvider;
    private readonly DiscordWebhookClient _webhookClient;
    private readonly HighlightNotificationService _highlightNotificationService;
    private readonly NotificationPermissionService _notificationPermissionService;
    private readonly PresenceQueryService _presenceQueryService;
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfig;
    /// <summary>
    /// Guards both _pending and _recentDedupKeys; QueueIfNew and Tick touch them only while holding
    /// this lock.
    /// </summary>
    private readonly object _pendingLock = new();
    private readonly List<PendingNotification> _pending = [];
    /// <summary>
    /// Maps each dedup key to when it was last queued; a repeat within 15 seconds is dropped, and
    /// Tick deletes entries older than 5 minutes so the map stays bounded.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _recentDedupKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Normalized place name to TerritoryType row id; only successful lookups are stored, so an
    /// unknown name rescans the sheet every time.
    /// </summary>
    private readonly ConcurrentDictionary<string, uint> _territoryIdCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "territoryId:normalizedFateName"; like the territory cache, it stores hits only.
    /// </summary>
    private readonly ConcurrentDictionary<string, uint> _fateIdCache = new(StringComparer.Ordinal);
    private readonly object _smobCandidateLock = new();

    /// <summary>
    /// Null means name checks are off: either no load has finished or the load gave no names or
    /// failed.
    /// </summary>
    private HashSet<string>? _smobCandidateNames;
    private HashSet<string>? _smobCandidateNormalizedNames;
    /// <summary>
    /// Set before the load starts, so at most one load ever runs; callers arriving during that load
    /// get null and so let every name through.
    /// </summary>
    private bool _smobCandidateLoadAttempted;

    public SonarFallbackService(
        IClientState clientState,
        IObjectTable objectTable,
        IDataManager dataManager,
        IFramework framework,
        Dalamud.Plugin.IDalamudPluginInterface pluginInterface,
        ITextureProvider textureProvider,
        ITextureReadbackProvider textureReadbackProvider,
        DiscordWebhookClient webhookClient,
        HighlightNotificationService highlightNotificationService,
        NotificationPermissionService notificationPermissionService,
        PresenceQueryService presenceQueryService,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfig)
    {
        _clientState = clientState;
        _objectTable = objectTable;
        _dataManager = dataManager;
        _framework = framework;
        _pluginInterface = pluginInterface;
        _textureProvider = textureProvider;
        _textureReadbackProvider = textureReadbackProvider;
        _webhookClient = webhookClient;
        _highlightNotificationService = highlightNotificationService;
        _notificationPermissionService = notificationPermissionService;
        _presenceQueryService = presenceQueryService;
        _pluginLog = pluginLog;
        _getConfig = getConfig;
    }

    /// <summary>
    /// Handler shaped like a chat event; it reads sender and message but never changes them or
    /// isHandled. Checks run from cheapest to costliest: the config flag, empty text, source check,
    /// substring filter, then the S-mob parse and only after it fails the FATE parse.
    /// </summary>
    public void OnChatMessage(
        XivChatType type,
        int timestamp,
        ref SeString sender,
        ref SeString message,
        ref bool isHandled)
    {
        var config = _getConfig();
        if (!config.EnableSonarFallback)
        {
            return;
        }

        var senderText = sender.TextValue?.Trim() ?? string.Empty;
        var messageText = message.TextValue?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(messageText))
        {
            return;
        }

        // Passes when the sender field is "Sonar" or the text carries the "<Sonar>" prefix, so
        // relayed lines from other senders still count.
        if (!IsConfirmedSonarNotification(senderText, messageText))
        {
            return;
        }

        // A cheap substring test that skips the regexes for Sonar lines that are neither S-rank
        // nor FATE notices.
        if (!IsSupportedSonarFallbackKind(messageText))
        {
            return;
        }

        if (TryParseSmob(messageText, out var smob))
        {
            // The key holds world, area, instance, mob, coordinates at one decimal and the killed
            // flag, so a detection and a later kill of the same mob are queued separately.
            QueueIfNew($"smob:{smob.WorldName}:{smob.AreaName}:{smob.Instance}:{smob.MobName}:{smob.MapX:F1}:{smob.MapY:F1}:{smob.IsKilled}", PendingNotification.FromSmob(smob, config.SonarFallbackDelaySeconds));
            return;
        }

        if (TryParseFate(messageText, out var fate))
        {
            // Progress and remaining time are part of the key, so each update of the same FATE
            // counts as new and is queued again.
            QueueIfNew($"fate:{fate.WorldName}:{fate.AreaName}:{fate.Instance}:{fate.FateName}:{fate.MapX:F1}:{fate.MapY:F1}:{fate.Progress}:{fate.RemainingText}", PendingNotification.FromFate(fate, config.SonarFallbackDelaySeconds));
            return;
        }

        // Reached only when the line passed the filters yet neither pattern matched or the body
        // could not be split.
        if (config.EnableDebugLog)
        {
            _pluginLog.Information("Sonar fallback ignored unparsable message. sender=\"{Sender}\", message=\"{Message}\"", senderText, messageText);
        }
    }

    /// <summary>
    /// Removes every due entry under the lock, then starts processing outside it so slow webhook
    /// calls never hold _pendingLock. The loop walks backwards because RemoveAt shifts later items
    /// down, and walking forwards would skip one after each removal.
    /// </summary>
    public void Tick()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<PendingNotification> due = [];
        lock (_pendingLock)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].DueAtUtc <= now)
                {
                    due.Add(_pending[i]);
                    _pending.RemoveAt(i);
                }
            }

            // The dedup window is 15 seconds, so keys older than 5 minutes no longer affect
            // QueueIfNew and are dropped here.
            var staleBefore = now.AddMinutes(-5);
            foreach (var key in _recentDedupKeys.Where(x => x.Value < staleBefore).Select(x => x.Key).ToArray())
            {
                _recentDedupKeys.Remove(key);
            }
        }

        // Tasks start in due-time order but run concurrently, so their webhook posts may finish in
        // any order; ProcessAsync catches all exceptions, so the discarded tasks do not fault
        // unobserved.
        foreach (var item in due.OrderBy(x => x.DueAtUtc))
        {
            _ = Task.Run(() => ProcessAsync(item));
        }
    }

    /// <summary>
    /// The check and the insert share one lock, so two identical lines arriving together cannot
    /// both be queued. The time is refreshed only when an entry is queued: a key queued at t=0 is
    /// dropped at t=10 and queued again at t=16.
    /// </summary>
    private void QueueIfNew(string dedupKey, PendingNotification notification)
    {
        lock (_pendingLock)
        {
            if (_recentDedupKeys.TryGetValue(dedupKey, out var seenAt) && DateTimeOffset.UtcNow - seenAt < TimeSpan.FromSeconds(15))
            {
                return;
            }

            _recentDedupKeys[dedupKey] = DateTimeOffset.UtcNow;
            _pending.Add(notification);
        }
    }

    /// <summary>
    /// Kind tells which nullable field the factory filled, so the matching ! dereference has a
    /// value; any failure in either path ends here as a warning log.
    /// </summary>
    private async Task ProcessAsync(PendingNotification pending)
    {
        try
        {
            if (pending.Kind == PendingKind.Smob)
            {
                await ProcessSmobAsync(pending.Smob!.Value).ConfigureAwait(false);
            }
            else
            {
                await ProcessFateAsync(pending.Fate!.Value).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Sonar fallback processing failed. kind={Kind}", pending.Kind);
        }
    }

    /// <summary>
    /// Config is read again here, after the delay, so changes made while the item waited still
    /// apply. A missing territory, an unknown S-rank name or a denied permission each end the run
    /// before anything is sent.
    /// </summary>
    private async Task ProcessSmobAsync(SonarSmobEvent ev)
    {
        var config = _getConfig();
        if (!config.EnableSmobAlert || string.IsNullOrWhiteSpace(config.SmobWebhookUrl))
        {
            return;
        }

        var territoryId = ResolveTerritoryId(ev.AreaName);
        if (territoryId == 0)
        {
            if (config.EnableDebugLog)
            {
                _pluginLog.Warning("Sonar S-mob territory resolve failed. area={Area}, mob={Mob}", ev.AreaName, ev.MobName);
            }
            return;
        }

        // Runs after territory resolution, so the first call may wait for the one-time name list
        // download.
        if (!await IsKnownSmobNameAllowedAsync(ev.MobName, config.EnableDebugLog).ConfigureAwait(false))
        {
            return;
        }

        // Replaces an instance of 0 from the message with the player's own instance, but only when
        // the player is on that world and territory; see ResolveEventInstance.
        ev = ev with { Instance = ResolveEventInstance(ev.WorldName, territoryId, ev.Instance) };
        var areaName = FormatAreaName(ev.AreaName, ev.Instance);
        // The permission subject uses the normalized mob name, so spacing or punctuation variants
        // of one mob share a key; kills get a "defeat:" prefix so they are decided apart from
        // detections.
        var subjectKey = ev.IsKilled
            ? $"defeat:S-mob:{territoryId}:{ev.Instance}:{NormalizeHuntName(ev.MobName)}"
            : $"S-mob:{territoryId}:{ev.Instance}:{NormalizeHuntName(ev.MobName)}";
        var eventType = ev.IsKilled ? "hunt_defeat" : "hunt_detect";
        if (!await IsReportAllowedAsync("hunt", eventType, ev.WorldName, territoryId, areaName, subjectKey, ev.MobName).ConfigureAwait(false))
        {
            return;
        }

        var description =
            $"ワールド: {ev.WorldName}\n" +
            $"エリア: {areaName}\n" +
            $"モブ: {ev.MobName} ({ev.MapX:F1}, {ev.MapY:F1})\n" +
            $"状態: {(ev.IsKilled ? "討伐" : "検知")}\n" +
            $"検知時刻: {FormatJstNow()}";
        var embed = BuildSmobEmbed(ev, description);

        // The marker carries both a 0..1023 raw position and 0..1 normalized coordinates built
        // from the map coordinates; the map image is rendered into a "SmobMaps" folder under the
        // plugin config directory.
        var marker = TryBuildMapMarker(territoryId, ev.MobName, ev.MapX, ev.MapY);
        var sent = false;
        if (marker is not null)
        {
            var outputDirectory = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "SmobMaps");
            string mapPath = await SmobMapRenderer.RenderMarkedMapAsync(
                    _framework,
                    _dataManager,
                    _textureProvider,
                    _textureReadbackProvider,
                    string.Empty,
                    territoryId,
                    marker,
                    outputDirectory,
                    _pluginLog,
                    config.SmobMapLabelFontSize)
                .ConfigureAwait(false);

            // An empty path or a missing file falls back to the plain embed below.
            if (!string.IsNullOrWhiteSpace(mapPath) && File.Exists(mapPath))
            {
                try
                {
                    var embedWithImage = BuildSmobEmbed(ev, description, $"attachment://{Path.GetFileName(mapPath)}");
                    await _webhookClient.SendMessageWithFileAsync(
                            config.SmobWebhookUrl,
                            string.Empty,
                            mapPath,
                            Path.GetFileName(mapPath),
                            new[] { embedWithImage },
                            "Sonar検知")
                        .ConfigureAwait(false);
                    sent = true;
                }
                finally
                {
                    // The rendered file is deleted whether the upload worked or threw; if it
                    // threw, the exception passes this point, the plain send below is skipped and
                    // ProcessAsync logs it.
                    SmobMapRenderer.DeleteGeneratedMapFile(mapPath, _pluginLog);
                }
            }
        }

        // Sends the embed without an image when no map file was produced.
        if (!sent)
        {
            await _webhookClient.SendMessageAsync(config.SmobWebhookUrl, string.Empty, new object[] { embed }, "Sonar検知").ConfigureAwait(false);
        }

        // The highlight goes out after the main webhook post, whether or not a map was attached.
        await SendHighlightAsync(BuildSmobHighlightMessage(ev)).ConfigureAwait(false);
    }

    /// <summary>
    /// Same gates as the S-mob path except there is no name list check; the FATE embed is always
    /// sent once permission is granted, and only the highlight is gated further.
    /// </summary>
    private async Task ProcessFateAsync(SonarFateEvent ev)
    {
        var config = _getConfig();
        if (!config.EnableFateMonitoring || string.IsNullOrWhiteSpace(config.FateWebhookUrl))
        {
            return;
        }

        var territoryId = ResolveTerritoryId(ev.AreaName);
        if (territoryId == 0)
        {
            if (config.EnableDebugLog)
            {
                _pluginLog.Warning("Sonar FATE territory resolve failed. area={Area}, fate={Fate}", ev.AreaName, ev.FateName);
            }
            return;
        }

        // 0 when no Fate row has this name; the subject key below then falls back to the
        // normalized FATE name.
        var fateId = ResolveFateId(territoryId, ev.FateName);
        ev = ev with { Instance = ResolveEventInstance(ev.WorldName, territoryId, ev.Instance) };
        var areaName = FormatAreaName(ev.AreaName, ev.Instance);
        var subjectKey = fateId > 0
            ? $"{fateId}:{territoryId}:{ev.Instance}"
            : $"sonar:{territoryId}:{ev.Instance}:{NormalizeFateName(ev.FateName)}";
        if (!await IsReportAllowedAsync("fate", "fate_spawn", ev.WorldName, territoryId, areaName, subjectKey, ev.FateName).ConfigureAwait(false))
        {
            return;
        }

        var description =
            $"ワールド: {ev.WorldName}\n" +
            $"エリア: {areaName}\n" +
            $"FATE: {ev.FateName} ({ev.MapX:F1}, {ev.MapY:F1})\n" +
            $"進行度: {ev.Progress}%\n" +
            $"残り時間: {ev.RemainingText}\n" +
            $"検知時刻: {FormatJstNow()}";
        await _webhookClient.SendMessageAsync(config.FateWebhookUrl, string.Empty, new object[] { BuildFateEmbed(ev, description) }, "Sonar検知").ConfigureAwait(false);

        if (await ShouldSendFateHighlightAsync(ev.WorldName, territoryId, ev.FateName, ev.Instance).ConfigureAwait(false))
        {
            await SendFateHighlightAsync(ev, territoryId, fateId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends one permission request carrying a reporter key, the current UTC time in round-trip "O"
    /// format and the plugin version. Only Allow decides the outcome; IsFallback and Reason are
    /// only logged.
    /// </summary>
    private async Task<bool> IsReportAllowedAsync(string category, string eventType, string worldName, uint territoryId, string territoryName, string subjectKey, string subjectName)
    {
        var reporterKey = BuildReporterKey();
        var decision = await _notificationPermissionService.RequestPermissionAsync(new NotificationPermissionRequest(
            category,
            eventType,
            worldName,
            territoryId,
            territoryName,
            subjectKey,
            subjectName,
            reporterKey,
            DateTimeOffset.UtcNow.ToString("O"),
            PluginVersion.Current)).ConfigureAwait(false);

        var config = _getConfig();
        if (config.EnableDebugLog)
        {
            _pluginLog.Information(
                "Sonar fallback permission decision. category={Category}, eventType={EventType}, subjectKey={SubjectKey}, allow={Allow}, fallback={Fallback}, reason={Reason}",
                category,
                eventType,
                subjectKey,
                decision.Allow,
                decision.IsFallback,
                decision.Reason);
        }

        return decision.Allow;
    }

    /// <summary>
    /// Sends plain text with no embeds, and does nothing when highlights are off or no highlight
    /// webhook is set.
    /// </summary>
    private async Task SendHighlightAsync(string content)
    {
        var config = _getConfig();
        if (!config.EnableHighlightNotifications || string.IsNullOrWhiteSpace(config.HighlightWebhookUrl))
        {
            return;
        }

        await _webhookClient.SendMessageAsync(config.HighlightWebhookUrl, content, null, "Sonar検知").ConfigureAwait(false);
    }

    /// <summary>
    /// With a known FATE id the spawn is passed to the highlight service under a key built from
    /// world, territory, instance and id, along with progress and remaining seconds. An unknown id
    /// falls back to a one-off text message.
    /// </summary>
    private async Task SendFateHighlightAsync(SonarFateEvent ev, uint territoryId, uint fateId)
    {
        var config = _getConfig();
        if (!config.EnableHighlightNotifications || string.IsNullOrWhiteSpace(config.HighlightWebhookUrl))
        {
            return;
        }

        if (fateId > 0)
        {
            var eventInstance = ResolveEventInstance(ev.WorldName, territoryId, ev.Instance);
            var territoryName = ResolveTerritoryName(territoryId);
            await _highlightNotificationService.UpsertFateSpawnAsync(
                NotificationIdentity.FateHighlightKey("fate_spawn", ev.WorldName, territoryId, eventInstance, fateId),
                ev.WorldName,
                territoryName,
                eventInstance,
                ev.FateName,
                ev.Progress,
                ParseRemainingTextSeconds(ev.RemainingText)).ConfigureAwait(false);
            return;
        }

        await SendHighlightAsync(BuildFateSpawnHighlightMessage(ev)).ConfigureAwait(false);
    }

    /// <summary>
    /// FATEs that are not among the three trigger pairs are always allowed. A trigger FATE is held
    /// back when the player stands in that world, territory and instance and a trigger S-mob is
    /// already visible. Otherwise the presence service decides whether the area is ready.
    /// </summary>
    private async Task<bool> ShouldSendFateHighlightAsync(string worldName, uint territoryId, string fateName, uint instance)
    {
        if (!IsSmobTriggerFate(territoryId, fateName))
        {
            return true;
        }

        var territoryName = ResolveTerritoryName(territoryId);
        var eventInstance = ResolveEventInstance(worldName, territoryId, instance);
        // The area name is built from game data plus the instance suffix, so the presence query
        // sees the same form whatever the spelling in the Sonar line.
        var areaName = GameDataNameResolver.AppendInstanceSuffix(territoryName, eventInstance);
        if (IsCurrentWorld(worldName)
            && _clientState.TerritoryType == territoryId
            && _clientState.Instance == eventInstance
            && SmobTriggerSpawnDetector.TryFindSpawnedTriggerSmobInCurrentArea(_clientState, _objectTable, territoryId, out var spawnedName))
        {
            if (_getConfig().EnableDebugLog)
            {
                _pluginLog.Information("Sonar FATE highlight gated by current S-mob spawn. world={World}, territoryId={TerritoryId}, territoryName=\"{TerritoryName}\", fate=\"{FateName}\", spawned=\"{SpawnedSmobName}\"", worldName, territoryId, territoryName, fateName, spawnedName);
            }
            return false;
        }

        var ready = await _presenceQueryService.IsSmobAreaReadyAsync(worldName, areaName).ConfigureAwait(false);
        if (!ready && _getConfig().EnableDebugLog)
        {
            _pluginLog.Information("Sonar FATE highlight gated by S-mob shortest window. world={World}, territoryId={TerritoryId}, territoryName=\"{TerritoryName}\", fate=\"{FateName}\"", worldName, territoryId, territoryName, fateName);
        }

        return ready;
    }

    /// <summary>
    /// Returns true when no list is loaded, so a failed download never blocks alerts. Otherwise the
    /// name must match the list exactly (ignoring case) or after NormalizeHuntName.
    /// </summary>
    private async Task<bool> IsKnownSmobNameAllowedAsync(string mobName, bool enableDebugLog)
    {
        var known = await GetSmobCandidateNamesAsync(enableDebugLog).ConfigureAwait(false);
        if (known is null)
        {
            return true;
        }

        var knownNormalized = _smobCandidateNormalizedNames;

        if (known.Contains(mobName))
        {
            return true;
        }

        var normalized = NormalizeHuntName(mobName);
        if (!string.IsNullOrWhiteSpace(normalized) && knownNormalized is not null && knownNormalized.Contains(normalized))
        {
            return true;
        }

        if (enableDebugLog)
        {
            _pluginLog.Information("Sonar S-mob notification skipped because mob name is not a known S-rank. mob={Mob}, knownCount={KnownCount}", mobName, known.Count);
        }
        return false;
    }

    /// <summary>
    /// Only the first caller downloads; the flag is set under the lock before the download, and
    /// later callers return whatever the fields hold at that moment.
    /// </summary>
    private async Task<HashSet<string>?> GetSmobCandidateNamesAsync(bool enableDebugLog)
    {
        lock (_smobCandidateLock)
        {
            if (_smobCandidateLoadAttempted)
            {
                return _smobCandidateNames;
            }
            _smobCandidateLoadAttempted = true;
        }

        try
        {
            var names = await LoadSmobCandidateNamesFromFaloopAsync(_getConfig().HuntNameSourceBaseUrl).ConfigureAwait(false);
            lock (_smobCandidateLock)
            {
                // An empty result is stored as null, which turns name checks off instead of
                // rejecting every mob.
                _smobCandidateNames = names.Count == 0 ? null : new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
                _smobCandidateNormalizedNames = _smobCandidateNames is null
                    ? null
                    : new HashSet<string>(_smobCandidateNames.Select(NormalizeHuntName).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.Ordinal);
            }

            if (enableDebugLog)
            {
                _pluginLog.Information("Loaded Sonar S-mob candidate names. count={Count}, source={Source}", _smobCandidateNames?.Count ?? 0, _smobCandidateNames is null ? "none" : "faloop");
            }
        }
        catch (Exception ex)
        {
            // After a failure the flag stays set, so the download is not retried and the name
            // check stays off.
            if (enableDebugLog)
            {
                _pluginLog.Warning(ex, "Failed to load Sonar S-mob candidate names; Sonar S-mob name validation disabled.");
            }
        }

        lock (_smobCandidateLock)
        {
            return _smobCandidateNames;
        }
    }

    /// <summary>
    /// Downloads the page at baseUrl, finds its main module script, downloads that script and scans
    /// it for objects with id, name and rank. baseUrl is joined to the script name by plain
    /// concatenation, so it must end with a path separator. Network and timeout errors propagate to
    /// GetSmobCandidateNamesAsync.
    /// </summary>
    private static async Task<HashSet<string>> LoadSmobCandidateNamesFromFaloopAsync(string baseUrl)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        var html = await client.GetStringAsync(baseUrl).ConfigureAwait(false);
        // Returns an empty set if the page has no module script tag of this exact form.
        var mainMatch = Regex.Match(html, "<script src=\"(?<src>main\\.[^\"]+\\.js)\" type=\"module\"></script>");
        if (!mainMatch.Success)
        {
            return result;
        }

        var scriptUrl = baseUrl + mainMatch.Groups["src"].Value;
        var js = await client.GetStringAsync(scriptUrl).ConfigureAwait(false);
        var matches = Regex.Matches(js, "id:\"(?<id>[^\"]+)\",name:\\{(?<name>[^{}]*)\\},rank:\"(?<rank>SS|S|A|B)\"");

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in matches)
        {
            var rank = match.Groups["rank"].Value;
            // Only S and SS entries are kept; A and B match the pattern only so that the scan
            // stays in step.
            if (rank != "S" && rank != "SS")
            {
                continue;
            }

            var id = match.Groups["id"].Value;
            // The first match of an id wins; later duplicates are skipped.
            if (string.IsNullOrWhiteSpace(id) || !seenIds.Add(id))
            {
                continue;
            }

            var nameBlock = match.Groups["name"].Value;
            // Each kept entry adds its ja, en, fr and de names, so Sonar lines in any of these
            // client languages can match; missing locales yield empty strings, which are skipped.
            var candidates = new[]
            {
                DecodeJsEscaped(ExtractLocaleName(nameBlock, "ja")),
                DecodeJsEscaped(ExtractLocaleName(nameBlock, "en")),
                DecodeJsEscaped(ExtractLocaleName(nameBlock, "fr")),
                DecodeJsEscaped(ExtractLocaleName(nameBlock, "de"))
            };

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    result.Add(candidate);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Compares the normalized territory name and FATE name against three fixed pairs written in
    /// Japanese, so a pair matches only when the game data name and the Sonar FATE name are those
    /// exact strings after NormalizeFateName.
    /// </summary>
    private bool IsSmobTriggerFate(uint territoryId, string fateName)
    {
        var areaName = NormalizeFateName(ResolveTerritoryName(territoryId));
        var normalizedFate = NormalizeFateName(fateName);
        return (areaName == NormalizeFateName("高地ドラヴァニア") && normalizedFate == NormalizeFateName("卵をめぐる竜の戦争"))
            || (areaName == NormalizeFateName("アジムステップ") && normalizedFate == NormalizeFateName("石人の英雄「ゲルゲイ・チョロー」"))
            || (areaName == NormalizeFateName("シャーローニ荒野") && normalizedFate == NormalizeFateName("悪魔の種火「フレイムドリンカー」"));
    }

    /// <summary>
    /// Map coordinates start at 1, so x maps to (x − 1) / range, clamped to 0..1 and scaled to
    /// 0..1023. With range 40 and x 21.0: 20 / 40 = 0.5, and 0.5 × 1023 = 511.5, which MathF.Round
    /// takes to the even value 512.
    /// </summary>
    private SmobMarkerDefinition? TryBuildMapMarker(uint territoryId, string label, float mapX, float mapY)
    {
        var coordinateRange = GetMapCoordinateRangeForTerritory(territoryId);
        var normalizedX = Math.Clamp((mapX - 1.0f) / coordinateRange, 0.0f, 1.0f);
        var normalizedY = Math.Clamp((mapY - 1.0f) / coordinateRange, 0.0f, 1.0f);
        var rawX = (int)MathF.Round(normalizedX * 1023.0f);
        var rawY = (int)MathF.Round(normalizedY * 1023.0f);
        return new SmobMarkerDefinition(territoryId, label, rawX, rawY, normalizedX, normalizedY);
    }

    /// <summary>
    /// The range is 40 × 100 / SizeFactor: a factor of 100 gives 40 and 200 gives 20. A missing row
    /// or map, a factor of 0 or less, or any exception gives 40.
    /// </summary>
    private float GetMapCoordinateRangeForTerritory(uint territoryId)
    {
        try
        {
            var territoryRow = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.TerritoryType>()?.GetRowOrDefault(territoryId);
            if (territoryRow?.Map.ValueNullable is not { } map)
            {
                return 40.0f;
            }

            var sizeFactor = map.SizeFactor;
            var mapSizeFactor = sizeFactor <= 0 ? 100.0f : sizeFactor;
            var range = 40.0f * (100.0f / mapSizeFactor);
            return range > 0.001f ? range : 40.0f;
        }
        catch
        {
            return 40.0f;
        }
    }

    /// <summary>
    /// Scans TerritoryType in row order and returns the first row whose place name normalizes to
    /// the same string. Rows that share a place name resolve to the lowest one. A blank name, a
    /// missing sheet or any exception returns 0, which callers treat as unresolved.
    /// </summary>
    private uint ResolveTerritoryId(string areaName)
    {
        var normalized = NormalizeFateName(areaName);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return 0;
        }

        if (_territoryIdCache.TryGetValue(normalized, out var cached))
        {
            return cached;
        }

        try
        {
            var sheet = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.TerritoryType>();
            if (sheet is null)
            {
                return 0;
            }

            foreach (var row in sheet)
            {
                var name = row.PlaceName.ValueNullable?.Name.ToString()?.Trim() ?? string.Empty;
                if (NormalizeFateName(name) != normalized)
                {
                    continue;
                }

                _territoryIdCache[normalized] = row.RowId;
                return row.RowId;
            }
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// Matches on the FATE name alone across the whole Fate sheet; territoryId only takes part in
    /// the cache key, and a miss or exception returns 0.
    /// </summary>
    private uint ResolveFateId(uint territoryId, string fateName)
    {
        var cacheKey = $"{territoryId}:{NormalizeFateName(fateName)}";
        if (_fateIdCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        try
        {
            var fateSheet = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.Fate>();
            if (fateSheet is null)
            {
                return 0;
            }

            foreach (var row in fateSheet)
            {
                if (NormalizeFateName(row.Name.ToString().Trim()) != NormalizeFateName(fateName))
                {
                    continue;
                }

                _fateIdCache[cacheKey] = row.RowId;
                return row.RowId;
            }
        }
        catch
        {
        }

        return 0;
    }

    private string ResolveTerritoryName(uint territoryId)
    {
        return GameDataNameResolver.ResolveTerritoryName(_dataManager, territoryId, "Unknown");
    }

    /// <summary>
    /// Builds a lower-cased "name@world" key for the permission request, using "unknown" for the
    /// name when there is no local player or name.
    /// </summary>
    private string BuildReporterKey()
    {
        var player = _objectTable.LocalPlayer;
        var characterName = player?.Name.TextValue?.Trim();
        var worldName = GameDataNameResolver.ResolveCurrentWorldName(player, "Unknown");

        if (string.IsNullOrWhiteSpace(characterName))
        {
            return $"unknown@{worldName}".ToLowerInvariant();
        }

        return $"{characterName}@{worldName}".ToLowerInvariant();
    }

    /// <summary>
    /// False when either world name is blank, including when no local player exists; otherwise
    /// compares both names after TrackedCharacterParser.Normalize.
    /// </summary>
    private bool IsCurrentWorld(string worldName)
    {
        var localWorld = GameDataNameResolver.ResolveCurrentWorldName(_objectTable.LocalPlayer, string.Empty);
        if (string.IsNullOrWhiteSpace(localWorld) || string.IsNullOrWhiteSpace(worldName))
        {
            return false;
        }

        return string.Equals(TrackedCharacterParser.Normalize(localWorld), TrackedCharacterParser.Normalize(worldName), StringComparison.Ordinal);
    }

    /// <summary>
    /// An instance given in the message wins. Without one, the player's current instance is used
    /// only when the player is on the same world and territory, since nothing else says which
    /// instance the event is in. Otherwise the result is 0.
    /// </summary>
    private uint ResolveEventInstance(string worldName, uint territoryId, uint eventInstance)
    {
        if (eventInstance > 0)
        {
            return eventInstance;
        }

        if (!IsCurrentWorld(worldName) || _clientState.TerritoryType != territoryId)
        {
            return 0;
        }

        return _clientState.Instance;
    }

    /// <summary>
    /// Fails when the pattern misses, the rank is not S, the body cannot be split or a coordinate
    /// does not parse. Coordinates use the invariant culture so "12.3" parses the same on any
    /// system locale.
    /// </summary>
    private bool TryParseSmob(string messageText, out SonarSmobEvent parsed)
    {
        var match = SonarSmobRegex.Match(messageText);
        if (!match.Success || !IsSupportedHuntRank(match.Groups["rank"].Value))
        {
            parsed = default;
            return false;
        }

        if (!TrySplitSonarBody(match.Groups["body"].Value, out var mobName, out var areaName))
        {
            parsed = default;
            return false;
        }

        if (!float.TryParse(match.Groups["x"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mapX)
            || !float.TryParse(match.Groups["y"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mapY))
        {
            parsed = default;
            return false;
        }

        parsed = new SonarSmobEvent(
            match.Groups["world"].Value.Trim(),
            areaName,
            mobName,
            mapX,
            mapY,
            ParseSonarInstance(match.Groups["instance"].Value),
            match.Groups["killed"].Success);
        return true;
    }

    /// <summary>
    /// Like TryParseSmob but also parses progress, clamped to 0..100; the remaining time stays as
    /// its "m:ss" text.
    /// </summary>
    private bool TryParseFate(string messageText, out SonarFateEvent parsed)
    {
        var match = SonarFateRegex.Match(messageText);
        if (!match.Success)
        {
            parsed = default;
            return false;
        }

        if (!TrySplitSonarBody(match.Groups["body"].Value, out var fateName, out var areaName))
        {
            parsed = default;
            return false;
        }

        if (!float.TryParse(match.Groups["x"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mapX)
            || !float.TryParse(match.Groups["y"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mapY)
            || !int.TryParse(match.Groups["progress"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var progress))
        {
            parsed = default;
            return false;
        }

        parsed = new SonarFateEvent(
            match.Groups["world"].Value.Trim(),
            areaName,
            fateName,
            mapX,
            mapY,
            ParseSonarInstance(match.Groups["instance"].Value),
            Math.Clamp(progress, 0, 100),
            match.Groups["remaining"].Value.Trim());
        return true;
    }

    /// <summary>
    /// Tries the separator glyph first, then falls back to matching a known place name at the end
    /// of the body.
    /// </summary>
    private bool TrySplitSonarBody(string rawBody, out string subjectName, out string areaName)
    {
        subjectName = string.Empty;
        areaName = string.Empty;

        var body = rawBody.Trim();
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        if (TrySplitBySeparator(body, out subjectName, out areaName))
        {
            return true;
        }

        return TrySplitByKnownTerritorySuffix(body, out subjectName, out areaName);
    }

    private static bool TrySplitBySeparator(string body, out string subjectName, out string areaName)
    {
        subjectName = string.Empty;
        areaName = string.Empty;

        // Splits at the first separator; both sides must be non-blank after trimming.
        var separator = body.IndexOf('\uE0BB');
        if (separator < 0)
        {
            return false;
        }

        var left = body[..separator].Trim();
        var right = body[(separator + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        subjectName = left;
        areaName = right;
        return true;
    }

    /// <summary>
    /// Builds the list of distinct place names on every call and tries the longest first, so when
    /// both "X Y" and "Y" are place names a body ending in "X Y" takes the longer one. A match that
    /// leaves an empty subject moves on to the next name. Any exception gives false, with a warning
    /// only when debug logging is on.
    /// </summary>
    private bool TrySplitByKnownTerritorySuffix(string body, out string subjectName, out string areaName)
    {
        subjectName = string.Empty;
        areaName = string.Empty;

        try
        {
            var sheet = _dataManager.GetExcelSheet<Lumina.Excel.Sheets.TerritoryType>();
            var territoryNames = sheet is null
                ? Array.Empty<string>() // Territory sheet is unavailable; fallback split is skipped.
                : sheet
                    .Select(row => row.PlaceName.ValueNullable?.Name.ToString()?.Trim() ?? string.Empty)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(name => name.Length)
                    .ToArray();

            foreach (var territoryName in territoryNames)
            {
                if (!body.EndsWith(territoryName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var subject = body[..^territoryName.Length].Trim();
                if (string.IsNullOrWhiteSpace(subject))
                {
                    continue;
                }

                subjectName = subject;
                areaName = territoryName;
                return true;
            }
        }
        catch (Exception ex)
        {
            if (_getConfig().EnableDebugLog)
            {
                _pluginLog.Warning(ex, "Sonar fallback territory suffix split failed.");
            }
        }

        return false;
    }

    /// <summary>
    /// Either signal is enough: the sender field, or the "&lt;Sonar&gt;" prefix in the text.
    /// </summary>
    private static bool IsConfirmedSonarNotification(string senderText, string messageText)
    {
        return IsSonarSender(senderText) || SonarMessagePrefixRegex.IsMatch(messageText);
    }

    /// <summary>
    /// Strips one pair of angle brackets, so "&lt;Sonar&gt;" and "Sonar" both match in any case;
    /// "&lt;&gt;" is left as it is because of the length check.
    /// </summary>
    private static bool IsSonarSender(string senderText)
    {
        var sender = senderText.Trim();
        if (sender.StartsWith("<", StringComparison.Ordinal) && sender.EndsWith(">", StringComparison.Ordinal) && sender.Length > 2)
        {
            sender = sender[1..^1].Trim();
        }

        return string.Equals(sender, "Sonar", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSupportedSonarFallbackKind(string messageText)
    {
        return messageText.Contains("Rank S:", StringComparison.OrdinalIgnoreCase)
            || messageText.Contains("FATE:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The S-mob pattern accepts any single capital letter as rank; this narrows it to S.
    /// </summary>
    private static bool IsSupportedHuntRank(string rank)
    {
        return string.Equals(rank.Trim(), "S", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the first character counts: the glyphs U+E0B1..U+E0B9 become 1..9 by subtracting
    /// U+E0B0, so U+E0B3 gives 3. A blank or other character gives 0.
    /// </summary>
    private static uint ParseSonarInstance(string rawInstance)
    {
        if (string.IsNullOrWhiteSpace(rawInstance))
        {
            return 0;
        }

        var ch = rawInstance.Trim()[0];
        if (ch is < '\uE0B1' or > '\uE0B9')
        {
            return 0;
        }

        return (uint)(ch - '\uE0B0');
    }

    private static string FormatAreaName(string areaName, uint instance)
    {
        return GameDataNameResolver.AppendInstanceSuffix(areaName, instance);
    }

    /// <summary>
    /// Lower-cases, applies NFKC, strips the listed punctuation and spaces, then removes any
    /// leftover run of non-letter, non-digit characters: "Foo-Bar Baz" becomes "foobarbaz". A blank
    /// input gives an empty string.
    /// </summary>
    private static string NormalizeHuntName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var normalized = name.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormKC);
        return Regex.Replace(
            normalized
                .Replace("・", string.Empty)
                .Replace("’", "'")
                .Replace("'", string.Empty)
                .Replace("-", string.Empty)
                .Replace("=", string.Empty)
                .Replace("…", string.Empty)
                .Replace(" ", string.Empty),
            @"[^\p{L}\p{Nd}]+",
            string.Empty);
    }

    private static string DecodeJsEscaped(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            return Regex.Unescape(value)
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\")
                .Trim();
        }
        catch
        {
            return value.Trim();
        }
    }

    /// <summary>
    /// Finds locale:"…" inside the name block, allowing backslash-escaped characters, and returns
    /// the still-escaped contents, or empty when the locale is absent.
    /// </summary>
    private static string ExtractLocaleName(string nameBlock, string locale)
    {
        if (string.IsNullOrWhiteSpace(nameBlock))
        {
            return string.Empty;
        }

        var localeMatch = Regex.Match(nameBlock, locale + ":\"(?<v>(?:\\\\.|[^\"\\\\])*)\"");
        if (!localeMatch.Success)
        {
            return string.Empty;
        }

        return localeMatch.Groups["v"].Value;
    }

    /// <summary>
    /// Applies NFKC, drops whitespace and the listed straight, curly and corner quote marks, and
    /// lower-cases the rest. Territory names go through this as well, so lookups ignore spacing and
    /// quoting but keep hyphens and other punctuation.
    /// </summary>
    private static string NormalizeFateName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var normalized = raw.Trim().Normalize(NormalizationForm.FormKC);
        var builder = new StringBuilder(normalized.Length);
        foreach (char ch in normalized)
        {
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            if (ch is '"' or '\'' or '‘' or '’' or '“' or '”' or '「' or '」' or '『' or '』')
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Formats the current time as "MM/dd HH:mm:ss" in Tokyo time for the embed text.
    /// </summary>
    private static string FormatJstNow()
    {
        var jstNow = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, GetTokyoTimeZone());
        return jstNow.ToString("MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries the Windows zone id first and then the IANA id; if neither exists the second lookup
    /// throws and the exception reaches ProcessAsync.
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
    /// Returns an anonymous object for the webhook client to serialize; the image field appears
    /// only when a URL is given, and the color depends only on the killed flag.
    /// </summary>
    private static object BuildSmobEmbed(SonarSmobEvent ev, string description, string? imageUrl = null)
    {
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            return new
            {
                description,
                color = ev.IsKilled ? 0xE74C3C : 0x3498DB,
                image = new { url = imageUrl }
            };
        }

        return new
        {
            description,
            color = ev.IsKilled ? 0xE74C3C : 0x3498DB
        };
    }

    /// <summary>
    /// The embed color depends on whether any progress has been reported.
    /// </summary>
    private static object BuildFateEmbed(SonarFateEvent ev, string description)
    {
        return new
        {
            description,
            color = ev.Progress > 0 ? 0xF1C40F : 0x3498DB
        };
    }

    private static string BuildSmobHighlightMessage(SonarSmobEvent ev)
    {
        var emoji = ev.IsKilled ? "❌" : "🔵";
        var label = ev.IsKilled ? "Sモブ討伐済" : "Sモブ検知中";
        return $"{emoji} {ev.WorldName} [{FormatAreaName(ev.AreaName, ev.Instance)}] {ev.MobName} {label}";
    }

    private static string BuildFateSpawnHighlightMessage(SonarFateEvent ev)
    {
        return $"🔵 {ev.WorldName} [{FormatAreaName(ev.AreaName, ev.Instance)}] {ev.FateName} {ev.RemainingText} `{BuildProgressBar(ev.Progress)}` {ev.Progress}% FATE発生";
    }

    /// <summary>
    /// Draws ten cells; 45% gives 4.5, which rounds away from zero to 5, so five filled cells and
    /// five empty.
    /// </summary>
    private static string BuildProgressBar(int progress)
    {
        var filled = (int)Math.Round(Math.Clamp(progress, 0, 100) / 100.0 * 10, MidpointRounding.AwayFromZero);
        filled = Math.Clamp(filled, 0, 10);
        return new string('■', filled) + new string('□', 10 - filled);
    }

    /// <summary>
    /// Turns "m:ss" into seconds: "12:34" gives 754. Anything that is not two integer parts gives
    /// 0, and a negative total is raised to 0.
    /// </summary>
    private static int ParseRemainingTextSeconds(string remainingText)
    {
        if (string.IsNullOrWhiteSpace(remainingText))
        {
            return 0;
        }

        var parts = remainingText.Trim().Split(':', StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var minutes)
            || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
        {
            return 0;
        }

        return Math.Max(0, (minutes * 60) + seconds);
    }

    private enum PendingKind
    {
        Smob,
        Fate
    }

    /// <summary>
    /// The factories fill exactly one of Smob or Fate to match Kind, and a negative delay is raised
    /// to 0, so the item is due at the next Tick.
    /// </summary>
    private readonly record struct PendingNotification(
        PendingKind Kind,
        DateTimeOffset DueAtUtc,
        SonarSmobEvent? Smob,
        SonarFateEvent? Fate)
    {
        public static PendingNotification FromSmob(SonarSmobEvent smob, int delaySeconds)
            => new(PendingKind.Smob, DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, delaySeconds)), smob, null);

        public static PendingNotification FromFate(SonarFateEvent fate, int delaySeconds)
            => new(PendingKind.Fate, DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, delaySeconds)), null, fate);
    }

    /// <summary>
    /// Instance 0 means none was given; ProcessSmobAsync replaces it with a with-expression.
    /// </summary>
    private readonly record struct SonarSmobEvent(
        string WorldName,
        string AreaName,
        string MobName,
        float MapX,
        float MapY,
        uint Instance,
        bool IsKilled);

    /// <summary>
    /// Progress is already clamped to 0..100, and RemainingText keeps the "m:ss" form captured from
    /// chat.
    /// </summary>
    private readonly record struct SonarFateEvent(
        string WorldName,
        string AreaName,
        string FateName,
        float MapX,
        float MapY,
        uint Instance,
        int Progress,
        string RemainingText);
}
