using Dalamud.StandIn;
using HuntVoidWatcher.StandIns;

namespace HuntVoidWatcher.Tests;

public sealed class ClientStateNotificationTests
{
    private static readonly StandInPlayer Player = new("Alisaie Leveilleur", 72, 72);

    [Fact]
    public void UnexpectedDisconnectAlertsOnlyInSmobAndForcedAreas()
    {
        using var server = StandInServer.Start();
        server.Log = TextWriter.Null;
        using var harness = new PluginHarness(c =>
        {
            c.DisconnectAlertWebhookUrl = server.BaseUrl + "/api/webhooks/2/alert";
            // Territory 129 alerts because it is in this list.
            c.DisconnectAlertForcedTerritoryIdsCsv = "129";
        }).Load();

        void Session(ushort territory, int type, int code)
        {
            harness.Framework.LogIn(Player, territory);
            harness.Framework.LogOut(type, code);
        }

        // Only the two type 2 sessions in 134 and 129 should alert. 132 is neither an S-mob area
        // nor a forced one, and the type 1 session must not alert.
        Session(134, 1, 0);
        Session(132, 2, 90002);
        Session(134, 2, 90002);
        Session(129, 2, 2002);

        // Posts are fire-and-forget and can land in either order, so both sides are compared
        // sorted.
        Assert.Equal(
            ["@everyone 回線切断 Tonberry [Limsa Lominsa Lower Decks] Alisaie Leveilleur", "@everyone 回線切断 Tonberry [Middle La Noscea] Alisaie Leveilleur"],
            WaitForMessages(server, "2", 2).Select(m => m.Content).Order());
    }

    [Fact]
    public void LoginAndAreaChangePostOneNoticeEach()
    {
        using var server = StandInServer.Start();
        server.Log = TextWriter.Null;
        using var harness = new PluginHarness(c =>
        {
            c.EnableHighlightNotifications = true;
            c.HighlightWebhookUrl = server.BaseUrl + "/api/webhooks/1/highlight";
            c.NotifyOnLoginOrAreaChange = true;
        }).Load();

        harness.Framework.LogIn(Player, 134);
        // Waiting here keeps the login notice ahead of the area-change notice, which the unsorted
        // assertion below relies on.
        WaitForMessages(server, "1", 1);
        harness.Framework.ChangeTerritory(956, 2);

        Assert.Equal(
            [("ログイン", "⚪ Tonberry [Middle La Noscea] Alisaie Leveilleur"), ("エリアチェンジ", "⚪ Tonberry [Labyrinthos 2] Alisaie Leveilleur")],
            WaitForMessages(server, "1", 2).Select(m => (m.Username, m.Content)));
    }

    /// <summary>Waits for the fire-and-forget posts, then a little longer for any that should not come.</summary>
    private static IReadOnlyList<StoredMessage> WaitForMessages(StandInServer server, string webhookId, int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (server.Messages(webhookId).Count < count && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        // The extra wait lets a surplus post arrive, so the count shows it.
        Thread.Sleep(200);
        return server.Messages(webhookId);
    }
}
