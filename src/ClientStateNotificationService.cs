using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

/// <summary>
/// Posts on the client-state events: login and area changes to the highlight webhook, and an
/// unexpected disconnect in an S-mob or forced area as an @everyone alert.
/// </summary>
internal sealed class ClientStateNotificationService(
    IGamePresenceProvider gamePresenceProvider,
    DiscordWebhookClient webhookClient,
    HighlightNotificationService highlightNotificationService,
    IPluginLog pluginLog,
    Func<ObserverConfiguration> getConfiguration)
{
    // The place seen at the last login or area change; the game is already logged out when the
    // Logout event runs, so the alert reports this one.
    private GamePresenceSnapshot _lastSnapshot = GamePresenceSnapshot.Empty;

    public void OnLogin() => Notify("ログイン");

    public void OnTerritoryChanged(ushort territoryId) => Notify("エリアチェンジ");

    public void OnLogout(int logoutType, int logoutCode)
    {
        var snapshot = _lastSnapshot;
        _lastSnapshot = GamePresenceSnapshot.Empty;
        var configuration = getConfiguration();
        if (string.IsNullOrWhiteSpace(configuration.DisconnectAlertWebhookUrl)
            || !snapshot.IsLoggedIn
            || !DisconnectReloginService.IsUnexpectedDisconnect(logoutType, logoutCode)
            || !(SmobAreaCatalog.IsSmobTerritoryId(snapshot.TerritoryId)
                 || configuration.DisconnectAlertForcedTerritoryIdsCsv.Split(',').Contains(snapshot.TerritoryId.ToString())))
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await webhookClient.SendMessageAsync(
                    configuration.DisconnectAlertWebhookUrl,
                    $"@everyone 回線切断 {snapshot.WorldName} [{snapshot.TerritoryName}] {snapshot.CharacterName}");
            }
            catch (Exception ex)
            {
                pluginLog.Warning(ex, "Disconnect alert failed. character={CharacterName}", snapshot.CharacterName);
            }
        });
    }

    private void Notify(string eventLabel)
    {
        var snapshot = gamePresenceProvider.Capture();
        // Login also raises an area change for the same place; only the first of the two posts.
        if (!snapshot.IsLoggedIn || snapshot == _lastSnapshot)
            return;

        _lastSnapshot = snapshot;
        if (getConfiguration().NotifyOnLoginOrAreaChange)
            _ = highlightNotificationService.SendAsync(eventLabel, snapshot.WorldName, snapshot.TerritoryName, 0, snapshot.CharacterName);
    }
}
