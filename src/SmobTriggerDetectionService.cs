/*
 * Watches the local game session for conditions that commonly trigger S-rank hunt mob spawns and
 * reports the players who meet them to webhooks. Each throttled Tick scans nearby player objects,
 * keeps per-player state keyed by object id, and checks a fixed set of rules by territory, job,
 * level, Eorzea hour, online status or summoned minion, notifying only when a rule turns from
 * false to true. OnLogMessage covers triggers seen only in the battle log (food buffs, specific
 * actions), and both chat and log are searched for one fixed scout announcement that is sent as a
 * separate highlight. Both paths first require detection to be enabled with a webhook URL and,
 * optionally, that the local player is on their home world. Sends run on background tasks, and
 * per-key timestamps keep repeated sends apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Objects;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

internal sealed class SmobTriggerDetectionService
{
    /// <summary>
    /// Minimum real time between two full player scans; Tick returns early when called more often.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Cooldown passed to QueueNotify for Tick-based rules, so the same rule, territory and player
    /// cannot notify twice within 10 s even if the condition flaps.
    /// </summary>
    private static readonly TimeSpan TransitionCooldown = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Shorter cooldown for log-based triggers, which arrive as single events and have no
    /// per-player edge state.
    /// </summary>
    private static readonly TimeSpan LogTriggerCooldown = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MinionProbeCooldown = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Exact text searched for in chat and log lines; a match queues the scout highlight, and the
    /// same text is reused as the body of the highlight message.
    /// </summary>
    private const string SsRankScoutLogMessage = "特殊なリスキーモブの配下が、偵察活動を開始したようだ……";
    private const string SsRankScoutHighlightUsername = "SS配下";
    /// <summary>
    /// Global cooldown for the scout highlight; it is shared by the chat and log paths, so one
    /// announcement seen through both yields a single send.
    /// </summary>
    private static readonly TimeSpan SsRankScoutHighlightCooldown = TimeSpan.FromSeconds(30);

    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IDataManager _dataManager;
    private readonly DiscordWebhookClient _webhookClient;
    private readonly HighlightNotificationService _highlightNotificationService;
    private readonly PresenceQueryService _presenceQueryService;
    private readonly IPluginLog _pluginLog;
    /// <summary>
    /// Read again on every Tick and log event, so configuration edits take effect without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<ObserverConfiguration> _getConfig;

    /// <summary>
    /// Territory seen on the previous call; a change clears all per-player state, and 0 means not
    /// logged in or reset.
    /// </summary>
    private uint _lastTerritoryId;
    /// <summary>
    /// Starts at MinValue so the very first Tick passes the throttle.
    /// </summary>
    private DateTimeOffset _nextTickAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts at MinValue so the first scout match is never held back; now minus MinValue is far
    /// above 30 s.
    /// </summary>
    private DateTimeOffset _lastSsRankScoutHighlightAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Last send time per cooldown key built in QueueNotify; keys are compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastNotifiedAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last minion debug probe time per "territoryId:objectId" key, used only when debug logging is
    /// on.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastMinionProbeAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-player edge-detection state keyed by GameObjectId; emptied on logout, territory change
    /// or home-world suppression, and pruned of ids not seen in a scan.
    /// </summary>
    private readonly Dictionary<ulong, TriggerObservationState> _observedPlayers = [];

    /// <summary>
    /// Stores the injected services; nothing is read from them until Tick or a message handler
    /// runs.
    /// </summary>
    public SmobTriggerDetectionService(
        IClientState clientState,
        IObjectTable objectTable,
        IDataManager dataManager,
        DiscordWebhookClient webhookClient,
        HighlightNotificationService highlightNotificationService,
        PresenceQueryService presenceQueryService,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfig)
    {
        _clientState = clientState;
        _objectTable = objectTable;
        _dataManager = dataManager;
        _webhookClient = webhookClient;
        _highlightNotificationService = highlightNotificationService;
        _presenceQueryService = presenceQueryService;
        _pluginLog = pluginLog;
        _getConfig = getConfig;
    }

    /// <summary>
    /// Runs one detection pass. Gates come first (enabled, logged in, territory change, 1 s
    /// throttle, home-world guard), then shared context for the pass is computed once, and every
    /// visible non-local player is checked against all rules before unseen players are pruned.
    /// </summary>
    public void Tick()
    {
        var config = _getConfig();
        // With detection off or no trigger webhook, state is left untouched rather than cleared.
        if (!config.EnableSmobTriggerDetection || string.IsNullOrWhiteSpace(config.SmobTriggerWebhookUrl))
        {
            return;
        }

        // While logged out or without a territory, all state is dropped and _lastTerritoryId
        // reset, so the next valid territory counts as a change.
        if (!_clientState.IsLoggedIn || _objectTable.LocalPlayer == null || _clientState.TerritoryType == 0)
        {
            _observedPlayers.Clear();
            _lastTerritoryId = 0;
            return;
        }

        var territoryId = _clientState.TerritoryType;
        // Runs before the throttle, so a zone change clears state on the very next call even
        // between scans; rules already active in the old zone cannot hide a fresh match in the new
        // one.
        if (_lastTerritoryId != territoryId)
        {
            _observedPlayers.Clear();
            _lastTerritoryId = territoryId;
        }

        var now = DateTimeOffset.UtcNow;
        if (now < _nextTickAt)
        {
            return;
        }

        // The next slot is set from the start of this pass, so scans are at least TickInterval
        // apart however long the loop takes.
        _nextTickAt = now.Add(TickInterval);

        var territoryName = ResolveTerritoryName(territoryId);
        var territoryNameWithInstance = GameDataNameResolver.AppendInstanceSuffix(territoryName, _clientState.Instance);
        var currentWorldName = ResolvePlayerCurrentWorldName(_objectTable.LocalPlayer, fallbackUnknown: false);
        // Clearing state here means that when the player returns home, conditions already true are
        // seen as new transitions and notified.
        if (ShouldSuppressByHomeWorldOnly(config, _objectTable.LocalPlayer, currentWorldName, "tick"))
        {
            _observedPlayers.Clear();
            return;
        }

        // Parsed on every pass so whitelist edits apply immediately; whitelisted players' hits are
        // routed to the debug webhook instead of the main one.
        var whitelist = TrackedCharacterParser.Parse(config.SmobTriggerWhitelistCharacters);
        var eorzeaHour = GetEorzeaHour(now);
        var seenObjectIds = new HashSet<ulong>();
        // Repop readiness comes from a cached presence query for this world and area including the
        // instance suffix; together with the spawn check below it forms the gate that every rule
        // ANDs in.
        var repopReady = _presenceQueryService.IsSmobAreaReadyCached(currentWorldName, territoryNameWithInstance);
        // If a trigger S-rank mob is already present in the area, triggering is pointless, so
        // every rule is disabled for this pass via effectiveAllowTrigger.
        var triggerSmobSpawned = SmobTriggerSpawnDetector.TryFindSpawnedTriggerSmobInCurrentArea(
            _clientState,
            _objectTable,
            territoryId,
            out var spawnedSmobName);
        if (config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "S-mob trigger gate. source=\"tick\", world=\"{World}\", area=\"{Area}\", repopReady={RepopReady}, spawned={Spawned}, spawnedName=\"{SpawnedName}\", effectiveAllow={Allow}",
                currentWorldName,
                territoryNameWithInstance,
                repopReady,
                triggerSmobSpawned,
                spawnedSmobName,
                repopReady && !triggerSmobSpawned);
        }

        foreach (var obj in _objectTable.PlayerObjects)
        {
            // Skips non-player objects, unnamed ones and id 0; id 0 would collide in
            // _observedPlayers and seenObjectIds.
            if (obj is not IPlayerCharacter pc || string.IsNullOrWhiteSpace(pc.Name.TextValue) || pc.GameObjectId == 0)
            {
                continue;
            }

            // Recorded before the local-player skip, so every valid player object, the local one
            // included, counts as seen for pruning.
            seenObjectIds.Add(pc.GameObjectId);

            // Local player check by reference or object id; IsLocalPlayer below repeats it by name
            // and world.
            if (ReferenceEquals(pc, _objectTable.LocalPlayer) || pc.GameObjectId == _objectTable.LocalPlayer.GameObjectId)
            {
                continue;
            }

            var playerName = pc.Name.TextValue.Trim();
            // fallbackUnknown true makes an unresolved world read as "???" rather than blank, so
            // in this loop the blank-world branches of the whitelist and IsLocalPlayer checks do
            // not apply.
            var playerWorld = ResolvePlayerHomeWorldName(pc, fallbackUnknown: true);
            var normalizedNameKey = TrackedCharacterParser.Normalize(playerName);
            var normalizedWorldNameKey = TrackedCharacterParser.Normalize(playerName + "@" + playerWorld);
            // Whitelisted when the bare name is listed, when "name@world" is listed, or, with a
            // blank world, when any entry starts with "name@".
            var whitelisted = whitelist.Contains(normalizedNameKey)
                              || (!string.IsNullOrWhiteSpace(playerWorld) && whitelist.Contains(normalizedWorldNameKey))
                              || (string.IsNullOrWhiteSpace(playerWorld) && whitelist.Any(x => x.StartsWith(normalizedNameKey + "@", StringComparison.Ordinal)));
            if (IsLocalPlayer(playerName, playerWorld))
            {
                continue;
            }

            var state = GetOrCreateState(pc.GameObjectId);
            var jobName = ResolveJobName(pc);
            var playerLevel = ResolvePlayerLevel(pc);
            var onlineStatus = ResolveOnlineStatusText(pc);
            var currentMinionName = ResolveCurrentMinionName(pc);
            // Edge detection against the status stored on the previous scan: for example stored ""
            // and now "InDuty" gives true once; on the next scan both are InDuty, the result is
            // false and the rule resets.
            var enteredDuty = !IsInDutyStatus(state.OnlineStatus) && IsInDutyStatus(onlineStatus);
            // Same value for every player in this pass; kept per iteration so each rule call below
            // shows the full gate.
            var effectiveAllowTrigger = repopReady && !triggerSmobSpawned;

            // Debug-only dump of how the minion reference resolves, limited to territories that
            // have minion rules and throttled per player.
            if (config.EnableDebugLog && IsMinionProbeTerritory(territoryName))
            {
                MaybeLogMinionProbe(pc, playerName, playerWorld, territoryId, territoryName, currentMinionName, now);
            }

            // Extra debug line for the Yanxia minion rule, showing the resolved minion and whether
            // the Eorzea hour counts as night.
            if (config.EnableDebugLog && IsTerritoryMatch(territoryName, "ヤンサ", "Yanxia"))
            {
                _pluginLog.Debug(
                    "Gamma trigger probe. player=\"{Player}\", territory=\"{Territory}\", minion=\"{Minion}\", eorzeaHour={EorzeaHour}, isNight={IsNight}",
                    string.IsNullOrWhiteSpace(playerWorld) ? playerName : playerName + "@" + playerWorld,
                    territoryName,
                    string.IsNullOrWhiteSpace(currentMinionName) ? "<none>" : currentMinionName,
                    eorzeaHour,
                    IsEorzeaNight(eorzeaHour));
            }

            // Each rule passes its own condition as isMatch; EvaluateRule notifies only on a
            // false-to-true change for this player. Territory names are matched in both Japanese
            // and English, and HP 1 requires MaxHp above 1, so a 1-HP maximum never matches.
            EvaluateRule(state, "safat_hp1", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "クルザス中央高地", "Coerthas Central Highlands") && pc.CurrentHp == 1 && pc.MaxHp > 1, "サファト", "HP1", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            // Matches when HP is 0 or the character is flagged dead; both cases map to the same
            // rule id, so they notify once together.
            EvaluateRule(state, "chernobog_death", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "外地ラノシア", "Outer La Noscea") && (pc.CurrentHp == 0 || pc.IsDead), "チェルノボーグ", "死亡", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            // Uses enteredDuty, so players already in duty when first observed do not match; the
            // stored status starts empty.
            EvaluateRule(state, "wulgaru_induty", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "黒衣森：東部森林", "East Shroud") && enteredDuty, "ウルガル", "コンテンツ中", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "lampalagua_induty", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "東ザナラーン", "Eastern Thanalan") && enteredDuty, "バルウール", "コンテンツ中", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            // Level thresholds use >=, so level 50 exactly qualifies; ResolvePlayerLevel returns 0
            // on failure, so such players never pass.
            EvaluateRule(state, "zona_seeker_fisher", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "西ザナラーン", "Western Thanalan") && IsJob(jobName, "Fisher", "FSH", "漁師") && playerLevel >= 50, "ゾーナ・シーカー", "漁師 Lv50+", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "theda_fisher", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "黒衣森：北部森林", "North Shroud") && IsJob(jobName, "Fisher", "FSH", "漁師") && playerLevel >= 50, "サウザンドキャスト・セダ", "漁師 Lv50+", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "tarchia_blu", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "アム・アレーン", "Amh Araeng") && IsJob(jobName, "Blue Mage", "BLU", "青魔導士", "青魔道士"), "タルキア", "青魔導士", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "weather_reporter_blu", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "リビング・メモリー", "Living Memory") && IsJob(jobName, "Blue Mage", "BLU", "青魔導士", "青魔道士"), "ウェザーリポーター", "青魔導士", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "atticus_cul", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "ヘリテージファウンド", "Heritage Found") && IsJob(jobName, "Culinarian", "CUL", "調理師"), "先駆けのアティカス", "調理師", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "forgiven_pedantry_btn", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "コルシア島", "Kholusia") && IsJob(jobName, "Botanist", "BTN", "園芸師") && playerLevel >= 70, "フォーギヴン・ペダントリー", "園芸師 Lv70+", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            // Hour windows are half-open: 7 <= hour < 11 accepts Eorzea hours 7, 8, 9 and 10 and
            // rejects 11.
            EvaluateRule(state, "bonnacon_btn", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "西ラノシア", "Western La Noscea") && IsJob(jobName, "Botanist", "BTN", "園芸師") && playerLevel >= 50 && eorzeaHour >= 7 && eorzeaHour < 11, "ボナコン", "園芸師 Lv50+ + ラノシアリーキ時間帯", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "croque_mitaine_min", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "中央ラノシア", "Middle La Noscea") && IsJob(jobName, "Miner", "MIN", "採掘師") && playerLevel >= 50 && eorzeaHour >= 18 && eorzeaHour < 22, "クロック・ミテーヌ", "採掘師 Lv50+", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            // Two rules share this candidate with different rule ids and hour windows (1–3 for
            // Miner, 3–5 for Botanist), so each job's transition is tracked and cooled down on its
            // own.
            EvaluateRule(state, "gandarewa_min", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "ドラヴァニア雲海", "The Churning Mists") && IsJob(jobName, "Miner", "MIN", "採掘師") && playerLevel >= 60 && eorzeaHour >= 1 && eorzeaHour < 4, "ガンダルヴァ", "採掘師 Lv60+ + 皇金鉱時間帯", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "gandarewa_btn", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "ドラヴァニア雲海", "The Churning Mists") && IsJob(jobName, "Botanist", "BTN", "園芸師") && playerLevel >= 60 && eorzeaHour >= 3 && eorzeaHour < 6, "ガンダルヴァ", "園芸師 Lv60+ + アストラルフラワー時間帯", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            // Chocobo porter use is read from the online status text, not from job or position.
            EvaluateRule(state, "bone_crawler_porter", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "ギラバニア山岳地帯", "The Peaks") && IsUsingChocoboPorter(onlineStatus), "ボーンクローラー", "チョコボポーター", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            // Minion rules compare canonicalized names, so either the English or the Japanese form
            // of the summoned minion matches.
            EvaluateRule(state, "kaiser_behemoth_minion", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "クルザス西部高地", "Coerthas Western Highlands") && IsMinion(currentMinionName, "Royal Baby Behemoth", "ロイヤルベビーモス"), "カイザーベヒーモス", "ロイヤルベビーモス", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "gamma_minion", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "ヤンサ", "Yanxia") && IsMinion(currentMinionName, "Toy Alexander", "ミニアレキサンダー"), "ガンマ", "ミニアレキサンダー", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "aglaope_minion", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "イル・メグ", "Il Mheg") && IsMinion(currentMinionName, "Scarlet Peacock", "朱孔雀"), "アグラオペ", "朱孔雀", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "burfurlur_minion", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "ラヴィリンソス", "Labyrinthos") && IsMinion(currentMinionName, "Little Troll", "リトルトロル"), "ブーフールー", "リトルトロル", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "ihnuxokiy_minion", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "コザマル・カ", "Kozama'uka", "Kozamauka") && IsMinion(currentMinionName, "Morpho", "モルフォ"), "イヌショキー", "モルフォ", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);
            EvaluateRule(state, "narrow_rift_minion", effectiveAllowTrigger && IsTerritoryMatch(territoryName, "ウルティマ・トゥーレ", "Ultima Thule") && IsMinion(currentMinionName, "Petit Ea", "プチイーア"), "ナロー＝リフト", "プチイーア", playerName, playerWorld, currentWorldName, territoryName, territoryId, now, config, whitelisted);

            // Stored after all rules run, so enteredDuty on the next scan compares with this
            // scan's status.
            state.OnlineStatus = onlineStatus;
        }

        // Drops state for players not seen this pass, so a player who leaves and returns is
        // treated as new.
        PruneMissingStates(seenObjectIds);
    }

    /// <summary>
    /// Chat only feeds the scout highlight check; the other chat parameters are unused and nothing
    /// is marked handled.
    /// </summary>
    public void OnChatMessage(
        XivChatType type,
        int timestamp,
        ref SeString sender,
        ref SeString message,
        ref bool isHandled)
    {
        TrySendSsRankScoutHighlight(message.TextValue ?? string.Empty, "chat");
    }

    public void OnLogMessage(Dalamud.Game.Chat.ILogMessage message)
    {
        // Runs before every configuration and login gate, so the scout highlight is sent even with
        // trigger detection disabled.
        TrySendSsRankScoutHighlight(message, "log");

        var config = _getConfig();
        if (!config.EnableSmobTriggerDetection || string.IsNullOrWhiteSpace(config.SmobTriggerWebhookUrl))
        {
            return;
        }

        if (!_clientState.IsLoggedIn || _clientState.TerritoryType == 0 || _objectTable.LocalPlayer == null)
        {
            return;
        }

        var territoryId = _clientState.TerritoryType;
        var territoryName = ResolveTerritoryName(territoryId);
        var territoryNameWithInstance = GameDataNameResolver.AppendInstanceSuffix(territoryName, _clientState.Instance);
        var whitelist = TrackedCharacterParser.Parse(config.SmobTriggerWhitelistCharacters);
        var currentWorldName = ResolvePlayerCurrentWorldName(_objectTable.LocalPlayer, fallbackUnknown: false);
        if (ShouldSuppressByHomeWorldOnly(config, _objectTable.LocalPlayer, currentWorldName, "log"))
        {
            return;
        }

        // Same repop-ready and already-spawned gate as in Tick, recomputed per log event because
        // events arrive outside the tick schedule.
        var repopReady = _presenceQueryService.IsSmobAreaReadyCached(currentWorldName, territoryNameWithInstance);
        var triggerSmobSpawned = SmobTriggerSpawnDetector.TryFindSpawnedTriggerSmobInCurrentArea(
            _clientState,
            _objectTable,
            territoryId,
            out var spawnedSmobName);
        var effectiveAllowTrigger = repopReady && !triggerSmobSpawned;
        if (config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "S-mob trigger gate. source=\"log\", world=\"{World}\", area=\"{Area}\", repopReady={RepopReady}, spawned={Spawned}, spawnedName=\"{SpawnedName}\", effectiveAllow={Allow}",
                currentWorldName,
                territoryNameWithInstance,
                repopReady,
                triggerSmobSpawned,
                spawnedSmobName,
                effectiveAllowTrigger);
        }

        // In Central Thanalan only the food trigger is checked and the method always returns here,
        // so the action and leve checks below never run in this territory.
        if (IsTerritoryMatch(territoryName, "中央ザナラーン", "Central Thanalan"))
        {
            // A handled food log ends processing; otherwise, with debug on, food-like lines are
            // dumped to help tune keyword matching.
            if (effectiveAllowTrigger && TryHandleBrontesFoodLog(
                    message,
                    whitelist,
                    currentWorldName,
                    territoryName,
                    territoryId,
                    config))
            {
                return;
            }

            if (config.EnableDebugLog && IsPotentialFoodLogMessage(message))
            {
                LogTriggerDiagnostic("food_probe", territoryId, territoryName, message);
            }

            return;
        }

        // The keywords after the label are action names in Japanese and English; see
        // IsActionLogMatch for the second keyword set that must also appear.
        if (effectiveAllowTrigger && IsTerritoryMatch(territoryName, "アム・アレーン", "Amh Araeng") && TryHandleActionLog(
                message,
                whitelist,
                currentWorldName,
                territoryName,
                territoryId,
                config,
                "tarchia_self_destruct_log",
                "タルキア",
                "自爆",
                "自爆",
                "Self-destruct"))
        {
            return;
        }

        if (effectiveAllowTrigger && IsTerritoryMatch(territoryName, "リビング・メモリー", "Living Memory") && TryHandleActionLog(
                message,
                whitelist,
                currentWorldName,
                territoryName,
                territoryId,
                config,
                "weather_reporter_blizzard_log",
                "ウェザーリポーター",
                "猛吹雪",
                "猛吹雪",
                "Snowstorm"))
        {
            return;
        }

        // Leve lines in these two territories are only logged for diagnosis; no notification is
        // sent from them.
        if (config.EnableDebugLog && IsTerritoryMatch(territoryName, "黒衣森：東部森林", "East Shroud", "東ザナラーン", "Eastern Thanalan") && IsPotentialLeveLogMessage(message))
        {
            LogTriggerDiagnostic("leve_probe", territoryId, territoryName, message);
        }
    }

    /// <summary>
    /// Log-message overload: searches every collected string of the message, the debug-formatted
    /// text included, for the scout text.
    /// </summary>
    private void TrySendSsRankScoutHighlight(ILogMessage message, string source)
    {
        if (!ContainsAnyKeyword(CollectLogStrings(message, includeFormattedDebugString: true), SsRankScoutLogMessage))
        {
            return;
        }

        TryQueueSsRankScoutHighlight(source);
    }

    /// <summary>
    /// Plain-text overload used by the chat path; the match is ordinal and case-sensitive.
    /// </summary>
    private void TrySendSsRankScoutHighlight(string text, string source)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.Contains(SsRankScoutLogMessage, StringComparison.Ordinal))
        {
            return;
        }

        TryQueueSsRankScoutHighlight(source);
    }

    /// <summary>
    /// Shared sender for both overloads; the global cooldown is stamped before sending, so a failed
    /// send still blocks the next one for 30 s.
    /// </summary>
    private void TryQueueSsRankScoutHighlight(string source)
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastSsRankScoutHighlightAtUtc < SsRankScoutHighlightCooldown)
        {
            return;
        }

        _lastSsRankScoutHighlightAtUtc = now;
        var message = BuildSsRankScoutHighlightMessage();
        if (_getConfig().EnableDebugLog)
        {
            _pluginLog.Information("SS-rank scout highlight queued. source={Source}, message=\"{Message}\"", source, message);
        }

        // Fire-and-forget so the game thread does not wait on the network; this method neither
        // awaits nor observes the task.
        _ = Task.Run(() => _highlightNotificationService.SendRawAsync(message, SsRankScoutHighlightUsername));
    }

    /// <summary>
    /// Builds "📢 world [area] text"; any lookup failure leaves "Unknown" in place, and a world that
    /// resolves to nothing reads "???" because fallbackUnknown is true.
    /// </summary>
    private string BuildSsRankScoutHighlightMessage()
    {
        var worldName = "Unknown";
        var areaName = "Unknown";
        try
        {
            if (_objectTable.LocalPlayer != null)
            {
                worldName = ResolvePlayerCurrentWorldName(_objectTable.LocalPlayer, fallbackUnknown: true);
            }

            if (_clientState.TerritoryType != 0)
            {
                areaName = AppendInstanceToTerritoryName(ResolveTerritoryName(_clientState.TerritoryType));
            }
        }
        catch
        {
        }

        return $"📢 {worldName} [{areaName}] {SsRankScoutLogMessage}";
    }

    /// <summary>
    /// Returns the existing state for an object id or registers a new one with empty status and no
    /// active rules.
    /// </summary>
    private TriggerObservationState GetOrCreateState(ulong objectId)
    {
        if (_observedPlayers.TryGetValue(objectId, out var state))
        {
            return state;
        }

        state = new TriggerObservationState();
        _observedPlayers[objectId] = state;
        return state;
    }

    /// <summary>
    /// Edge-triggered rule check. A disabled or non-matching rule is removed from the player's
    /// active set; a matching rule notifies only when Add succeeds, meaning it was not active on
    /// the previous scan. Example: HP at 1 on scans 1, 2 and 3 notifies once on scan 1; HP back up
    /// on scan 4 clears it, and HP 1 again on scan 5 notifies again unless the 10 s cooldown is
    /// still running.
    /// </summary>
    private void EvaluateRule(
        TriggerObservationState state,
        string ruleId,
        bool isMatch,
        string candidateName,
        string conditionLabel,
        string playerName,
        string playerWorld,
        string localWorldName,
        string territoryName,
        uint territoryId,
        DateTimeOffset now,
        ObserverConfiguration config,
        bool sendToDebugWebhook)
    {
        // Removing the rule when disabled means re-enabling it while the condition holds counts as
        // a new transition.
        if (!IsTriggerRuleEnabled(config, ruleId))
        {
            state.ActiveRules.Remove(ruleId);
            return;
        }

        if (!isMatch)
        {
            state.ActiveRules.Remove(ruleId);
            return;
        }

        if (!state.ActiveRules.Add(ruleId))
        {
            return;
        }

        if (config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "S-mob trigger matched. ruleId=\"{RuleId}\", candidate=\"{Candidate}\", condition=\"{Condition}\", player=\"{Player}\", localWorld=\"{LocalWorld}\", area=\"{Area}\"",
                ruleId,
                candidateName,
                conditionLabel,
                string.IsNullOrWhiteSpace(playerWorld) ? playerName : playerName + "@" + playerWorld,
                localWorldName,
                territoryName);
        }

        QueueNotify(ruleId, candidateName, conditionLabel, playerName, playerWorld, localWorldName, territoryName, territoryId, now, TransitionCooldown, config, sendToDebugWebhook);
    }

    private void PruneMissingStates(HashSet<ulong> seenObjectIds)
    {
        if (_observedPlayers.Count == 0)
        {
            return;
        }

        foreach (var id in _observedPlayers.Keys.Where(id => !seenObjectIds.Contains(id)).ToArray())
        {
            _observedPlayers.Remove(id);
        }
    }

    /// <summary>
    /// Time-based throttle shared by Tick and log triggers: one send per rule, territory and player
    /// within the given cooldown, then a background send.
    /// </summary>
    private void QueueNotify(
        string ruleId,
        string candidateName,
        string conditionLabel,
        string playerName,
        string playerWorld,
        string localWorldName,
        string territoryName,
        uint territoryId,
        DateTimeOffset now,
        TimeSpan cooldown,
        ObserverConfiguration config,
        bool sendToDebugWebhook = false)
    {
        // Key looks like "ruleId:territoryId:name@world" after normalizing name and world, so the
        // same player hitting the same rule in another territory is throttled separately.
        var cooldownKey = $"{ruleId}:{territoryId}:{TrackedCharacterParser.Normalize(playerName)}@{TrackedCharacterParser.Normalize(playerWorld)}";
        if (_lastNotifiedAt.TryGetValue(cooldownKey, out var lastAt) && now - lastAt < cooldown)
        {
            return;
        }

        // Stamped before the send starts, so failures still count against the cooldown and
        // concurrent events cannot both pass.
        _lastNotifiedAt[cooldownKey] = now;
        _ = Task.Run(() => SendNotificationAsync(candidateName, conditionLabel, playerName, playerWorld, localWorldName, territoryName, config, sendToDebugWebhook));
    }

    /// <summary>
    /// Formats "[header] world [area instance] player condition". Whitelisted hits go only to the
    /// debug webhook and only when debug logging is on and a debug URL is set; otherwise they are
    /// dropped. Other hits go to the trigger webhook and then to the highlight service. Any
    /// exception is logged as a warning, never rethrown.
    /// </summary>
    private async Task SendNotificationAsync(
        string candidateName,
        string conditionLabel,
        string playerName,
        string playerWorld,
        string localWorldName,
        string territoryName,
        ObserverConfiguration config,
        bool sendToDebugWebhook)
    {
        try
        {
            var playerDisplay = string.IsNullOrWhiteSpace(playerWorld) ? playerName : playerName + "@" + playerWorld;
            var territoryNameWithInstance = AppendInstanceToTerritoryName(territoryName);
            // Uses the instance as read at send time, which runs on a background task after the
            // event.
            var message = $"[Sモブトリガー検知] {localWorldName} [{territoryNameWithInstance}] {playerDisplay} {conditionLabel}";

            if (sendToDebugWebhook)
            {
                if (config.EnableDebugLog && !string.IsNullOrWhiteSpace(config.DebugWebhookUrl))
                {
                    await _webhookClient.SendMessageAsync(config.DebugWebhookUrl, message, null, "トリガー検知");
                }
                return;
            }

            await _webhookClient.SendMessageAsync(config.SmobTriggerWebhookUrl, message, null, "トリガー検知");
            // The highlight service gets the bare territory name and the instance separately
            // rather than the combined text used above.
            await _highlightNotificationService.SendAsync("トリガー検知", localWorldName, territoryName, _clientState.Instance, playerDisplay, conditionLabel);
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "S-mob trigger notification failed. candidate={Candidate}, player={Player}", candidateName, playerName);
        }
    }

    /// <summary>
    /// Returns true only when a food notification was queued, which makes OnLogMessage stop. The
    /// player is resolved from the source entity, then the target; the local player is excluded
    /// before the message text is checked.
    /// </summary>
    private bool TryHandleBrontesFoodLog(
        ILogMessage message,
        HashSet<string> whitelist,
        string localWorldName,
        string territoryName,
        uint territoryId,
        ObserverConfiguration config)
    {
        if (!IsTriggerRuleEnabled(config, "brontes_food_log"))
        {
            return false;
        }

        if (!TryResolvePlayerFromLog(message, out var playerName, out var playerWorld))
        {
            return false;
        }

        var whitelisted = IsWhitelisted(playerName, playerWorld, whitelist);
        if (IsLocalPlayer(playerName, playerWorld))
        {
            return false;
        }

        if (!IsFoodBuffApplicationLog(message))
        {
            return false;
        }

        // Passes the whitelist result as sendToDebugWebhook, the same routing as Tick rules, and
        // uses the 3 s log cooldown since log events carry no edge state.
        QueueNotify(
            ruleId: "brontes_food_log",
            candidateName: "ブロンテス",
            conditionLabel: "Well Fed",
            playerName: playerName,
            playerWorld: playerWorld,
            localWorldName: localWorldName,
            territoryName: territoryName,
            territoryId: territoryId,
            now: DateTimeOffset.UtcNow,
            cooldown: LogTriggerCooldown,
            config: config,
            sendToDebugWebhook: whitelisted);

        if (config.EnableDebugLog)
        {
            LogTriggerDiagnostic("food_match", territoryId, territoryName, message);
        }

        return true;
    }

    /// <summary>
    /// Same flow as the food handler, parameterized by rule id, labels and the action keywords to
    /// look for; true means a notification was queued.
    /// </summary>
    private bool TryHandleActionLog(
        ILogMessage message,
        HashSet<string> whitelist,
        string localWorldName,
        string territoryName,
        uint territoryId,
        ObserverConfiguration config,
        string ruleId,
        string candidateName,
        string conditionLabel,
        params string[] actionKeywords)
    {
        if (!IsTriggerRuleEnabled(config, ruleId))
        {
            return false;
        }

        if (!TryResolvePlayerFromLog(message, out var playerName, out var playerWorld))
        {
            return false;
        }

        var whitelisted = IsWhitelisted(playerName, playerWorld, whitelist);
        if (IsLocalPlayer(playerName, playerWorld))
        {
            return false;
        }

        if (!IsActionLogMatch(message, actionKeywords))
        {
            return false;
        }

        QueueNotify(ruleId, candidateName, conditionLabel, playerName, playerWorld, localWorldName, territoryName, territoryId, DateTimeOffset.UtcNow, LogTriggerCooldown, config, whitelisted);
        return true;
    }

    /// <summary>
    /// Falls back to the numeric id as text when the sheet has no name, so territory matching fails
    /// rather than throwing.
    /// </summary>
    private string ResolveTerritoryName(uint territoryId)
    {
        return GameDataNameResolver.ResolveTerritoryName(_dataManager, territoryId, territoryId.ToString());
    }

    /// <summary>
    /// Adds the instance number only when it is above 0: "Name" with instance 2 becomes "Name 2",
    /// with instance 0 stays "Name"; a blank name becomes "Unknown".
    /// </summary>
    private string AppendInstanceToTerritoryName(string territoryName)
    {
        var baseName = string.IsNullOrWhiteSpace(territoryName) ? "Unknown" : territoryName.Trim();
        var instance = _clientState.Instance;
        return instance > 0 ? $"{baseName} {instance}" : baseName;
    }

    /// <summary>
    /// Same three-way rule as the inline check in Tick, for players taken from log entities whose
    /// world may be blank.
    /// </summary>
    private static bool IsWhitelisted(string playerName, string playerWorld, HashSet<string> whitelist)
    {
        var nameKey = TrackedCharacterParser.Normalize(playerName);
        var nameWorldKey = TrackedCharacterParser.Normalize(playerName + "@" + playerWorld);
        if (whitelist.Contains(nameKey))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(playerWorld) && whitelist.Contains(nameWorldKey))
        {
            return true;
        }

        // Example: whitelist holds the normalized form of "Alice@SomeWorld" and the log entity had
        // no world, so the prefix "alice@" form matches and the player counts as whitelisted.
        return string.IsNullOrWhiteSpace(playerWorld) && whitelist.Any(x => x.StartsWith(nameKey + "@", StringComparison.Ordinal));
    }

    /// <summary>
    /// The disabled-id CSV is parsed on every call, so any rule id not listed is enabled.
    /// </summary>
    private static bool IsTriggerRuleEnabled(ObserverConfiguration config, string ruleId)
    {
        return !SmobTriggerRuleCatalog.ParseDisabledRuleIds(config.SmobTriggerDisabledRuleIdsCsv).Contains(ruleId);
    }

    /// <summary>
    /// Returns true when notifications must be suppressed: only with home-world-only on, and then
    /// when either world is unknown or the normalized current and home worlds differ.
    /// </summary>
    private bool ShouldSuppressByHomeWorldOnly(
        ObserverConfiguration config,
        IPlayerCharacter localPlayer,
        string currentWorldName,
        string source)
    {
        if (!config.SmobTriggerHomeWorldOnly)
        {
            return false;
        }

        var homeWorldName = ResolvePlayerHomeWorldName(localPlayer, fallbackUnknown: false);
        if (string.IsNullOrWhiteSpace(currentWorldName) || string.IsNullOrWhiteSpace(homeWorldName))
        {
            if (config.EnableDebugLog)
            {
                _pluginLog.Debug(
                    "S-mob trigger skipped by home-world guard. source=\"{Source}\", currentWorld=\"{CurrentWorld}\", homeWorld=\"{HomeWorld}\", reason=\"world_unknown\"",
                    source,
                    currentWorldName,
                    homeWorldName);
            }

            // If we cannot resolve current/home world safely, avoid emitting S-mob triggers.
            return true;
        }

        // Worlds are compared after normalization with ordinal equality.
        var isAway = !string.Equals(
            TrackedCharacterParser.Normalize(currentWorldName),
            TrackedCharacterParser.Normalize(homeWorldName),
            StringComparison.Ordinal);
        if (isAway && config.EnableDebugLog)
        {
            _pluginLog.Debug(
                "S-mob trigger skipped by home-world guard. source=\"{Source}\", currentWorld=\"{CurrentWorld}\", homeWorld=\"{HomeWorld}\"",
                source,
                currentWorldName,
                homeWorldName);
        }

        return isAway;
    }

    /// <summary>
    /// Matches by normalized name first; with a known world it also requires that world to equal
    /// the local player's home world, not the world they are currently on.
    /// </summary>
    private bool IsLocalPlayer(string playerName, string playerWorld)
    {
        var local = _objectTable.LocalPlayer;
        if (local == null)
        {
            return false;
        }

        var localName = local.Name.TextValue?.Trim() ?? string.Empty;
        var localHomeWorld = ResolvePlayerHomeWorldName(local, fallbackUnknown: false);
        var normalizedPlayerName = TrackedCharacterParser.Normalize(playerName);
        var normalizedLocalName = TrackedCharacterParser.Normalize(localName);
        if (!string.Equals(normalizedPlayerName, normalizedLocalName, StringComparison.Ordinal))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(playerWorld))
        {
            // Name-only match is acceptable when world is unavailable for some handlers.
            return true;
        }

        return string.Equals(
            TrackedCharacterParser.Normalize(playerWorld),
            TrackedCharacterParser.Normalize(localHomeWorld),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Name of the home world sheet row, trimmed; any failure or blank gives "???" or empty
    /// depending on fallbackUnknown.
    /// </summary>
    private static string ResolvePlayerHomeWorldName(IPlayerCharacter player, bool fallbackUnknown)
    {
        try
        {
            var name = player.HomeWorld.ValueNullable?.Name.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }
        catch
        {
        }

        return fallbackUnknown ? "???" : string.Empty;
    }

    /// <summary>
    /// Same as above for the world the player is currently on.
    /// </summary>
    private static string ResolvePlayerCurrentWorldName(IPlayerCharacter player, bool fallbackUnknown)
    {
        try
        {
            var currentWorldName = player.CurrentWorld.ValueNullable?.Name.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(currentWorldName))
            {
                return currentWorldName;
            }
        }
        catch
        {
        }

        return fallbackUnknown ? "???" : string.Empty;
    }

    /// <summary>
    /// One Eorzea hour is 175 real seconds; Unix seconds divided by 175 counts elapsed Eorzea hours
    /// and modulo 24 gives the hour. Example: 4375 s gives 25 hours, so hour 1.
    /// </summary>
    private static int GetEorzeaHour(DateTimeOffset now)
    {
        var eorzeaHours = now.ToUnixTimeSeconds() / 175;
        return (int)(eorzeaHours % 24);
    }

    private static bool IsEorzeaNight(int eorzeaHour)
    {
        // Night is hours 17 through 23 and 0 through 7.
        return eorzeaHour is >= 17 or < 8;
    }

    /// <summary>
    /// Lists the territories that have minion rules in Tick, so the minion probe only logs where it
    /// can matter.
    /// </summary>
    private static bool IsMinionProbeTerritory(string territoryName)
    {
        return IsTerritoryMatch(territoryName, "クルザス西部高地", "Coerthas Western Highlands", "ヤンサ", "Yanxia", "イル・メグ", "Il Mheg", "ラヴィリンソス", "Labyrinthos", "コザマル・カ", "Kozama'uka", "Kozamauka", "ウルティマ・トゥーレ", "Ultima Thule");
    }

    /// <summary>
    /// True when the normalized territory name equals any normalized candidate; names are not
    /// partially matched.
    /// </summary>
    private static bool IsTerritoryMatch(string territoryName, params string[] candidates)
    {
        var normalized = TrackedCharacterParser.Normalize(territoryName);
        return candidates.Any(candidate => string.Equals(normalized, TrackedCharacterParser.Normalize(candidate), StringComparison.Ordinal));
    }

    /// <summary>
    /// Generic normalized-equality check that also serves the online status tests below; a blank
    /// input never matches.
    /// </summary>
    private static bool IsJob(string jobName, params string[] candidates)
    {
        if (string.IsNullOrWhiteSpace(jobName))
        {
            return false;
        }

        var normalized = TrackedCharacterParser.Normalize(jobName);
        return candidates.Any(candidate => string.Equals(normalized, TrackedCharacterParser.Normalize(candidate), StringComparison.Ordinal));
    }

    /// <summary>
    /// Both sides are canonicalized before normalizing, so the Japanese and English names of a
    /// known minion compare equal.
    /// </summary>
    private static bool IsMinion(string minionName, params string[] candidates)
    {
        if (string.IsNullOrWhiteSpace(minionName))
        {
            return false;
        }

        var normalized = TrackedCharacterParser.Normalize(CanonicalizeMinionName(minionName));
        return candidates.Any(candidate => string.Equals(normalized, TrackedCharacterParser.Normalize(CanonicalizeMinionName(candidate)), StringComparison.Ordinal));
    }

    /// <summary>
    /// Maps normalized English or Japanese names of the six rule minions to one English form; any
    /// other name is returned unchanged. The switch keys must be written exactly as Normalize
    /// produces them or the mapping never hits.
    /// </summary>
    private static string CanonicalizeMinionName(string name)
    {
        return TrackedCharacterParser.Normalize(name) switch
        {
            "royalbabybehemoth" => "Royal Baby Behemoth",
            "ロイヤルベビーモス" => "Royal Baby Behemoth",
            "toyalexander" => "Toy Alexander",
            "ミニアレキサンダー" => "Toy Alexander",
            "scarletpeacock" => "Scarlet Peacock",
            "朱孔雀" => "Scarlet Peacock",
            "littletroll" => "Little Troll",
            "リトルトロル" => "Little Troll",
            "morpho" => "Morpho",
            "モルフォ" => "Morpho",
            "petitea" => "Petit Ea",
            "プチイーア" => "Petit Ea",
            _ => name
        };
    }

    private static bool IsUsingChocoboPorter(string onlineStatus)
    {
        return IsJob(onlineStatus, "UsingAChocoboPorter", "チョコボポーター移動中");
    }

    private static bool IsInDutyStatus(string onlineStatus)
    {
        return IsJob(onlineStatus, "InDuty", "コンテンツ中");
    }

    /// <summary>
    /// Source entity wins; the target is used only when the source is missing, not a player or
    /// unnamed.
    /// </summary>
    private static bool TryResolvePlayerFromLog(ILogMessage message, out string playerName, out string playerWorld)
    {
        if (TryGetLogPlayer(message.SourceEntity, out playerName, out playerWorld))
        {
            return true;
        }

        return TryGetLogPlayer(message.TargetEntity, out playerName, out playerWorld);
    }

    /// <summary>
    /// Outputs are always set, empty on failure; success needs a player entity with a non-blank
    /// name, while the world may stay blank.
    /// </summary>
    private static bool TryGetLogPlayer(ILogMessageEntity? entity, out string playerName, out string playerWorld)
    {
        playerName = string.Empty;
        playerWorld = string.Empty;

        if (entity == null || !entity.IsPlayer)
        {
            return false;
        }

        playerName = entity.Name.ToString()?.Trim() ?? string.Empty;
        playerWorld = ResolveLogEntityWorldName(entity);
        return !string.IsNullOrWhiteSpace(playerName);
    }

    /// <summary>
    /// Reads HomeWorld and its Name by reflection, so entity types without those properties give an
    /// empty world instead of failing.
    /// </summary>
    private static string ResolveLogEntityWorldName(ILogMessageEntity entity)
    {
        try
        {
            var homeWorld = entity.GetType().GetProperty("HomeWorld")?.GetValue(entity);
            return homeWorld?.GetType().GetProperty("Name")?.GetValue(homeWorld)?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Needs a food word and an application word, each of which may occur in any collected string,
    /// not necessarily the same one.
    /// </summary>
    private bool IsFoodBuffApplicationLog(ILogMessage message)
    {
        var values = CollectLogStrings(message, includeFormattedDebugString: true);
        return ContainsAnyKeyword(values, "Well Fed", "food", "meal", "eat", "ate")
            && ContainsAnyKeyword(values, "gain", "gains", "gained", "effect", "uses", "use");
    }

    private bool IsPotentialFoodLogMessage(ILogMessage message)
    {
        return ContainsAnyKeyword(CollectLogStrings(message, includeFormattedDebugString: true), "Well Fed", "food", "meal", "eat", "ate");
    }

    private bool IsPotentialLeveLogMessage(ILogMessage message)
    {
        return ContainsAnyKeyword(CollectLogStrings(message, includeFormattedDebugString: true), "leve", "levequest", "guildleve", "leveallowance");
    }

    /// <summary>
    /// Needs one of the given action names plus a use or cast verb somewhere in the collected
    /// strings.
    /// </summary>
    private bool IsActionLogMatch(ILogMessage message, params string[] actionKeywords)
    {
        var values = CollectLogStrings(message, includeFormattedDebugString: true);
        return ContainsAnyKeyword(values, actionKeywords)
            && ContainsAnyKeyword(values, "cast", "casts", "casting", "use", "uses", "used", "execute", "executes", "executed");
    }

    /// <summary>
    /// Gathers all searchable text in a fixed order: game data sheet text, source name, target
    /// name, each string parameter, and optionally the debug-formatted line. Blank values are
    /// skipped, and a failing parameter is skipped without stopping the loop.
    /// </summary>
    private IReadOnlyList<string> CollectLogStrings(ILogMessage message, bool includeFormattedDebugString)
    {
        var values = new List<string>();

        var gameData = ResolveSheetText(message.GameData);
        if (!string.IsNullOrWhiteSpace(gameData))
        {
            values.Add(gameData);
        }

        var sourceName = message.SourceEntity?.Name.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(sourceName))
        {
            values.Add(sourceName);
        }

        var targetName = message.TargetEntity?.Name.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(targetName))
        {
            values.Add(targetName);
        }

        // Declared once outside the loop and reused as the out target for every parameter.
        var stringValue = default(Lumina.Text.ReadOnly.ReadOnlySeString);
        for (var i = 0; i < message.ParameterCount; i++)
        {
            try
            {
                if (message.TryGetStringParameter(i, out stringValue))
                {
                    var text = stringValue.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        values.Add(text);
                    }
                }
            }
            catch
            {
            }
        }

        if (includeFormattedDebugString)
        {
            try
            {
                var formatted = message.FormatLogMessageForDebugging().ToString();
                if (!string.IsNullOrWhiteSpace(formatted))
                {
                    values.Add(formatted.Trim());
                }
            }
            catch
            {
            }
        }

        return values;
    }

    /// <summary>
    /// Substring search, case-insensitive; blank values are skipped, and the first hit returns
    /// true.
    /// </summary>
    private static bool ContainsAnyKeyword(IEnumerable<string> values, params string[] keywords)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            foreach (var keyword in keywords)
            {
                if (value.Contains(keyword, StringComparison.OrdinalIgnoreCase) || value.Contains(keyword, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Debug dump of one log message; the formatted line is fetched on its own so it shows once in
    /// its own field instead of also inside parameters.
    /// </summary>
    private void LogTriggerDiagnostic(string context, uint territoryId, string territoryName, ILogMessage message)
    {
        try
        {
            var gameData = ResolveSheetText(message.GameData);
            var sourceName = message.SourceEntity?.Name.ToString()?.Trim() ?? string.Empty;
            var targetName = message.TargetEntity?.Name.ToString()?.Trim() ?? string.Empty;
            var values = CollectLogStrings(message, includeFormattedDebugString: false);
            var formatted = string.Empty;
            try
            {
                formatted = message.FormatLogMessageForDebugging().ToString();
            }
            catch
            {
            }

            _pluginLog.Debug(
                "S-mob trigger log probe. context={Context}, territoryId={TerritoryId}, territoryName=\"{TerritoryName}\", logMessageId={LogMessageId}, gameData=\"{GameData}\", source=\"{Source}\", target=\"{Target}\", parameters=[{Parameters}], formatted=\"{Formatted}\"",
                context,
                territoryId,
                territoryName,
                message.LogMessageId,
                gameData,
                sourceName,
                targetName,
                string.Join(" | ", values.Where(x => !string.IsNullOrWhiteSpace(x))),
                formatted);
        }
        catch (Exception ex)
        {
            _pluginLog.Debug(ex, "S-mob trigger diagnostic log failed. context={Context}", context);
        }
    }

    /// <summary>
    /// Tries a TextValue property, then a parameterless ExtractText method, then ToString, moving
    /// on whenever a step throws or gives blank; null gives an empty string.
    /// </summary>
    private static string ResolveSheetText(object? value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        try
        {
            if (value.GetType().GetProperty("TextValue")?.GetValue(value) is string textValue && !string.IsNullOrWhiteSpace(textValue))
            {
                return textValue.Trim();
            }
        }
        catch
        {
        }

        try
        {
            if (value.GetType().GetMethod("ExtractText", Type.EmptyTypes)?.Invoke(value, null) is string extractedText && !string.IsNullOrWhiteSpace(extractedText))
            {
                return extractedText.Trim();
            }
        }
        catch
        {
        }

        try
        {
            return value.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Prefers the abbreviation (for example "FSH") and falls back to the full name, which is why
    /// the IsJob candidates list both forms.
    /// </summary>
    private static string ResolveJobName(IPlayerCharacter pc)
    {
        try
        {
            var classJob = pc.ClassJob.ValueNullable;
            var abbreviation = classJob?.Abbreviation.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(abbreviation))
            {
                return abbreviation;
            }

            return classJob?.Name.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Never negative; a failure gives 0, so level-gated rules do not match.
    /// </summary>
    private static int ResolvePlayerLevel(IPlayerCharacter pc)
    {
        try
        {
            return Math.Max(0, (int)pc.Level);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The status name text is what IsInDutyStatus and IsUsingChocoboPorter compare against; empty
    /// on any failure.
    /// </summary>
    private static string ResolveOnlineStatusText(IPlayerCharacter pc)
    {
        try
        {
            return pc.OnlineStatus.ValueNullable?.Name.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unwraps the minion reference through whichever of ValueNullable, Value, Row or SheetValue
    /// exists, else the reference itself, then takes the first non-blank of Singular, Name or
    /// Plural and finally sheet text; empty when nothing resolves or anything throws.
    /// </summary>
    private static string ResolveCurrentMinionName(IPlayerCharacter pc)
    {
        try
        {
            var reference = pc.CurrentMinion;
            var value = reference?.GetType().GetProperty("ValueNullable")?.GetValue(reference)
                        ?? reference?.GetType().GetProperty("Value")?.GetValue(reference)
                        ?? reference?.GetType().GetProperty("Row")?.GetValue(reference)
                        ?? reference?.GetType().GetProperty("SheetValue")?.GetValue(reference)
                        ?? reference;

            if (value == null)
            {
                return string.Empty;
            }

            foreach (var propertyName in new[] { "Singular", "Name", "Plural" })
            {
                var propertyValue = value.GetType().GetProperty(propertyName)?.GetValue(value)?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(propertyValue))
                {
                    return propertyValue;
                }
            }

            var text = ResolveSheetText(value);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Debug helper that logs every stage of the minion lookup, from reference type to resolved
    /// name, at most once per 10 s per territory and player object.
    /// </summary>
    private void MaybeLogMinionProbe(
        IPlayerCharacter pc,
        string playerName,
        string playerWorld,
        uint territoryId,
        string territoryName,
        string resolvedMinionName,
        DateTimeOffset now)
    {
        var key = $"{territoryId}:{pc.GameObjectId}";
        if (_lastMinionProbeAt.TryGetValue(key, out var lastAt) && now - lastAt < MinionProbeCooldown)
        {
            return;
        }

        // Stamped before the lookup, so a probe that throws is still throttled.
        _lastMinionProbeAt[key] = now;

        try
        {
            var reference = pc.CurrentMinion;
            var refType = reference?.GetType().FullName ?? "<null>";
            var refText = reference?.ToString() ?? "<null>";
            var value = reference?.GetType().GetProperty("ValueNullable")?.GetValue(reference)
                        ?? reference?.GetType().GetProperty("Value")?.GetValue(reference)
                        ?? reference?.GetType().GetProperty("Row")?.GetValue(reference)
                        ?? reference?.GetType().GetProperty("SheetValue")?.GetValue(reference)
                        ?? reference;
            var valueType = value?.GetType().FullName ?? "<null>";
            var rowId = value?.GetType().GetProperty("RowId")?.GetValue(value)?.ToString() ?? string.Empty;
            var singular = value?.GetType().GetProperty("Singular")?.GetValue(value)?.ToString() ?? string.Empty;
            var name = value?.GetType().GetProperty("Name")?.GetValue(value)?.ToString() ?? string.Empty;
            var plural = value?.GetType().GetProperty("Plural")?.GetValue(value)?.ToString() ?? string.Empty;
            var sheetText = ResolveSheetText(value);
            var playerDisplay = string.IsNullOrWhiteSpace(playerWorld) ? playerName : playerName + "@" + playerWorld;

            _pluginLog.Debug(
                "S-mob trigger minion probe. territoryId={TerritoryId}, territoryName=\"{TerritoryName}\", player=\"{Player}\", currentMinionType=\"{RefType}\", currentMinionText=\"{RefText}\", valueType=\"{ValueType}\", rowId=\"{RowId}\", singular=\"{Singular}\", name=\"{Name}\", plural=\"{Plural}\", sheetText=\"{SheetText}\", resolved=\"{Resolved}\"",
                territoryId,
                territoryName,
                playerDisplay,
                refType,
                refText,
                valueType,
                rowId,
                singular,
                name,
                plural,
                sheetText,
                resolvedMinionName);
        }
        catch (Exception ex)
        {
            _pluginLog.Debug(ex, "S-mob trigger minion probe failed. territoryId={TerritoryId}, player={Player}", territoryId, playerName);
        }
    }

    /// <summary>
    /// Edge-detection memory for one observed player, living until pruning, a territory change or
    /// suppression clears it.
    /// </summary>
    private sealed class TriggerObservationState
    {
        /// <summary>
        /// Online status from the previous scan, used to detect entering a duty.
        /// </summary>
        public string OnlineStatus { get; set; } = string.Empty;

        /// <summary>
        /// Rule ids whose condition held on the last scan; a rule notifies only when it is added
        /// here.
        /// </summary>
        public HashSet<string> ActiveRules { get; } = new(StringComparer.Ordinal);
    }
}
