using System.Numerics;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Plugin.Services;
using Dalamud.Utility;

namespace HuntVoidWatcher;

/// <summary>
/// User watch: each UserWatchEntries line names a character (name or name@home world) and its own
/// webhook. A post goes to that webhook when the character comes within UserWatchRadius of the
/// local player, and another once it has been unseen for UserWatchLostSeconds.
/// </summary>
internal sealed class UserWatchService
{
    private readonly DiscordWebhookClient _webhookClient;
    private readonly IPluginLog _pluginLog;
    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IDataManager _dataManager;
    private readonly Func<ObserverConfiguration> _getConfig;
    // Entries whose character is (or was, within the lost timeout) in range, by entry name key.
    private readonly Dictionary<string, Sighting> _sightings = new(StringComparer.OrdinalIgnoreCase);

    public UserWatchService(
        DiscordWebhookClient webhookClient,
        IPluginLog pluginLog,
        IClientState clientState,
        IObjectTable objectTable,
        IDataManager dataManager,
        Func<ObserverConfiguration> getConfig)
    {
        _webhookClient = webhookClient;
        _pluginLog = pluginLog;
        _clientState = clientState;
        _objectTable = objectTable;
        _dataManager = dataManager;
        _getConfig = getConfig;
    }

    public void Tick()
    {
        var config = _getConfig();
        if (!config.EnableUserWatch)
        {
            _sightings.Clear();
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var localPlayer = _objectTable.LocalPlayer;
        // Without a local player nobody is in range, so watched characters run into the lost timeout.
        if (localPlayer != null)
        {
            var origin = new Vector2(localPlayer.Position.X, localPlayer.Position.Z);
            var worldName = GameDataNameResolver.ResolveCurrentWorldName(localPlayer, "?");
            var areaName = GameDataNameResolver.AppendInstanceSuffix(
                GameDataNameResolver.ResolveTerritoryName(_dataManager, _clientState.TerritoryType, "Unknown Area"),
                _clientState.Instance);
            foreach (var entry in UserWatchParser.Parse(config.UserWatchEntries))
            {
                foreach (var obj in _objectTable.PlayerObjects)
                {
                    // Distance is horizontal (X and Z); height is ignored.
                    if (obj is not IPlayerCharacter pc
                        || Vector2.Distance(origin, new Vector2(pc.Position.X, pc.Position.Z)) > config.UserWatchRadius)
                    {
                        continue;
                    }

                    var playerName = pc.Name.TextValue.Trim();
                    var playerWorld = GameDataNameResolver.ResolveHomeWorldName(pc, _dataManager);
                    // A bare name matches on any home world; name@world only on that home world.
                    if (entry.NameKey != TrackedCharacterParser.Normalize(playerName)
                        && entry.NameKey != TrackedCharacterParser.Normalize(playerName + "@" + playerWorld))
                    {
                        continue;
                    }

                    var sighting = new Sighting(entry.WebhookUrl, playerName + "@" + playerWorld, worldName, areaName, now);
                    if (!_sightings.ContainsKey(entry.NameKey))
                    {
                        var position = MapUtil.GetMapCoordinates(pc);
                        Send(entry.WebhookUrl, config, Localize(config, "Detected", "検知"), sighting, $"({position.X:F1}, {position.Y:F1})");
                    }

                    _sightings[entry.NameKey] = sighting;
                    break;
                }
            }
        }

        foreach (var (key, sighting) in _sightings.Where(x => now - x.Value.LastSeenAt >= TimeSpan.FromSeconds(config.UserWatchLostSeconds)).ToArray())
        {
            _sightings.Remove(key);
            Send(sighting.WebhookUrl, config, Localize(config, "Lost", "消失"), sighting, null);
        }
    }

    private void Send(string webhookUrl, ObserverConfiguration config, string eventLabel, Sighting sighting, string? position)
    {
        var content = $"[{Localize(config, "User Watch", "ユーザー監視")}] {eventLabel}: {sighting.Who}\n"
                      + $"{Localize(config, "World", "ワールド")}: {sighting.WorldName}\n"
                      + $"{Localize(config, "Area", "エリア")}: {sighting.AreaName}"
                      + (position == null ? string.Empty : $"\n{Localize(config, "Position", "座標")}: {position}");
        // Fire-and-forget so a slow webhook never holds up a frame; failures are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await _webhookClient.SendMessageAsync(webhookUrl, content);
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(ex, "User watch notification failed. user={User}", sighting.Who);
            }
        });
    }

    private static string Localize(ObserverConfiguration config, string en, string jp)
        => config.NotificationLanguage == ObserverConfiguration.NotificationLanguageType.JP ? jp : en;

    private sealed record Sighting(string WebhookUrl, string Who, string WorldName, string AreaName, DateTimeOffset LastSeenAt);
}
