/*
 * Tracks hunt mobs seen in the object table in _observedAbMobs, keyed by object id, and turns
 * their changes into edits of earlier webhook detection messages and into highlight notifications.
 * ObserveAbMobState refreshes an entry on each sighting, queues engaged updates and fires the
 * defeat notice once HP zero is confirmed. ProcessAbMobDisappearances then ages out entries
 * missing from the current pass and sends a "lost" edit once the configured delay has passed.
 * Edits need the message id stored by TrackObservedDetectionMessage; until then only S-rank
 * highlight updates go out. Most network sends run as fire-and-forget tasks that read a clone of
 * the state, and _notifiedObjectIds is updated whenever an entry is removed or moved to another
 * id.
 */
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using Dalamud.Bindings.ImGui;
using Lumina.Excel.Sheets;
using Dalamud.Game;
using Dalamud.Interface.Textures;
using Dalamud.Interface.Textures.TextureWraps;
using Dalamud.Utility;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    /// <summary>
    /// Picks the most recently seen S-rank entry for this territory, world (case-insensitive) and
    /// instance that is not yet reported defeated and was seen within the last 8 seconds. For
    /// example, with matching entries last seen 3 s and 10 s ago, the 10 s one is filtered out and
    /// the 3 s one is returned.
    /// </summary>
    private bool TryPromoteFallbackSmobDetection(
        uint territoryId,
        string worldName,
        uint instance,
        DateTimeOffset now,
        out ulong objectId,
        out AbMobObservedState state)
    {
        // The out values must be assigned even on failure; state is null in that case, so callers
        // may read it only when the method returns true.
        objectId = 0;
        state = null!;

        var candidate = _observedAbMobs
            .Where(kv =>
                kv.Value.Rank == HuntRank.S &&
                kv.Value.TerritoryId == territoryId &&
                kv.Value.Instance == instance &&
                string.Equals(kv.Value.WorldName, worldName, StringComparison.OrdinalIgnoreCase) &&
                !kv.Value.DefeatNotified &&
                (now - kv.Value.LastSeenAtUtc) <= TimeSpan.FromSeconds(8))
            .OrderByDescending(kv => kv.Value.LastSeenAtUtc)
            .FirstOrDefault();

        // FirstOrDefault on a KeyValuePair struct yields the default pair (key 0, null value) when
        // nothing matches, so comparing against it detects "no candidate". A stored entry with a
        // non-null state never equals it.
        if (candidate.Equals(default(KeyValuePair<ulong, AbMobObservedState>)))
        {
            return false;
        }

        objectId = candidate.Key;
        state = candidate.Value;
        return true;
    }

    /// <summary>
    /// Map coordinates start at 1, so 1 is subtracted before dividing by the territory's map range,
    /// and the result is clamped to 0..1 and scaled to a 0..1023 pixel grid. With a range of 40,
    /// MapX 21 gives 20/40 = 0.5, then 0.5 * 1023 = 511.5, which rounds to 512. A blank name
    /// becomes "S-MOB" in both the marker and the snapshot.
    /// </summary>
    private SmobDetectionSnapshot BuildSmobDetectionSnapshotFromObservedState(AbMobObservedState state)
    {
        float mapRange = GetMapCoordinateRangeForTerritory(state.TerritoryId);
        float normalizedX = Math.Clamp((state.MapX - 1f) / mapRange, 0f, 1f);
        float normalizedY = Math.Clamp((state.MapY - 1f) / mapRange, 0f, 1f);
        int markerPixelX = (int)MathF.Round(normalizedX * 1023);
        int markerPixelY = (int)MathF.Round(normalizedY * 1023);
        var mobName = string.IsNullOrWhiteSpace(state.Name) ? "S-MOB" : state.Name;
        var marker = new SmobMarkerDefinition(state.TerritoryId, mobName, markerPixelX, markerPixelY, normalizedX, normalizedY);
        return new SmobDetectionSnapshot(mobName, state.NameId, state.WorldX, state.WorldZ, state.MapX, state.MapY, state.CurrentHp, state.MaxHp, marker)
        {
            Instance = state.Instance,
            WorldName = state.WorldName
        };
    }

    /// <summary>
    /// Lets an A or B mob that shows up under a new object id take over an existing entry. That
    /// entry must have the same rank and identity key, a posted detection message, no defeat, the
    /// player's current territory, and map coordinates within the configured threshold. The entry
    /// is moved to the new id, so its message keeps being edited rather than a new detection being
    /// treated as fresh. Returns true when an entry was adopted.
    /// </summary>
    private bool TryResumeObservedMobState(
        ulong objectId,
        HuntRank rank,
        string mobName,
        uint mobNameId,
        string? webhookUrl,
        SmobDetectionSnapshot snapshot,
        DateTimeOffset now,
        ObserverConfiguration config)
    {
        if (rank is not (HuntRank.A or HuntRank.B))
        {
            return false;
        }

        // A negative threshold is clamped to 0, and 0 turns matching off entirely.
        float threshold = Math.Max(0f, config.AbMobDuplicateCoordinateThreshold);
        if (threshold <= 0f)
        {
            return false;
        }

        string identityKey = BuildAbMobIdentityKey(snapshot);
        if (string.IsNullOrWhiteSpace(identityKey))
        {
            return false;
        }

        // Iterates over a copy because a match removes and re-adds dictionary keys, which would
        // throw if the live dictionary were being enumerated.
        foreach (var kv in _observedAbMobs.ToArray())
        {
            ulong otherObjectId = kv.Key;
            var other = kv.Value;
            // Territory is compared with the client's current territory, not with a territory
            // carried by the snapshot.
            if (otherObjectId == objectId ||
                other.Rank != rank ||
                other.DefeatNotified ||
                string.IsNullOrWhiteSpace(other.DetectionMessageId) ||
                other.TerritoryId != _clientState.TerritoryType)
            {
                continue;
            }

            var otherIdentityKey = BuildAbMobIdentityKey(other.Name, other.NameId);
            if (!string.Equals(identityKey, otherIdentityKey, StringComparison.Ordinal))
            {
                continue;
            }

            float deltaX = snapshot.MapX - other.MapX;
            float deltaY = snapshot.MapY - other.MapY;
            // Straight-line distance in map coordinates. With a threshold of 1.0, deltas of 0.6
            // and 0.8 give exactly 1.0, which is not greater than the threshold, so the entry
            // matches.
            float distance = MathF.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
            if (distance > threshold)
            {
                continue;
            }

            // The old key is removed from both collections before the same state object is stored
            // under the new id. DetectionMessageId, FirstSeenAtUtc and the engaged flags therefore
            // carry over.
            _observedAbMobs.Remove(otherObjectId);
            _notifiedObjectIds.Remove(otherObjectId);

            other.ObjectId = objectId;
            // A blank name or a zero name id keeps the previous values instead of overwriting
            // them.
            other.Name = string.IsNullOrWhiteSpace(mobName) ? other.Name : mobName;
            other.NameId = mobNameId != 0 ? mobNameId : other.NameId;
            other.WebhookUrl = webhookUrl;
            other.WorldX = snapshot.WorldX;
            other.WorldZ = snapshot.WorldZ;
            other.MapX = snapshot.MapX;
            other.MapY = snapshot.MapY;
            other.CurrentHp = snapshot.CurrentHp;
            other.MaxHp = snapshot.MaxHp;
            other.LastSeenAtUtc = now;
            // The mob is visible again, so any pending lost timer is cancelled.
            other.LostPendingSinceUtc = null;
            _observedAbMobs[objectId] = other;
            _notifiedObjectIds.Add(objectId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sends a lost edit for every entry that is not defeated and has both a detection message id
    /// and a webhook. Entries are not removed and their message ids stay set. With
    /// waitForCompletion the caller blocks until all edits finish; otherwise each edit is fired and
    /// forgotten.
    /// </summary>
    private void MarkAllObservedMobsLost(string reason, ObserverConfiguration config, DateTimeOffset now, bool waitForCompletion = false)
    {
        if (_observedAbMobs.Count == 0)
        {
            return;
        }

        List<Task>? lostTasks = waitForCompletion ? [] : null;

        foreach (var observed in _observedAbMobs.Values.ToArray())
        {
            if (observed.DefeatNotified || string.IsNullOrWhiteSpace(observed.DetectionMessageId) || string.IsNullOrWhiteSpace(observed.WebhookUrl))
            {
                continue;
            }

            // A clone is sent so the edit uses values fixed at this moment, even if later frames
            // mutate the live entry.
            var snapshot = CloneObservedMobState(observed);
            if (waitForCompletion)
            {
                lostTasks!.Add(SendObservedMobLostUpdateAsync(snapshot, config.NotificationLanguage, config.EnableDebugLog, reason, now));
            }
            else
            {
                _ = Task.Run(async () => await SendObservedMobLostUpdateAsync(snapshot, config.NotificationLanguage, config.EnableDebugLog, reason, now));
            }
        }

        if (lostTasks is { Count: > 0 })
        {
            try
            {
                // Blocks the calling thread until every edit completes; a failure surfaces here as
                // an exception and is logged rather than rethrown.
                Task.WhenAll(lostTasks).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "One or more mob lost updates failed during immediate state transition. reason={Reason}", reason);
            }
        }
    }

    /// <summary>
    /// Rewrites the detection message as a "lost" embed showing world, territory with instance
    /// suffix, name, map coordinates to one decimal, HP text, HP bar and time. The existing message
    /// is read first so its image can be reused in the edit. For S rank it also clears both
    /// highlight keys and sends a lost highlight. Errors after the guard are logged as warnings and
    /// not thrown.
    /// </summary>
    private async Task SendObservedMobLostUpdateAsync(
        AbMobObservedState state,
        ObserverConfiguration.NotificationLanguageType lang,
        bool enableDebugLog,
        string reason,
        DateTimeOffset occurredAtUtc)
    {
        if (string.IsNullOrWhiteSpace(state.WebhookUrl) || string.IsNullOrWhiteSpace(state.DetectionMessageId))
        {
            return;
        }

        try
        {
            var territoryName = ResolveTerritoryName(state.TerritoryId);
            var territoryDisplayName = GameDataNameResolver.AppendInstanceSuffix(territoryName, state.Instance);
            string worldName = state.WorldName;
            string embedDescription =
                $"🌍 {worldName}\n" +
                $"📍 {territoryDisplayName}\n" +
                $"🎯 {state.Name} ({state.MapX:F1}, {state.MapY:F1})\n" +
                $"🔹 {Localize(lang, "State", "状態")}: {Localize(lang, "Lost", "ロスト")}\n" +
                $"❤️ {FormatHuntHp(state.CurrentHp, state.MaxHp)}\n" +
                $"`{BuildHuntHpBar(state.CurrentHp, state.MaxHp)}`\n" +
                $"🕒 {FormatHuntDetectedTime(occurredAtUtc, lang)}";

            var snapshot = await _webhookClient.TryGetMessageSnapshotAsync(state.WebhookUrl, state.DetectionMessageId!);
            var imageUrl = ResolveBestMessageImageUrl(snapshot);

            // The message text is replaced with an empty string, so the embed carries all the
            // content.
            await _webhookClient.EditMessageAsync(
                state.WebhookUrl,
                state.DetectionMessageId!,
                string.Empty,
                [BuildHuntEmbed("lost", embedDescription, imageUrl)]);

            if (enableDebugLog)
            {
                _pluginLog.Information("{Rank} lost update sent. mob={Mob}, reason={Reason}, messageId={MessageId}", GetRankLabel(state.Rank), state.Name, reason, state.DetectionMessageId);
            }

            // Both the detection key and the engaged key are built from the same territory, name,
            // world and instance, and both are cleared before the lost highlight is sent.
            if (state.Rank == HuntRank.S)
            {
                _highlightNotificationService.ForgetTracked(BuildSmobDetectionHighlightKey(state.TerritoryId, state.Name, state.WorldName, state.Instance));
                _highlightNotificationService.ForgetTracked(BuildSmobHighlightKey(state.TerritoryId, state.Name, state.WorldName, state.Instance));
                await _highlightNotificationService.SendAsync("Sモブロスト", worldName, ResolveTerritoryName(state.TerritoryId), state.Instance, state.Name);
            }
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Failed to send lost update. mob={Mob}, reason={Reason}, messageId={MessageId}", state.Name, reason, state.DetectionMessageId ?? "<null>");
        }
    }

    /// <summary>
    /// Called for each sighting. The first sighting creates the entry with FirstSeenAtUtc; every
    /// call refreshes position, HP, map coordinates and webhook. It then returns early if defeat is
    /// already reported, refreshes the S-rank detection highlight at most every 3 seconds, queues
    /// engaged updates, and sends the defeat notice once HP zero is confirmed.
    /// </summary>
    private void ObserveAbMobState(IGameObject obj, ulong objectId, HuntRank rank, string mobName, uint mobNameId, uint territoryId, DateTimeOffset now, ObserverConfiguration config)
    {
        // Instance and WorldName are set only when the entry is created; later sightings do not
        // change them.
        if (!_observedAbMobs.TryGetValue(objectId, out var state))
        {
            state = new AbMobObservedState
            {
                ObjectId = objectId,
                Rank = rank,
                Name = string.IsNullOrWhiteSpace(mobName) ? "Unknown" : mobName,
                NameId = mobNameId,
                TerritoryId = territoryId,
                Instance = _clientState.Instance,
                WorldName = ResolveWorldName(),
                FirstSeenAtUtc = now,
                LastSeenAtUtc = now
            };
            _observedAbMobs[objectId] = state;
        }

        state.LastSeenAtUtc = now;
        state.Rank = rank;
        state.Name = string.IsNullOrWhiteSpace(mobName) ? state.Name : mobName;
        // Unlike Name, NameId is overwritten even when the new value is 0.
        state.NameId = mobNameId;
        state.TerritoryId = territoryId;
        state.WorldX = obj.Position.X;
        state.WorldZ = obj.Position.Z;
        state.LostPendingSinceUtc = null;
        state.WebhookUrl = GetWebhookForRank(config, rank);

        // HP changes only when the object is a character; for other objects the previous values
        // remain.
        if (obj is ICharacter live)
        {
            state.CurrentHp = live.CurrentHp;
            state.MaxHp = live.MaxHp;
        }

        // If resolving map coordinates throws, the previous MapX/MapY are kept, which are 0 on a
        // new entry.
        try
        {
            var mapCoordinates = MapUtil.GetMapCoordinates(obj);
            state.MapX = mapCoordinates.X;
            state.MapY = mapCoordinates.Y;
        }
        catch
        {
        }

        // After defeat the entry keeps receiving position and HP updates, but nothing more is
        // sent.
        if (state.DefeatNotified)
        {
            return;
        }

        if (state.Rank == HuntRank.S)
        {
            string detectionKey = BuildSmobDetectionHighlightKey(state.TerritoryId, state.Name, state.WorldName, state.Instance);
            // Throttles detection highlight refreshes. Sightings at 0 s, 1 s, 2 s and 3 s send
            // only at 0 s and 3 s.
            if ((now - state.LastDetectionHighlightUpdateAtUtc) >= TimeSpan.FromSeconds(3))
            {
                state.LastDetectionHighlightUpdateAtUtc = now;
                string worldName = state.WorldName;
                string territoryName = ResolveTerritoryName(state.TerritoryId);
                // worldName and territoryName are captured as locals, but the lambda reads
                // state.Instance, Name, FirstSeenAtUtc and PopProbabilityPercent from the live
                // entry when the task runs.
                _ = Task.Run(() => _highlightNotificationService.UpsertSmobDetectionAsync(detectionKey, worldName, territoryName, state.Instance, state.Name, state.FirstSeenAtUtc, state.PopProbabilityPercent));
            }
        }

        // A and B mobs get engaged updates only after their detection message id is known; S-rank
        // mobs qualify even without one.
        if (state.Rank == HuntRank.S || !string.IsNullOrWhiteSpace(state.DetectionMessageId))
        {
            if (IsEngagedHpState(state.CurrentHp, state.MaxHp))
            {
                TryQueueObservedMobEngagedUpdate(objectId, config.NotificationLanguage, config.EnableDebugLog);
            }
        }

        if (!TryIsHpZeroBattleNpc(obj))
        {
            return;
        }

        // Both flags are set before the task is queued, so the next sighting returns at the
        // DefeatNotified check and the defeat notice is sent once.
        state.HpZeroConfirmed = true;
        state.DefeatNotified = true;

        // The defeat snapshot, including the nearby-player capture, is built on the calling thread
        // before the work moves to the background.
        var snapshot = BuildAbMobDefeatSnapshot(state, "hp_zero_confirmed", config);
        _ = Task.Run(async () =>
        {
            await SendAbMobDefeatNotificationAsync(snapshot, config.NotificationLanguage, config.EnableDebugLog);
        });
    }

    /// <summary>
    /// Handles entries whose ids are not in this pass's seen set. Defeated entries are dropped
    /// after 30 seconds unseen. Other entries are ignored for gaps under 4 seconds, then wait the
    /// configured lost delay before a "timeout" lost edit is sent and the entry is dropped. For
    /// example, with a 2-minute delay the pending timer starts about 4 s after the last sighting,
    /// and the edit goes out about 2:04 after it. Entries with no message id or a delay of 0 or
    /// less are left in place.
    /// </summary>
    private void ProcessAbMobDisappearances(HashSet<ulong> seenAbObjectIds, DateTimeOffset now, ObserverConfiguration config)
    {
        if (_observedAbMobs.Count == 0)
        {
            return;
        }

        // Removals are collected and applied after the loop because removing from the dictionary
        // during its foreach would throw.
        var removed = new List<ulong>();

        foreach (var kv in _observedAbMobs)
        {
            ulong objectId = kv.Key;
            var state = kv.Value;
            if (seenAbObjectIds.Contains(objectId))
            {
                continue;
            }

            if (state.DefeatNotified)
            {
                if ((now - state.LastSeenAtUtc) > TimeSpan.FromSeconds(30))
                {
                    removed.Add(objectId);
                }

                continue;
            }

            if ((now - state.LastSeenAtUtc) < TimeSpan.FromSeconds(4))
            {
                continue;
            }

            var delayMinutes = GetLostDelayMinutes(state.Rank, config);
            if (delayMinutes <= 0 || string.IsNullOrWhiteSpace(state.DetectionMessageId))
            {
                continue;
            }

            // ??= keeps the first pending time across passes; ObserveAbMobState resets it to null
            // when the mob is seen again.
            state.LostPendingSinceUtc ??= now;
            if ((now - state.LostPendingSinceUtc.Value) < TimeSpan.FromMinutes(delayMinutes))
            {
                continue;
            }

            // The clone is taken before DetectionMessageId is cleared below, so the background
            // edit still has the id.
            var snapshot = CloneObservedMobState(state);
            _ = Task.Run(async () =>
            {
                await SendObservedMobLostUpdateAsync(snapshot, config.NotificationLanguage, config.EnableDebugLog, "timeout", now);
            });

            state.DetectionMessageId = null;
            removed.Add(objectId);
        }

        foreach (ulong objectId in removed)
        {
            _observedAbMobs.Remove(objectId);
            _notifiedObjectIds.Remove(objectId);
        }
    }

    /// <summary>
    /// Nearby players are captured within 30 units of the last known world X/Z. A null webhook
    /// becomes an empty string, and the reason is passed through unchanged.
    /// </summary>
    private AbMobDefeatSnapshot BuildAbMobDefeatSnapshot(AbMobObservedState state, string reason, ObserverConfiguration config)
    {
        var nearbyPlayers = CapturePlayersNearWorldPosition(state.WorldX, state.WorldZ, 30f);
        var marker = CreateMobMarker(state);
        return new AbMobDefeatSnapshot(
            state.ObjectId,
            state.Rank,
            state.Name,
            state.NameId,
            state.TerritoryId,
            ResolveTerritoryName(state.TerritoryId),
            state.WorldName,
            state.WebhookUrl ?? string.Empty,
            state.WorldX,
            state.WorldZ,
            state.MapX,
            state.MapY,
            state.CurrentHp,
            state.MaxHp,
            marker,
            nearbyPlayers,
            reason,
            state.FirstSeenAtUtc) { Instance = state.Instance };
    }

    /// <summary>
    /// Copies every listed field into a new state object so background sends can read it while the
    /// original keeps changing. EngagedUpdateInFlight is not copied, so the clone starts with its
    /// default.
    /// </summary>
    private static AbMobObservedState CloneObservedMobState(AbMobObservedState state)
    {
        return new AbMobObservedState
        {
            ObjectId = state.ObjectId,
            Rank = state.Rank,
            Name = state.Name,
            NameId = state.NameId,
            TerritoryId = state.TerritoryId,
            Instance = state.Instance,
            WorldName = state.WorldName,
            WebhookUrl = state.WebhookUrl,
            WorldX = state.WorldX,
            WorldZ = state.WorldZ,
            MapX = state.MapX,
            MapY = state.MapY,
            CurrentHp = state.CurrentHp,
            MaxHp = state.MaxHp,
            FirstSeenAtUtc = state.FirstSeenAtUtc,
            LastSeenAtUtc = state.LastSeenAtUtc,
            LostPendingSinceUtc = state.LostPendingSinceUtc,
            EngagedNotified = state.EngagedNotified,
            LastEngagedPercentSent = state.LastEngagedPercentSent,
            LastDetectionHighlightUpdateAtUtc = state.LastDetectionHighlightUpdateAtUtc,
            PopProbabilityPercent = state.PopProbabilityPercent,
            HpZeroConfirmed = state.HpZeroConfirmed,
            DefeatNotified = state.DefeatNotified,
            DetectionMessageId = state.DetectionMessageId
        };
    }

    /// <summary>
    /// Stores the time and pop probability that a caller reported for a detection highlight; the
    /// time feeds the 3-second throttle in ObserveAbMobState. A null or unknown id is ignored.
    /// </summary>
    private void MarkObservedDetectionHighlightUpdated(ulong? observedObjectId, DateTimeOffset updatedAtUtc, int? popProbabilityPercent)
    {
        if (observedObjectId is null)
        {
            return;
        }

        if (_observedAbMobs.TryGetValue(observedObjectId.Value, out var state))
        {
            state.LastDetectionHighlightUpdateAtUtc = updatedAtUtc;
            state.PopProbabilityPercent = popProbabilityPercent;
        }
    }

    /// <summary>
    /// Links a posted detection message to its entry. This id is what allows lost and engaged
    /// edits, and resuming A/B entries under a new object id.
    /// </summary>
    private void TrackObservedDetectionMessage(ulong? observedObjectId, string? messageId)
    {
        if (observedObjectId is null || string.IsNullOrWhiteSpace(messageId))
        {
            return;
        }

        if (_observedAbMobs.TryGetValue(observedObjectId.Value, out var state))
        {
            state.DetectionMessageId = messageId;
        }
    }

    /// <summary>
    /// Records the current whole HP percent along with the engaged flag, so
    /// TryQueueObservedMobEngagedUpdate does not resend at that same percent.
    /// </summary>
    private void MarkObservedMobAsEngaged(ulong? observedObjectId)
    {
        if (observedObjectId is null)
        {
            return;
        }

        if (_observedAbMobs.TryGetValue(observedObjectId.Value, out var state))
        {
            state.EngagedNotified = true;
            state.LastEngagedPercentSent = GetHpPercent(state.CurrentHp, state.MaxHp);
        }
    }

    /// <summary>
    /// Queues one engaged update in the background when the entry exists, is not defeated, is in an
    /// engaged HP state, and is either S rank or has a detection message. When any check fails and
    /// debug logging is on, the reason fields are logged.
    /// </summary>
    private void TryQueueObservedMobEngagedUpdate(ulong? observedObjectId, ObserverConfiguration.NotificationLanguageType lang, bool enableDebugLog)
    {
        if (observedObjectId is null ||
            !_observedAbMobs.TryGetValue(observedObjectId.Value, out var state) ||
            (state.Rank != HuntRank.S && string.IsNullOrWhiteSpace(state.DetectionMessageId)) ||
            state.DefeatNotified ||
            !IsEngagedHpState(state.CurrentHp, state.MaxHp))
        {
            if (enableDebugLog &&
                observedObjectId is not null &&
                _observedAbMobs.TryGetValue(observedObjectId.Value, out var skippedState))
            {
                _pluginLog.Information(
                    "Observed mob engaged update skipped before queue. objectId={ObjectId}, mob={Mob}, defeatNotified={DefeatNotified}, detectionMessageIdSet={DetectionMessageIdSet}, hp={CurrentHp}/{MaxHp}",
                    observedObjectId.Value,
                    skippedState.Name,
                    skippedState.DefeatNotified,
                    !string.IsNullOrWhiteSpace(skippedState.DetectionMessageId),
                    skippedState.CurrentHp,
                    skippedState.MaxHp);
            }

            return;
        }

        int currentPercent = GetHpPercent(state.CurrentHp, state.MaxHp);
        // Only a change in the whole HP percent triggers another engaged edit, and only once the
        // previous one has finished. This stops an edit being sent every frame at the same HP.
        if (state.EngagedUpdateInFlight || (state.EngagedNotified && state.LastEngagedPercentSent == currentPercent))
        {
            return;
        }

        // The flag is set on the calling thread before the task starts, so a second call made in
        // the meantime already sees an update in flight.
        state.EngagedUpdateInFlight = true;
        _ = Task.Run(async () =>
        {
            if (enableDebugLog)
            {
                _pluginLog.Information(
                    "Observed mob engaged update queued. objectId={ObjectId}, mob={Mob}, detectionMessageId={DetectionMessageId}, currentPercent={CurrentPercent}, previousPercent={PreviousPercent}, defeatNotified={DefeatNotified}",
                    observedObjectId.Value,
                    state.Name,
                    state.DetectionMessageId ?? "<null>",
                    currentPercent,
                    state.LastEngagedPercentSent,
                    state.DefeatNotified);
            }

            try
            {
                // The task reads the live entry, so it sends HP as of when it runs. It records the
                // percent computed at queue time, so if HP moved meanwhile, the next call sends
                // again.
                if (await SendObservedMobEngagedUpdateAsync(state, lang, enableDebugLog))
                {
                    state.EngagedNotified = true;
                    state.LastEngagedPercentSent = currentPercent;
                }
            }
            finally
            {
                // Clearing the flag in finally keeps engaged updates possible after a failed or
                // throwing send.
                state.EngagedUpdateInFlight = false;
            }
        });
    }

    /// <summary>
    /// Only writes a debug log when the entry still has a detection message id and the snapshot has
    /// a webhook. It contains no await, so it runs to completion synchronously.
    /// </summary>
    private async Task LogDetectionMessageDeleteSkippedAsync(AbMobDefeatSnapshot snapshot, bool enableDebugLog)
    {
        if (!_observedAbMobs.TryGetValue(snapshot.ObjectId, out var state) ||
            string.IsNullOrWhiteSpace(state.DetectionMessageId) ||
            string.IsNullOrWhiteSpace(snapshot.WebhookUrl))
        {
            return;
        }

        if (enableDebugLog)
        {
            _pluginLog.Information(
                "{Rank} detection message delete skipped on defeat. mob={Mob}, messageId={MessageId}",
                GetRankLabel(snapshot.Rank),
                snapshot.MobName,
                state.DetectionMessageId);
        }
    }

    /// <summary>
    /// There are three outcomes. A defeated entry returns false. An S rank without a message id
    /// only upserts the engaged highlight and returns true. Otherwise the method needs a webhook
    /// and message id, edits the message into an "engaged" embed with nearby players, upserts the
    /// highlight for S rank, and returns true; any failure is logged and returns false.
    /// </summary>
    private async Task<bool> SendObservedMobEngagedUpdateAsync(AbMobObservedState state, ObserverConfiguration.NotificationLanguageType lang, bool enableDebugLog)
    {
        if (state.DefeatNotified)
        {
            return false;
        }

        if (state.Rank == HuntRank.S && string.IsNullOrWhiteSpace(state.DetectionMessageId))
        {
            await _highlightNotificationService.UpsertSmobEngagedAsync(
                BuildSmobHighlightKey(state.TerritoryId, state.Name, state.WorldName, state.Instance),
                state.WorldName,
                ResolveTerritoryName(state.TerritoryId),
                state.Instance,
                state.Name,
                state.CurrentHp,
                state.MaxHp);
            return true;
        }

        if (string.IsNullOrWhiteSpace(state.WebhookUrl) || string.IsNullOrWhiteSpace(state.DetectionMessageId))
        {
            return false;
        }

        try
        {
            bool firstEngagedEvent = !state.EngagedNotified;
            var territoryName = ResolveTerritoryName(state.TerritoryId);
            var territoryDisplayName = GameDataNameResolver.AppendInstanceSuffix(territoryName, state.Instance);
            // This runs from a background task, so game objects are read by marshalling onto the
            // framework thread.
            var (worldName, nearbyPlayers) = await _framework.RunOnFrameworkThread(() =>
            {
                string worldName = state.WorldName;
                var nearbyPlayers = CapturePlayersNearWorldPosition(state.WorldX, state.WorldZ, 30f);
                return (worldName, nearbyPlayers);
            });
            string nearbyLabel = Localize(lang, "Nearby Player Names", "近傍プレイヤー名");
            // No nearby players is shown as "-".
            string nearbyValue = nearbyPlayers.Count == 0 ? "-" : string.Join(", ", nearbyPlayers.Select(FormatNearbyPlayerDisplay));
            string hpBar = BuildHuntHpBar(state.CurrentHp, state.MaxHp);

            string embedDescription =
                $"🌍 {worldName}\n" +
                $"📍 {territoryDisplayName}\n" +
                $"🎯 {state.Name} ({state.MapX:F1}, {state.MapY:F1})\n" +
                $"🔹 {Localize(lang, "State", "状態")}: {Localize(lang, "Engaged", "戦闘中")}\n" +
                $"❤️ {FormatHuntHp(state.CurrentHp, state.MaxHp)}\n" +
                $"`{hpBar}`\n" +
                $"👥 {nearbyPlayers.Count}\n{nearbyLabel}: {nearbyValue}";

            var snapshot = await _webhookClient.TryGetMessageSnapshotAsync(state.WebhookUrl, state.DetectionMessageId!);
            string? imageUrl = ResolveBestMessageImageUrl(snapshot);

            await _webhookClient.EditMessageAsync(
                state.WebhookUrl,
                state.DetectionMessageId!,
                string.Empty,
                [BuildHuntEmbed("engaged", embedDescription, imageUrl)]);

            if (enableDebugLog)
            {
                _pluginLog.Information(
                    "{Rank} engaged update sent. mob={Mob}, messageId={MessageId}, players={Players}, imageUrlSet={ImageUrlSet}",
                    GetRankLabel(state.Rank),
                    state.Name,
                    state.DetectionMessageId,
                    nearbyPlayers.Count,
                    !string.IsNullOrWhiteSpace(imageUrl));
            }

            // Both branches make the same upsert, so every successful S-rank edit refreshes the
            // engaged highlight.
            if (firstEngagedEvent && state.Rank == HuntRank.S)
            {
                await _highlightNotificationService.UpsertSmobEngagedAsync(
                    BuildSmobHighlightKey(state.TerritoryId, state.Name, state.WorldName, state.Instance),
                    worldName,
                    ResolveTerritoryName(state.TerritoryId),
                    state.Instance,
                    state.Name,
                    state.CurrentHp,
                    state.MaxHp);
            }
            else if (state.Rank == HuntRank.S)
            {
                await _highlightNotificationService.UpsertSmobEngagedAsync(
                    BuildSmobHighlightKey(state.TerritoryId, state.Name, state.WorldName, state.Instance),
                    worldName,
                    ResolveTerritoryName(state.TerritoryId),
                    state.Instance,
                    state.Name,
                    state.CurrentHp,
                    state.MaxHp);
            }

            return true;

        }
        catch (Exception exception)
        {
            _pluginLog.Warning(exception, "Failed to send engaged update. mob={Mob}, messageId={MessageId}", state.Name, state.DetectionMessageId ?? "<null>");
            return false;
        }
    }

    /// <summary>
    /// Prefers the attachment URL, then the embed proxy image, then the embed image. Only
    /// well-formed absolute URIs are accepted, and null is returned when none qualifies.
    /// </summary>
    private static string? ResolveBestMessageImageUrl(WebhookMessageSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.FirstAttachmentUrl) &&
            Uri.IsWellFormedUriString(snapshot.FirstAttachmentUrl, UriKind.Absolute))
        {
            return snapshot.FirstAttachmentUrl;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.FirstEmbedProxyImageUrl) &&
            Uri.IsWellFormedUriString(snapshot.FirstEmbedProxyImageUrl, UriKind.Absolute))
        {
            return snapshot.FirstEmbedProxyImageUrl;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.FirstEmbedImageUrl) &&
            Uri.IsWellFormedUriString(snapshot.FirstEmbedImageUrl, UriKind.Absolute))
        {
            return snapshot.FirstEmbedImageUrl;
        }

        return null;
    }

    /// <summary>
    /// The three key builders differ only in their prefix, so detection, engaged and map highlights
    /// for the same mob, world, territory and instance are tracked under separate keys built from
    /// the normalized name.
    /// </summary>
    private static string BuildSmobHighlightKey(uint territoryId, string mobName, string worldName, uint instance)
    {
        return NotificationIdentity.HuntHighlightKey("smob", worldName, territoryId, instance, TrackedCharacterParser.Normalize(mobName));
    }

    private static string BuildSmobDetectionHighlightKey(uint territoryId, string mobName, string worldName, uint instance)
    {
        return NotificationIdentity.HuntHighlightKey("smob_detect", worldName, territoryId, instance, TrackedCharacterParser.Normalize(mobName));
    }

    private static string BuildSmobMapHighlightKey(uint territoryId, string mobName, string worldName, uint instance)
    {
        return NotificationIdentity.HuntHighlightKey("smob_map", worldName, territoryId, instance, TrackedCharacterParser.Normalize(mobName));
    }

    /// <summary>
    /// Uses the same mapping as BuildSmobDetectionSnapshotFromObservedState, except coordinates of
    /// 0 or below are treated as 1. An unresolved position therefore lands at pixel (0, 0). The
    /// name is used without a fallback.
    /// </summary>
    private SmobMarkerDefinition CreateMobMarker(AbMobObservedState state)
    {
        float mapRange = GetMapCoordinateRangeForTerritory(state.TerritoryId);
        float mapX = state.MapX > 0 ? state.MapX : 1f;
        float mapY = state.MapY > 0 ? state.MapY : 1f;
        float normalizedX = Math.Clamp((mapX - 1f) / mapRange, 0f, 1f);
        float normalizedY = Math.Clamp((mapY - 1f) / mapRange, 0f, 1f);
        int pixelX = (int)MathF.Round(normalizedX * 1023);
        int pixelY = (int)MathF.Round(normalizedY * 1023);

        return new SmobMarkerDefinition(state.TerritoryId, state.Name, pixelX, pixelY, normalizedX, normalizedY);
    }
}
