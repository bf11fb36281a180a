using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;
using Dalamud.Utility;
using Lumina.Excel.Sheets;

namespace HuntVoidWatcher;

/// <summary>
/// Follows the characters listed in TrackedCharacters while they are in the local object table
/// within TrackingRadius: one CharacterTrackingLog per character and area, posted to the
/// character tracking webhook when the character is lost or the area changes.
/// </summary>
internal sealed class CharacterTrackingService
{
    private const string DetectedLabel = "追跡キャラ検知";
    private const string LostLabel = "追跡キャラ消失";
    private static readonly JsonSerializerOptions LogJsonOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IDataManager _dataManager;
    private readonly DiscordWebhookClient _webhookClient;
    private readonly HighlightNotificationService _highlightNotificationService;
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfig;
    private readonly Dictionary<string, TrackingState> _tracked = new(StringComparer.Ordinal);
    private DateTimeOffset _nextSampleAt = DateTimeOffset.MinValue;

    public CharacterTrackingService(
        IClientState clientState,
        IObjectTable objectTable,
        IDataManager dataManager,
        DiscordWebhookClient webhookClient,
        HighlightNotificationService highlightNotificationService,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfig)
    {
        _clientState = clientState;
        _objectTable = objectTable;
        _dataManager = dataManager;
        _webhookClient = webhookClient;
        _highlightNotificationService = highlightNotificationService;
        _pluginLog = pluginLog;
        _getConfig = getConfig;
    }

    public void Tick()
    {
        var config = _getConfig();
        if (!config.EnableCharacterTracking || string.IsNullOrWhiteSpace(config.CharacterTrackingWebhookUrl))
        {
            return;
        }

        if (!_clientState.IsLoggedIn || _objectTable.LocalPlayer is not { } localPlayer || _clientState.TerritoryType == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (now < _nextSampleAt)
        {
            return;
        }

        _nextSampleAt = now.AddMilliseconds(config.TrackingSampleMilliseconds);

        var trackedNames = TrackedCharacterParser.Parse(config.TrackedCharacters);
        foreach (var pc in _objectTable.PlayerObjects)
        {
            if (pc.GameObjectId == localPlayer.GameObjectId || string.IsNullOrWhiteSpace(pc.Name.TextValue))
            {
                continue;
            }

            var name = pc.Name.TextValue.Trim();
            var homeWorld = GameDataNameResolver.ResolveHomeWorldName(pc, _dataManager);
            // A bare name tracks the character on every world; name@World only on that home world.
            var key = TrackedCharacterParser.Normalize(name + "@" + homeWorld);
            if (!trackedNames.Contains(TrackedCharacterParser.Normalize(name)) && !trackedNames.Contains(key))
            {
                continue;
            }

            var distance = Vector3.Distance(localPlayer.Position, pc.Position);
            if (distance > config.TrackingRadius)
            {
                continue;
            }

            if (!_tracked.TryGetValue(key, out var state))
            {
                state = Open(name, homeWorld, GameDataNameResolver.ResolveCurrentWorldName(localPlayer, "Unknown"), now);
                _tracked[key] = state;
                Notify(state, distance, "検知");
            }
            else if (now - state.LastNotifiedAt >= TimeSpan.FromMinutes(config.TrackingInRangeNotifyMinutes))
            {
                Notify(state, distance, "滞在中 " + _highlightNotificationService.BuildSmobElapsedDetail(state.Log.StartedAtUtc));
            }

            state.LastSeenAt = now;
            Observe(state, pc, distance, now, config);
        }

        // Out of the table or out of range both count as unseen; the log closes once that lasts
        // TrackingLostSeconds.
        foreach (var key in _tracked.Where(pair => now - pair.Value.LastSeenAt >= TimeSpan.FromSeconds(config.TrackingLostSeconds)).Select(pair => pair.Key).ToArray())
        {
            Close(key, "lost");
        }
    }

    public void OnChatMessage(XivChatType type, int timestamp, ref SeString sender, ref SeString message, ref bool isHandled)
    {
        var senderName = sender.TextValue?.Trim() ?? string.Empty;
        var text = message.TextValue?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(senderName) || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // A sender from another world carries the world after the name, so the name is matched
        // as a prefix.
        foreach (var state in _tracked.Values.Where(s => senderName.StartsWith(s.Log.CharacterName, StringComparison.OrdinalIgnoreCase)))
        {
            state.Log.ChatSamples.Add(new ChatSample { AtUtc = DateTimeOffset.UtcNow, ChatType = type.ToString(), Message = text });
        }
    }

    /// <summary>Closes every open log, e.g. on an area change or logout.</summary>
    public void CloseAll(string reason)
    {
        foreach (var key in _tracked.Keys.ToArray())
        {
            Close(key, reason);
        }
    }

    private TrackingState Open(string name, string homeWorld, string localWorld, DateTimeOffset now)
    {
        var territoryId = (uint)_clientState.TerritoryType;
        var log = new CharacterTrackingLog
        {
            CharacterName = name,
            WorldName = homeWorld,
            TerritoryId = territoryId,
            TerritoryName = GameDataNameResolver.ResolveTerritoryName(_dataManager, territoryId, territoryId.ToString()),
            Instance = _clientState.Instance,
            StartedAtUtc = now,
        };
        return new TrackingState(log, localWorld) { LastSeenAt = now };
    }

    private void Observe(TrackingState state, IPlayerCharacter pc, float distance, DateTimeOffset now, ObserverConfiguration config)
    {
        var log = state.Log;
        var position = pc.Position;
        var lastPosition = log.PositionSamples.LastOrDefault();
        if (lastPosition is null || Vector3.Distance(new Vector3(lastPosition.X, lastPosition.Y, lastPosition.Z), position) > config.TrackingPositionDeltaThreshold)
        {
            log.PositionSamples.Add(new PositionSample { AtUtc = now, X = position.X, Y = position.Y, Z = position.Z });
        }

        var map = MapUtil.GetMapCoordinates(pc);
        // Map coordinates start at 1 and span 40 × 100 / SizeFactor, as on the hunt maps.
        var sizeFactor = _dataManager.GetExcelSheet<TerritoryType>().GetRowOrDefault(log.TerritoryId)?.Map.ValueNullable?.SizeFactor ?? 0;
        var mapRange = 40f * 100f / (sizeFactor == 0 ? 100 : sizeFactor);
        var sample = new ObjectObservationSample
        {
            AtUtc = now,
            ObjectId = pc.GameObjectId,
            DistanceFromSelf = distance,
            X = position.X,
            Y = position.Y,
            Z = position.Z,
            Rotation = pc.Rotation,
            MapX = map.X,
            MapY = map.Y,
            NormalizedX = Math.Clamp((map.X - 1f) / mapRange, 0f, 1f),
            NormalizedY = Math.Clamp((map.Y - 1f) / mapRange, 0f, 1f),
            IsTargetable = pc.IsTargetable,
            IsDead = pc.IsDead,
            CurrentHp = pc.CurrentHp,
            MaxHp = pc.MaxHp,
            WorldName = GameDataNameResolver.ResolveCurrentWorldName(pc, string.Empty),
            Status = pc.OnlineStatus.ValueNullable?.Name.ToString().Trim() ?? string.Empty,
        };

        if (log.ObservationSamples.LastOrDefault() is { } previous)
        {
            AddChange(log, now, "targetable", previous.IsTargetable, sample.IsTargetable);
            AddChange(log, now, "dead", previous.IsDead, sample.IsDead);
            AddChange(log, now, "HP", $"{previous.CurrentHp}/{previous.MaxHp}", $"{sample.CurrentHp}/{sample.MaxHp}");
            AddChange(log, now, "world", previous.WorldName, sample.WorldName);
            AddChange(log, now, "status", previous.Status, sample.Status);
        }

        log.ObservationSamples.Add(sample);
    }

    private static void AddChange<T>(CharacterTrackingLog log, DateTimeOffset now, string what, T before, T after)
    {
        if (!EqualityComparer<T>.Default.Equals(before, after))
        {
            log.ActionLines.Add($"{now:HH:mm:ss.fff} {what}: {before} -> {after}");
        }
    }

    private void Notify(TrackingState state, float distance, string what)
    {
        // The time is set before the send is queued, so a failed send still waits a full interval.
        state.LastNotifiedAt = DateTimeOffset.UtcNow;
        var log = state.Log;
        var subject = log.CharacterName + "@" + log.WorldName;
        var area = GameDataNameResolver.AppendInstanceSuffix(log.TerritoryName, log.Instance);
        var content = $"[{DetectedLabel}] {state.LocalWorldName} [{area}] {subject} {what} {distance:F1}m";
        var config = _getConfig();
        // Fire-and-forget so the game thread never waits on the network.
        _ = Task.Run(async () =>
        {
            try
            {
                await _webhookClient.SendMessageAsync(config.CharacterTrackingWebhookUrl, content, null, DetectedLabel);
                await _highlightNotificationService.SendAsync(DetectedLabel, state.LocalWorldName, log.TerritoryName, log.Instance, subject, $"{distance:F1}m");
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "Character tracking notification failed. character={Character}", subject);
            }
        });
    }

    private void Close(string key, string reason)
    {
        var state = _tracked[key];
        _tracked.Remove(key);
        var log = state.Log;
        log.EndedAtUtc = DateTimeOffset.UtcNow;
        log.EndReason = reason;

        var subject = log.CharacterName + "@" + log.WorldName;
        var area = GameDataNameResolver.AppendInstanceSuffix(log.TerritoryName, log.Instance);
        var elapsed = _highlightNotificationService.BuildSmobElapsedDetail(log.StartedAtUtc);
        var content = $"[{LostLabel}] {state.LocalWorldName} [{area}] {subject} {reason} {elapsed} " +
                      $"positions={log.PositionSamples.Count} observations={log.ObservationSamples.Count} chat={log.ChatSamples.Count}";
        var config = _getConfig();
        // The log is closed and out of the dictionary, so the background send is its only reader.
        _ = Task.Run(async () =>
        {
            var fileName = $"tracking-{log.StartedAtUtc:yyyyMMddHHmmss}-{Guid.NewGuid():N}.json";
            var filePath = Path.Combine(Path.GetTempPath(), fileName);
            try
            {
                await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(log, LogJsonOptions));
                await _webhookClient.SendMessageWithFileAsync(config.CharacterTrackingWebhookUrl, content, filePath, fileName, null, LostLabel);
                await _highlightNotificationService.SendAsync(LostLabel, state.LocalWorldName, log.TerritoryName, log.Instance, subject, elapsed);
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "Character tracking log post failed. character={Character}", subject);
            }
            finally
            {
                File.Delete(filePath);
            }
        });
    }

    /// <summary>
    /// One open log, the world the local player was on when it opened, when the character was
    /// last seen in range and when it was last notified.
    /// </summary>
    private sealed class TrackingState(CharacterTrackingLog log, string localWorldName)
    {
        public CharacterTrackingLog Log { get; } = log;

        public string LocalWorldName { get; } = localWorldName;

        public DateTimeOffset LastSeenAt { get; set; }

        public DateTimeOffset LastNotifiedAt { get; set; }
    }
}
