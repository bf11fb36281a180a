/*
 * Watches the game's object table each frame for hunt marks of rank S, A or B and posts Discord
 * webhook alerts for them, with a separate chat-message path for the S-rank spawn announcement.
 * The candidate names and name ids are loaded once, on first use. The load downloads the
 * configured hunt site's page and script, parses its entries by rank and maps the names to
 * BNpcName sheet row ids. Tick matches each unowned battle NPC against those sets and records
 * notified object ids so each mark is announced once; it hands known marks to state tracking,
 * which territory change, logout and disposal end by marking them lost. Two export methods write
 * the candidate lists and the current battle NPCs to timestamped text files under the plugin
 * config directory.
 */
using System.Globalization;
using System.Net.Http;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService : IDisposable
{
    private const int SwRestore = 9;
    private const int SwShow = 5;
    private const uint ErrorSuccess = 0;

    private readonly IFramework _framework;
    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IDataManager _dataManager;
    private readonly ITextureProvider _textureProvider;
    private readonly ITextureReadbackProvider _textureReadbackProvider;
    private readonly IDalamudPluginInterface _pluginInterface;
    private readonly ISigScanner _sigScanner;
    private readonly DiscordWebhookClient _webhookClient;
    private readonly HighlightNotificationService _highlightNotificationService;
    private readonly NotificationPermissionService _notificationPermissionService;
    private readonly PresenceQueryService _presenceQueryService;
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfig;
    /// <summary>
    /// Observation state keyed by game object id.
    /// </summary>
    private readonly Dictionary<ulong, AbMobObservedState> _observedAbMobs = [];
    /// <summary>
    /// Object ids that already got a detection alert; Tick adds an id before its send starts, so
    /// later frames go straight to observation.
    /// </summary>
    private readonly HashSet<ulong> _notifiedObjectIds = [];
    /// <summary>
    /// Recent sightings exist only for A and B; S has no entry, so near-duplicate tracking through
    /// this map covers just those two ranks.
    /// </summary>
    private readonly Dictionary<HuntRank, List<AbMobRecentDetection>> _recentAbDetections = new()
    {
        [HuntRank.A] = [],
        [HuntRank.B] = []
    };
    private readonly bool[] _xInputPacketInitialized = new bool[4];
    private readonly uint[] _lastXInputPacketNumbers = new uint[4];

    // The nine candidate sets stay null until EnsureSmobCandidatesLoaded first builds them.
    private HashSet<string>? _smobNameSet;
    private HashSet<string>? _smobNormalizedNameSet;
    private HashSet<uint>? _smobNameIdSet;
    private HashSet<string>? _amobNameSet;
    private HashSet<string>? _amobNormalizedNameSet;
    private HashSet<uint>? _amobNameIdSet;
    private HashSet<string>? _bmobNameSet;
    private HashSet<string>? _bmobNormalizedNameSet;
    private HashSet<uint>? _bmobNameIdSet;
    /// <summary>
    /// Counters from the last candidate load, reset by EnsureSmobCandidatesLoaded and written into
    /// the candidate export for diagnosis.
    /// </summary>
    private int _diagMobHuntRows;
    private int _diagMobHuntRankRows;
    private int _diagMobHuntRankNames;
    private int _diagMobHuntRankNameIds;
    private int _diagMobHuntFallbackNames;
    private int _diagNotoriousMonsterNames;
    private ProcessChatBoxDelegate? _processChatBox;
    private DateTimeOffset _lastAnyInputObservedAtUtc;
    private DateTimeOffset _nextInputSampleAtUtc;
    private DateTimeOffset _nextSkipDebugAtUtc;

    public SmobAlertService(
        IFramework framework,
        IClientState clientState,
        IObjectTable objectTable,
        IDataManager dataManager,
        ITextureProvider textureProvider,
        ITextureReadbackProvider textureReadbackProvider,
        IDalamudPluginInterface pluginInterface,
        ISigScanner sigScanner,
        DiscordWebhookClient webhookClient,
        HighlightNotificationService highlightNotificationService,
        NotificationPermissionService notificationPermissionService,
        PresenceQueryService presenceQueryService,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfig)
    {
        _framework = framework;
        _clientState = clientState;
        _objectTable = objectTable;
        _dataManager = dataManager;
        _textureProvider = textureProvider;
        _textureReadbackProvider = textureReadbackProvider;
        _pluginInterface = pluginInterface;
        _sigScanner = sigScanner;
        _webhookClient = webhookClient;
        _highlightNotificationService = highlightNotificationService;
        _notificationPermissionService = notificationPermissionService;
        _presenceQueryService = presenceQueryService;
        _pluginLog = pluginLog;
        _getConfig = getConfig;
    }

    /// <summary>
    /// The per-frame scan: every battle NPC that no player owns is matched against the hunt
    /// candidate lists; a mark of an enabled rank on a world the filter allows is reported once
    /// per object id (A/B near-duplicates are merged or suppressed) and then observed for
    /// engaged, defeat and lost updates.
    /// </summary>
    public void Tick()
    {
        // Read once per frame so every mark in the frame is judged against the same settings.
        var config = _getConfig();
        // Without a logged-in player the frame ends here, and a territory id of 0 ends it as well.
        if (!_clientState.IsLoggedIn || _objectTable.LocalPlayer is null || _clientState.TerritoryType == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Checked before the scan, so the candidate lists are never downloaded while every rank
        // is off.
        if (!HasAnyHuntAlertEnabled(config))
        {
            DebugLogSkipReason(now, config, "Hunt scan skipped: no rank has both its alert and its webhook set.");
            return;
        }

        uint territoryId = _clientState.TerritoryType;
        // Holds only ids that passed the rank and world checks this frame; marks skipped by those
        // checks are left out.
        var seenAbObjectIds = new HashSet<ulong>();
        foreach (var obj in _objectTable)
        {
            // TryGetOwnerObjectId returning true means the NPC has an owner, so owned battle NPCs
            // are never matched.
            if (obj is null || obj.ObjectKind != ObjectKind.BattleNpc || TryGetOwnerObjectId(obj, out _))
            {
                continue;
            }

            var mobName = obj.Name.TextValue?.Trim() ?? string.Empty;
            // The trimmed name and the name id both go to ResolveDetectedRank; the first getter
            // call can trigger the one-time candidate download on this thread.
            var mobNameId = TryGetBattleNpcNameId(obj);
            var rank = ResolveDetectedRank(
                mobName,
                mobNameId,
                GetSmobNameSet(),
                GetSmobNormalizedNameSet(),
                GetSmobNameIdSet(),
                GetAmobNameSet(),
                GetAmobNormalizedNameSet(),
                GetAmobNameIdSet(),
                GetBmobNameSet(),
                GetBmobNormalizedNameSet(),
                GetBmobNameIdSet());
            if (rank is null)
            {
                continue;
            }

            if (!IsAlertEnabledForRank(config, rank.Value))
            {
                DebugLogSkipReason(now, config, $"{GetRankLabel(rank.Value)} skipped: alert disabled. mob={mobName}");
                continue;
            }

            if (!IsWorldFilterMatch(config))
            {
                DebugLogSkipReason(now, config, $"{GetRankLabel(rank.Value)} skipped: world filter. mob={mobName}, mode={config.SmobWorldFilterMode}");
                continue;
            }

            var objectId = obj.GameObjectId;
            seenAbObjectIds.Add(objectId);
            // Only an id not yet notified, with a snapshot that could be taken, enters the alert
            // branch; if the snapshot fails the mark is only observed and tried again next frame.
            if (!_notifiedObjectIds.Contains(objectId) && TryCreateDetectionSnapshotUnsafe(obj, territoryId, out var snapshot))
            {
                var webhookUrl = GetWebhookForRank(config, rank.Value);
                // A resumed mark gets no new alert and falls through to ObserveAbMobState below.
                if (TryResumeObservedMobState(objectId, rank.Value, mobName, mobNameId, webhookUrl, snapshot, now, config))
                {
                    DebugLogSkipReason(now, config, $"{GetRankLabel(rank.Value)} resumed an earlier detection message. mob={mobName}");
                }
                else if (ShouldSuppressNearDuplicateAbNotification(rank.Value, snapshot, config, out var distance))
                {
                    // Not marked notified: the mark is checked again next frame and stays
                    // suppressed while it keeps near the earlier sighting.
                    DebugLogSkipReason(now, config, $"{GetRankLabel(rank.Value)} near-duplicate suppressed. mob={mobName}, distance={distance:F2}");
                    continue;
                }
                else
                {
                    // Marked before the async send so the next frame does not start a second alert
                    // while the first is still in flight.
                    _notifiedObjectIds.Add(objectId);
                    ObserveAbMobState(obj, objectId, rank.Value, mobName, mobNameId, territoryId, now, config);
                    var detectedRank = rank.Value;
                    // The send runs off the frame thread; the trigger text carries the object:
                    // prefix, while the chat path passes the raw message text.
                    _ = Task.Run(() => SendHuntNotificationAsync(detectedRank, $"object:{mobName}", snapshot, objectId));
                    continue;
                }
            }

            // Reached by already-notified ids, resumed marks and ids without a snapshot, so known
            // marks are observed every frame.
            ObserveAbMobState(obj, objectId, rank.Value, mobName, mobNameId, territoryId, now, config);
        }

        // Runs once after the scan and is given this frame's matched ids.
        ProcessAbMobDisappearances(seenAbObjectIds, now, config);
    }

    /// <summary>
    /// The game's S-rank spawn system message raises an S alert even when the mark itself is out
    /// of sight; SendHuntNotificationAsync then promotes an observed S mark when one appears.
    /// </summary>
    public void OnChatMessage(XivChatType type, int timestamp, ref SeString sender, ref SeString message, ref bool isHandled)
    {
        var config = _getConfig();
        var text = message.TextValue ?? string.Empty;
        // Only system messages that IsSmobPopMessage accepts for the client language go on; every
        // other message returns at once.
        if (type != XivChatType.SystemMessage || !IsSmobPopMessage(text, _clientState.ClientLanguage))
        {
            return;
        }

        if (!IsAlertEnabledForRank(config, HuntRank.S) || !IsWorldFilterMatch(config))
        {
            DebugLogSkipReason(DateTimeOffset.UtcNow, config, "S-mob spawn message skipped: alert disabled or world filter.");
            return;
        }

        // The chat path has no object id or snapshot, so only the rank and the message text reach
        // the background send.
        _ = Task.Run(() => SendHuntNotificationAsync(HuntRank.S, text));
    }

    /// <summary>
    /// Both callbacks ignore their arguments and pass only a reason label.
    /// </summary>
    public void OnTerritoryChanged(ushort territoryId) => ResetObservedMobs("territory_changed");

    public void OnLogout(int type, int code) => ResetObservedMobs("logout");

    /// <summary>Every observed mark is marked lost, and the lost edits are waited for.</summary>
    public void Dispose()
    {
        var config = _getConfig();
        MarkAllObservedMobsLost("plugin_unload", config, DateTimeOffset.UtcNow, waitForCompletion: true);
    }

    /// <summary>Object ids mean nothing outside their area, so every observed mark is lost and forgotten.</summary>
    private void ResetObservedMobs(string reason)
    {
        var config = _getConfig();
        MarkAllObservedMobsLost(reason, config, DateTimeOffset.UtcNow);
        ResetAbMobDuplicateTracking(reason, config.EnableDebugLog);
    }

    /// <summary>
    /// Sends a sample S alert with a rendered map: it captures the location, builds a marker from
    /// the player's position or a random pixel, renders the map, uploads it and then posts the
    /// area-search follow-up.
    /// </summary>
    public async Task SendTestNotificationWithMapAsync(CancellationToken cancellationToken = default)
    {
        var config = _getConfig();
        // The whole test goes to the S webhook, so an empty or whitespace URL throws before any
        // other work.
        if (string.IsNullOrWhiteSpace(config.SmobWebhookUrl))
        {
            throw new InvalidOperationException("S-mob webhook URL is empty.");
        }

        var (territoryId, territoryName, worldName, _) =
            await CaptureCurrentLocationContextAsync();
        var now = DateTimeOffset.UtcNow;
        var lang = config.NotificationLanguage;
        var (timeLabel, timeValue) = FormatNotificationTime(now, lang);
        // Map parameters are appended to the message only when the result is non-blank.
        var mapParamInfo = TryGetMapParameterInfo(territoryId);

        // Prefer a visible marker on the player's location for manual test runs.
        // Fallback to map-center random marker when player data is unavailable.
        var markerSource = "CurrentPlayer";
        var markerCoordInfo = string.Empty;
        var (hasPlayerMarker, playerMarker, playerMapX, playerMapY, playerWorldX, playerWorldZ) =
            await _framework.RunOnFrameworkThread(() => TryCreatePlayerMarkerUnsafe(territoryId));
        SmobMarkerDefinition marker;
        if (hasPlayerMarker)
        {
            marker = playerMarker;
            markerCoordInfo =
                $"**Map XY**: `X={playerMapX:F1}, Y={playerMapY:F1}`\n" +
                $"**World XZ**: `X={playerWorldX:F1}, Z={playerWorldZ:F1}`\n" +
                $"**Normalized XY**: `X={marker.NormalizedX.GetValueOrDefault():F4}, Y={marker.NormalizedY.GetValueOrDefault():F4}`";
            _pluginLog.Information(
                "Map test marker set from current player. territoryId={TerritoryId}, mapX={MapX}, mapY={MapY}, px={X}, py={Y}",
                territoryId, playerMapX, playerMapY, marker.PixelX, marker.PixelY);
        }
        else
        {
            marker = new SmobMarkerDefinition(
                TerritoryId: territoryId,
                Label: "TEST-RANDOM",
                PixelX: Random.Shared.Next(256, 769),
                PixelY: Random.Shared.Next(256, 769),
                NormalizedX: null,
                NormalizedY: null);
            markerSource = "RandomFallback";
            _pluginLog.Information(
                "Map test marker fallback used (random). territoryId={TerritoryId}, x={X}, y={Y}",
                territoryId, marker.PixelX, marker.PixelY);
        }

        var outputDirectory = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "SmobMaps");
        var imagePath = await SmobMapRenderer.RenderMarkedMapAsync(
            framework: _framework,
            dataManager: _dataManager,
            textureProvider: _textureProvider,
            textureReadbackProvider: _textureReadbackProvider,
            fallbackMapImageDirectory: string.Empty,
            territoryId: territoryId,
            marker: marker,
            outputDirectory: outputDirectory,
            pluginLog: _pluginLog,
            labelFontSize: config.SmobMapLabelFontSize);
        // A null, blank or missing file path ends the test with an exception before anything is
        // sent.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            throw new InvalidOperationException(
                "Map render failed. Check marker config or fallback image directory.");
        }

        var content =
            $"## HuntVoidWatcher - {Localize(lang, "S-mob TEST MAP", "Sモブ テストマップ")}\n" +
            $"**{Localize(lang, "World", "ワールド")}**: {worldName}\n" +
            $"**{Localize(lang, "Area", "エリア")}**: {territoryName} (`{territoryId}`)\n" +
            $"**{timeLabel}**: `{timeValue}`\n" +
            $"**{Localize(lang, "Marker Label", "マーカー名")}**: `{marker.Label}`\n" +
            $"**{Localize(lang, "Marker XY (image px)", "マーカーXY（画像ピクセル）")}**: `X={marker.PixelX}, Y={marker.PixelY}`\n" +
            $"**{Localize(lang, "Marker Source", "マーカーソース")}**: `{markerSource}`" +
            (string.IsNullOrWhiteSpace(markerCoordInfo) ? string.Empty : "\n" + markerCoordInfo) +
            (string.IsNullOrWhiteSpace(mapParamInfo) ? string.Empty : "\n" + mapParamInfo);

        // The finally deletes the generated image whether the upload succeeds or throws.
        try
        {
            await _webhookClient.SendMessageWithFileAsync(
                config.SmobWebhookUrl,
                content,
                imagePath,
                Path.GetFileName(imagePath),
                cancellationToken);
        }
        finally
        {
            SmobMapRenderer.DeleteGeneratedMapFile(imagePath, _pluginLog);
        }

        // Reached only when the upload did not throw, so a failed send posts no follow-up.
        await SendAreaSearchFollowupAsync(
            webhookUrl: config.SmobWebhookUrl,
            territoryId: territoryId,
            territoryName: territoryName);
    }
    /// <summary>
    /// Writes every candidate name and name id, with the load counters, to a text file and returns
    /// its path. Names sort case-insensitively and ids numerically. The file name has one-second
    /// UTC resolution, so two exports in the same second write the same file and File.WriteAllLines
    /// replaces the first.
    /// </summary>
    public string ExportSmobNameList()
    {
        var smobNames = GetSmobNameSet().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var smobNameIds = GetSmobNameIdSet().OrderBy(x => x).ToArray();
        var amobNames = GetAmobNameSet().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var amobNameIds = GetAmobNameIdSet().OrderBy(x => x).ToArray();
        var bmobNames = GetBmobNameSet().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var bmobNameIds = GetBmobNameIdSet().OrderBy(x => x).ToArray();
        var debugDir = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "Debug");
        Directory.CreateDirectory(debugDir);
        var filePath = Path.Combine(debugDir, $"hunt_candidates_{DateTimeOffset.UtcNow:yyyyMMdd_HHmmss}.txt");

        var lines = new List<string>
        {
            $"generated_utc={DateTimeOffset.UtcNow:O}",
            $"s_count={smobNames.Length}",
            $"s_nameid_count={smobNameIds.Length}",
            $"a_count={amobNames.Length}",
            $"a_nameid_count={amobNameIds.Length}",
            $"b_count={bmobNames.Length}",
            $"b_nameid_count={bmobNameIds.Length}",
            $"diag_mobhunttarget_rows={_diagMobHuntRows}",
            $"diag_mobhunttarget_rank_rows={_diagMobHuntRankRows}",
            $"diag_mobhunttarget_rank_names={_diagMobHuntRankNames}",
            $"diag_mobhunttarget_rank_nameids={_diagMobHuntRankNameIds}",
            $"diag_mobhunttarget_fallback_names={_diagMobHuntFallbackNames}",
            $"diag_notoriousmonster_names={_diagNotoriousMonsterNames}",
            string.Empty,
            "[s_names]"
        };
        lines.AddRange(smobNames);
        lines.Add(string.Empty);
        lines.Add("[a_names]");
        lines.AddRange(amobNames);
        lines.Add(string.Empty);
        lines.Add("[b_names]");
        lines.AddRange(bmobNames);
        lines.Add(string.Empty);
        lines.Add("[s_name_ids]");
        foreach (var id in smobNameIds)
        {
            lines.Add(id.ToString());
        }
        lines.Add(string.Empty);
        lines.Add("[a_name_ids]");
        foreach (var id in amobNameIds)
        {
            lines.Add(id.ToString());
        }
        lines.Add(string.Empty);
        lines.Add("[b_name_ids]");
        foreach (var id in bmobNameIds)
        {
            lines.Add(id.ToString());
        }

        File.WriteAllLines(filePath, lines);
        return filePath;
    }

    /// <summary>
    /// Lists every battle NPC in the object table with its per-rank candidate membership, its
    /// distance from the player and its position, then writes the list with a header to a
    /// timestamped file and returns the path.
    /// </summary>
    public string ExportCurrentBattleNpcSnapshot()
    {
        var sNameSet = GetSmobNameSet();
        var sNormSet = GetSmobNormalizedNameSet();
        var sNameIdSet = GetSmobNameIdSet();
        var aNameSet = GetAmobNameSet();
        var aNormSet = GetAmobNormalizedNameSet();
        var aNameIdSet = GetAmobNameIdSet();
        var bNameSet = GetBmobNameSet();
        var bNormSet = GetBmobNormalizedNameSet();
        var bNameIdSet = GetBmobNameIdSet();

        var debugDir = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "Debug");
        Directory.CreateDirectory(debugDir);
        var filePath = Path.Combine(debugDir, $"battle_npc_snapshot_{DateTimeOffset.UtcNow:yyyyMMdd_HHmmss}.txt");
        // Null when there is no local player, which leaves every distance at -1.
        var playerPos = _objectTable.LocalPlayer?.Position;

        var rows = new List<string>();
        foreach (var obj in _objectTable)
        {
            if (obj is null || obj.ObjectKind != ObjectKind.BattleNpc)
            {
                continue;
            }

            var name = obj.Name.TextValue?.Trim() ?? string.Empty;
            var nameId = TryGetBattleNpcNameId(obj);
            // Owned NPCs stay in this list, unlike in Tick; the owner id is printed, or 0 when
            // there is none.
            var ownerId = TryGetOwnerObjectId(obj, out var owner) ? owner.ToString(CultureInfo.InvariantCulture) : "0";
            var normalized = NormalizeHuntName(name);
            // -1 marks an unknown distance and prints as N/A.
            var dist = -1f;
            if (playerPos is not null)
            {
                var dx = obj.Position.X - playerPos.Value.X;
                var dz = obj.Position.Z - playerPos.Value.Z;
                // Distance is taken on the horizontal X/Z plane only and height is ignored; for
                // dx=3 and dz=4 it is 5.0.
                dist = (float)Math.Sqrt(dx * dx + dz * dz);
            }

            // A row counts as a candidate through a non-zero name id, the exact name in the
            // case-insensitive set, or its normalized form.
            var inS =
                (nameId != 0 && sNameIdSet.Contains(nameId)) ||
                (!string.IsNullOrWhiteSpace(name) && sNameSet.Contains(name)) ||
                (!string.IsNullOrWhiteSpace(normalized) && sNormSet.Contains(normalized));
            var inA =
                (nameId != 0 && aNameIdSet.Contains(nameId)) ||
                (!string.IsNullOrWhiteSpace(name) && aNameSet.Contains(name)) ||
                (!string.IsNullOrWhiteSpace(normalized) && aNormSet.Contains(normalized));
            var inB =
                (nameId != 0 && bNameIdSet.Contains(nameId)) ||
                (!string.IsNullOrWhiteSpace(name) && bNameSet.Contains(name)) ||
                (!string.IsNullOrWhiteSpace(normalized) && bNormSet.Contains(normalized));

            rows.Add(
                $"name=\"{name}\" nameId={nameId} ownerObjectId={ownerId} dist={(dist < 0 ? "N/A" : dist.ToString("F1"))} " +
                $"worldPos=({obj.Position.X:F1},{obj.Position.Z:F1}) inS={inS} inA={inA} inB={inB} norm=\"{normalized}\" objectId={obj.GameObjectId}");
        }

        // OrderByDescending on a bool puts true first, so any row with a True flag leads; ties
        // sort ordinally, and because each row starts with name= that is name order.
        rows = rows
            .OrderByDescending(x => x.Contains(" inS=True ") || x.Contains(" inA=True ") || x.Contains(" inB=True "))
            .ThenBy(x => x, StringComparer.Ordinal)
            .ToList();

        var lines = new List<string>
        {
            $"generated_utc={DateTimeOffset.UtcNow:O}",
            $"territory_id={_clientState.TerritoryType}",
            $"territory_name={ResolveTerritoryName(_clientState.TerritoryType)}",
            $"world={ResolveWorldName()}",
            $"battle_npc_count={rows.Count}",
            $"candidate_counts: s_names={sNameSet.Count}, s_ids={sNameIdSet.Count}, a_names={aNameSet.Count}, a_ids={aNameIdSet.Count}, b_names={bNameSet.Count}, b_ids={bNameIdSet.Count}",
            string.Empty,
            "[battle_npc_rows]"
        };
        lines.AddRange(rows);
        File.WriteAllLines(filePath, lines);
        return filePath;
    }

    /// <summary>
    /// Each getter runs the loader check first, so the null-forgiving return rests on
    /// EnsureSmobCandidatesLoaded having created all nine sets.
    /// </summary>
    private HashSet<string> GetSmobNameSet()
    {
        EnsureSmobCandidatesLoaded();
        return _smobNameSet!;
    }

    private HashSet<string> GetSmobNormalizedNameSet()
    {
        EnsureSmobCandidatesLoaded();
        return _smobNormalizedNameSet!;
    }

    private HashSet<string> GetAmobNameSet()
    {
        EnsureSmobCandidatesLoaded();
        return _amobNameSet!;
    }

    private HashSet<string> GetAmobNormalizedNameSet()
    {
        EnsureSmobCandidatesLoaded();
        return _amobNormalizedNameSet!;
    }

    private HashSet<string> GetBmobNameSet()
    {
        EnsureSmobCandidatesLoaded();
        return _bmobNameSet!;
    }

    private HashSet<string> GetBmobNormalizedNameSet()
    {
        EnsureSmobCandidatesLoaded();
        return _bmobNormalizedNameSet!;
    }

    private HashSet<uint> GetSmobNameIdSet()
    {
        EnsureSmobCandidatesLoaded();
        return _smobNameIdSet!;
    }

    private HashSet<uint> GetAmobNameIdSet()
    {
        EnsureSmobCandidatesLoaded();
        return _amobNameIdSet!;
    }

    private HashSet<uint> GetBmobNameIdSet()
    {
        EnsureSmobCandidatesLoaded();
        return _bmobNameIdSet!;
    }
    /// <summary>
    /// Creates all nine candidate sets once: if any set is null, every set and counter is replaced
    /// and the download runs. The sets exist before the download starts. A failed download
    /// therefore leaves them empty but non-null, and later calls return early without retrying. The
    /// download blocks the caller for up to the HTTP timeout per request.
    /// </summary>
    private void EnsureSmobCandidatesLoaded()
    {
        if (_smobNameSet is not null && _smobNormalizedNameSet is not null && _smobNameIdSet is not null &&
            _amobNameSet is not null && _amobNormalizedNameSet is not null && _amobNameIdSet is not null &&
            _bmobNameSet is not null && _bmobNormalizedNameSet is not null && _bmobNameIdSet is not null)
        {
            return;
        }

        // Display names compare case-insensitively, normalized names ordinally.
        _amobNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _amobNormalizedNameSet = new HashSet<string>(StringComparer.Ordinal);
        _amobNameIdSet = [];
        _bmobNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _bmobNormalizedNameSet = new HashSet<string>(StringComparer.Ordinal);
        _bmobNameIdSet = [];
        _smobNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _smobNormalizedNameSet = new HashSet<string>(StringComparer.Ordinal);
        _smobNameIdSet = [];
        _diagMobHuntRows = 0;
        _diagMobHuntRankRows = 0;
        _diagMobHuntRankNames = 0;
        _diagMobHuntRankNameIds = 0;
        _diagMobHuntFallbackNames = 0;
        _diagNotoriousMonsterNames = 0;

        // A false result only changes the logged source label; the empty sets stay in use.
        var loaded = TryLoadHuntCandidatesFromFaloop();

        _pluginLog.Information(
            "Loaded hunt candidate names. sCount={SCount}, aCount={ACount}, bCount={BCount}, mhRows={MhRows}, mhRankRows={MhRankRows}, mhRankNames={MhRankNames}, mhFallbackNames={MhFallbackNames}, nmNames={NmNames}, source={Source}",
            _smobNameSet.Count,
            _amobNameSet.Count,
            _bmobNameSet.Count,
            _diagMobHuntRows,
            _diagMobHuntRankRows,
            _diagMobHuntRankNames,
            _diagMobHuntFallbackNames,
            _diagNotoriousMonsterNames,
            loaded ? "faloop" : "none");

        BuildNormalizedNameSets();
        _pluginLog.Information(
            "Loaded normalized hunt candidate names. sCount={SCount}, aCount={ACount}, bCount={BCount}",
            _smobNormalizedNameSet.Count,
            _amobNormalizedNameSet.Count,
            _bmobNormalizedNameSet.Count);
        _pluginLog.Information(
            "Loaded hunt candidate NameIds. sCount={SCount}, aCount={ACount}, bCount={BCount}, mhRankNameIds={MhRankNameIds}",
            _smobNameIdSet.Count,
            _amobNameIdSet.Count,
            _bmobNameIdSet.Count,
            _diagMobHuntRankNameIds);
    }

    /// <summary>
    /// Picks a row's hunt rank by reflection. Each non-null property value is checked as a raw
    /// value, by its RowId, and through its Value or ValueNullable reference's RowId and strings.
    /// The property name goes along to the id checks. Hits accumulate and the highest wins, S over
    /// A over B, with null when nothing hit. A null row throws at GetType.
    /// </summary>
    private static HuntRank? TryResolveRank<T>(T row)
    {
        var hasB = false;
        var hasA = false;
        var hasS = false;

        foreach (var prop in row!.GetType().GetProperties())
        {
            var value = prop.GetValue(row);
            if (value is null)
            {
                continue;
            }

            MarkRankHits(value, prop.Name, ref hasB, ref hasA, ref hasS);
            MarkRankById(TryGetIntegralProperty(value, "RowId"), prop.Name, ref hasB, ref hasA, ref hasS);

            // ValueNullable is tried first; Value is used when that is missing or null.
            var resolved = TryGetPropertyValue(value, "ValueNullable") ?? TryGetPropertyValue(value, "Value");
            if (resolved is not null)
            {
                MarkRankById(TryGetIntegralProperty(resolved, "RowId"), prop.Name, ref hasB, ref hasA, ref hasS);
                foreach (var resolvedText in ExtractStrings(resolved))
                {
                    MarkRankByText(resolvedText, ref hasB, ref hasA, ref hasS);
                }
            }
        }

        if (hasS)
        {
            return HuntRank.S;
        }

        if (hasA)
        {
            return HuntRank.A;
        }

        if (hasB)
        {
            return HuntRank.B;
        }

        return null;
    }

    /// <summary>
    /// Scrapes the configured hunt site. The index page yields the main script's file name, and
    /// that script holds one entry per hunt with an id, a localized name block and a rank; SS
    /// entries join the S set. S name ids are also taken from filter keys, then names are mapped to
    /// BNpcName ids for all three ranks. Any exception logs a warning and returns false, keeping
    /// whatever was already added.
    /// </summary>
    private bool TryLoadHuntCandidatesFromFaloop()
    {
        try
        {
            // The ?? fallbacks only matter when the sets were not created beforehand by
            // EnsureSmobCandidatesLoaded.
            var sNames = _smobNameSet ?? (_smobNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            var aNames = _amobNameSet ?? (_amobNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            var bNames = _bmobNameSet ?? (_bmobNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            var sNameIds = _smobNameIdSet ?? (_smobNameIdSet = []);

            // Both requests run synchronously on the calling thread, each limited to 20 seconds.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var baseUrl = _getConfig().HuntNameSourceBaseUrl;
            var indexHtml = client.GetStringAsync(baseUrl).GetAwaiter().GetResult();
            var mainScriptMatch = System.Text.RegularExpressions.Regex.Match(
                indexHtml,
                "<script src=\"(?<src>main\\.[^\"]+\\.js)\" type=\"module\"></script>");
            if (!mainScriptMatch.Success)
            {
                _pluginLog.Warning("Faloop parse failed: main script path not found.");
                return false;
            }

            // The script path is appended as-is: a base ending in a slash plus main.ab12.js gives
            // a sibling path, while a base without one joins the two names directly.
            var mainUrl = baseUrl + mainScriptMatch.Groups["src"].Value;
            var mainContent = client.GetStringAsync(mainUrl).GetAwaiter().GetResult();

            // The name block cannot contain nested braces, and ranks other than SS, S, A or B
            // never match.
            var huntNamePattern = "id:\"(?<id>[^\"]+)\",name:\\{(?<name>[^{}]*)\\},rank:\"(?<rank>SS|S|A|B)\"";
            var huntMatches = System.Text.RegularExpressions.Regex.Matches(mainContent, huntNamePattern);
            if (huntMatches.Count == 0)
            {
                _pluginLog.Warning("Faloop parse failed: no hunt name entries matched.");
                return false;
            }

            var sCount = 0;
            var ssCount = 0;
            var aCount = 0;
            var bCount = 0;
            var unique = new HashSet<string>(StringComparer.Ordinal);
            foreach (System.Text.RegularExpressions.Match m in huntMatches)
            {
                var id = m.Groups["id"].Value;
                // Entries are deduplicated by id, so a repeated id keeps only its first rank and
                // names.
                if (string.IsNullOrWhiteSpace(id) || !unique.Add(id))
                {
                    continue;
                }

                var rank = m.Groups["rank"].Value;
                // Anything that is not S, SS or A lands in B, which the pattern's rank group
                // already limits to B.
                var target = rank == "S" || rank == "SS" ? sNames : rank == "A" ? aNames : bNames;
                var nameBlock = m.Groups["name"].Value;
                var ja = DecodeJsEscaped(ExtractLocaleName(nameBlock, "ja"));
                var en = DecodeJsEscaped(ExtractLocaleName(nameBlock, "en"));
                var fr = DecodeJsEscaped(ExtractLocaleName(nameBlock, "fr"));
                var de = DecodeJsEscaped(ExtractLocaleName(nameBlock, "de"));

                // Blank locales are skipped; all four language names go into one case-insensitive
                // set per rank.
                foreach (var value in new[] { ja, en, fr, de })
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        target.Add(value);
                    }
                }

                if (rank == "S")
                {
                    sCount++;
                }
                else if (rank == "SS")
                {
                    ssCount++;
                }
                else if (rank == "A")
                {
                    aCount++;
                }
                else if (rank == "B")
                {
                    bCount++;
                }
            }

            // Numeric ids from filter keys are taken as S name ids. Values below 100 are ignored,
            // and each newly added id also contributes its sheet name to the S names.
            var huntIdMatches = System.Text.RegularExpressions.Regex.Matches(mainContent, "sRanks\\.filters\\.mob\\.(?<id>\\d+)");
            foreach (System.Text.RegularExpressions.Match match in huntIdMatches)
            {
                if (!uint.TryParse(match.Groups["id"].Value, out var nameId) || nameId < 100u)
                {
                    continue;
                }

                if (sNameIds.Add(nameId))
                {
                    TryAddBnpcNameById(nameId, sNames);
                }
            }

            ResolveNameIdsFromBnpcNameSheet(sNames, sNameIds);
            // Each rank's names resolve against the sheet separately; ids found here add to the S
            // ids already scraped.
            ResolveNameIdsFromBnpcNameSheet(aNames, _amobNameIdSet!);
            ResolveNameIdsFromBnpcNameSheet(bNames, _bmobNameIdSet!);

            // The row and rank-row counters both record raw matches, duplicates included; the
            // rank-names counter counts S entries only, without SS.
            _diagMobHuntRows = huntMatches.Count;
            _diagMobHuntRankRows = huntMatches.Count;
            _diagMobHuntRankNames = sCount;
            _diagMobHuntRankNameIds = sNameIds.Count;
            _diagMobHuntFallbackNames = 0;
            _pluginLog.Information(
                "Loaded hunt candidates from Faloop. entries={Entries}, sEntries={SEntries}, aEntries={AEntries}, bEntries={BEntries}, sNames={SNames}, aNames={ANames}, bNames={BNames}",
                unique.Count,
                sCount + ssCount,
                aCount,
                bCount,
                sNames.Count,
                aNames.Count,
                bNames.Count);
            return true;
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Failed to load hunt candidates from Faloop.");
            return false;
        }
    }

    private static string DecodeJsEscaped(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            return System.Text.RegularExpressions.Regex.Unescape(value)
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
    /// Pulls one locale's quoted value from a name block; the pattern steps over backslash escapes,
    /// so an escaped quote does not end the value. The locale key is not anchored, so the first
    /// occurrence anywhere in the block is taken, and a missing locale gives an empty string.
    /// </summary>
    private static string ExtractLocaleName(string nameBlock, string locale)
    {
        if (string.IsNullOrWhiteSpace(nameBlock))
        {
            return string.Empty;
        }

        var match = System.Text.RegularExpressions.Regex.Match(
            nameBlock,
            locale + ":\"(?<v>(?:\\\\.|[^\"\\\\])*)\"");
        if (!match.Success)
        {
            return string.Empty;
        }

        return match.Groups["v"].Value;
    }

    /// <summary>
    /// Adds the sheet's singular name for one row id; a missing sheet, a blank name or any
    /// exception adds nothing.
    /// </summary>
    private void TryAddBnpcNameById(uint nameId, HashSet<string> target)
    {
        try
        {
            var sheet = _dataManager.GetExcelSheet<BNpcName>();
            if (sheet is null)
            {
                return;
            }

            var row = sheet.GetRow(nameId);
            var singular = row.Singular.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(singular))
            {
                target.Add(singular);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Maps each name to a BNpcName row id through a case-insensitive index of every row's singular
    /// name. A name on exactly one row adds that id. A name on two or more rows counts as ambiguous
    /// and adds nothing, so a name shared by rows 10 and 20 adds neither. Names absent from the
    /// sheet are ignored, and the index is rebuilt on each call.
    /// </summary>
    private void ResolveNameIdsFromBnpcNameSheet(HashSet<string> names, HashSet<uint> targetNameIds)
    {
        if (names.Count == 0)
        {
            return;
        }

        try
        {
            var sheet = _dataManager.GetExcelSheet<BNpcName>();
            if (sheet is null)
            {
                return;
            }

            var map = new Dictionary<string, List<uint>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in sheet)
            {
                var singular = row.Singular.ToString().Trim();
                if (string.IsNullOrWhiteSpace(singular))
                {
                    continue;
                }

                if (!map.TryGetValue(singular, out var ids))
                {
                    ids = new List<uint>(1);
                    map[singular] = ids;
                }

                ids.Add(row.RowId);
            }

            var added = 0;
            var ambiguous = 0;
            foreach (var name in names)
            {
                if (!map.TryGetValue(name, out var ids) || ids.Count == 0)
                {
                    continue;
                }

                if (ids.Count > 1)
                {
                    ambiguous++;
                    continue;
                }

                if (targetNameIds.Add(ids[0]))
                {
                    added++;
                }
            }

            _pluginLog.Debug(
                "Resolved BNpcName ids from names. names={NameCount}, added={Added}, ambiguous={Ambiguous}, totalIds={TotalIds}",
                names.Count,
                added,
                ambiguous,
                targetNameIds.Count);
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Failed to resolve BNpcName ids from Faloop names.");
        }
    }

    /// <summary>
    /// Numeric values go to MarkRankById with the property name, and every value's text is checked
    /// as well; a uint is reinterpreted, so 4294967295 arrives as -1.
    /// </summary>
    private static void MarkRankHits(object value, string propertyName, ref bool hasB, ref bool hasA, ref bool hasS)
    {
        if (value is byte b)
        {
            MarkRankById(b, propertyName, ref hasB, ref hasA, ref hasS);
        }

        if (value is short s)
        {
            MarkRankById(s, propertyName, ref hasB, ref hasA, ref hasS);
        }

        if (value is int i)
        {
            MarkRankById(i, propertyName, ref hasB, ref hasA, ref hasS);
        }

        if (value is uint u)
        {
            MarkRankById(unchecked((int)u), propertyName, ref hasB, ref hasA, ref hasS);
        }

        MarkRankByText(value.ToString() ?? string.Empty, ref hasB, ref hasA, ref hasS);
    }

    /// <summary>
    /// A plain case-insensitive substring test: Prototype matches through type, and MobRank matches
    /// through Rank.
    /// </summary>
    private static bool IsLikelyRankProperty(string propertyName)
    {
        return propertyName.Contains("Rank", StringComparison.OrdinalIgnoreCase) ||
               propertyName.Contains("Type", StringComparison.OrdinalIgnoreCase) ||
               propertyName.Contains("Class", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike MarkRankHits, this rejects a uint above int.MaxValue instead of wrapping it:
    /// 3000000000 returns false with code -1, and so does any other type.
    /// </summary>
    private static bool TryConvertToRankCode(object value, out int code)
    {
        code = -1;
        if (value is byte b)
        {
            code = b;
            return true;
        }

        if (value is short s)
        {
            code = s;
            return true;
        }

        if (value is int i)
        {
            code = i;
            return true;
        }

        if (value is uint u && u <= int.MaxValue)
        {
            code = unchecked((int)u);
            return true;
        }

        return false;
    }
}
