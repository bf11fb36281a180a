using Dalamud.Bindings.ImGui;
using Dalamud.Game.Text;
using Dalamud.StandIn;
using HuntVoidWatcher.StandIns;

namespace HuntVoidWatcher.Tests;

public sealed class PresenceAndChatRelayTests
{
    [Fact]
    public void PresenceRowFollowsLoginAreaChangeAndLogout()
    {
        using var server = QuietServer.Start();
        using var harness = new PluginHarness(c =>
        {
            c.WebAppEndpointUrl = server.BaseUrl + "/macros/s/presence/exec";
            c.SpreadsheetIdOrUrl = "sheet";
        }).Load();
        // The first sheet row is a header. Exactly one data row is expected for the player.
        object?[]? Row() => server.Presence.SheetValues("sheet", "Presence")?.Skip(1).SingleOrDefault();

        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        Wait.Eventually(() => Row() is { } row && (string)row[4]! == "Middle La Noscea" && (string)row[5]! == "online");
        harness.Framework.ChangeTerritory(155);
        Wait.Eventually(() => Row() is { } row && (string)row[4]! == "Coerthas Central Highlands");
        // Column 7 is kept to show that later updates do not reset it.
        var stayStart = Row()![7];
        harness.Framework.LogOut(1, 0);

        Wait.Eventually(() => Row() is { } row && (string)row[5]! == "offline");
        // After logout the key is the lower-cased name at the world. Column 3 is blank, and the
        // area and status columns both read "offline".
        Assert.Equal(new object?[] { "alisaie leveilleur@tonberry", "Alisaie Leveilleur", "Tonberry", "", "offline", "offline" }, Row()![..6]);
        Assert.Equal(stayStart, Row()![7]);
    }

    [Fact]
    public void ChatRelayPostsEachChannelInSmobArea()
    {
        using var server = QuietServer.Start();
        using var harness = new PluginHarness(c => c.ChatRelayWebhookUrl = server.BaseUrl + "/api/webhooks/2/t").Load();
        // The third argument shows up as the full-width "２" after the area name in each username.
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134, 2);

        foreach (var type in new[] { XivChatType.Say, XivChatType.Yell, XivChatType.Shout, XivChatType.StandardEmote, XivChatType.NoviceNetwork })
            harness.Framework.SendChat(type, "Thancred Waters", "hello");
        Wait.Eventually(() => { harness.Frames(); return server.Messages("2").Count == 5; });

        Assert.Equal(
            ["[Say] Thancred Waters: hello", "[Yell] Thancred Waters: hello", "[Shout] Thancred Waters: hello", "[Emote] Thancred Waters: hello", "[Beginner] Thancred Waters: hello"],
            server.Messages("2").Select(m => m.Content));
        // Every relayed message is named after the world and area, not after the speaker.
        Assert.All(server.Messages("2"), m => Assert.Equal("[Tonberry] Middle La Noscea２", m.Username));
    }

    [Fact]
    public void ChatRelaySkipsDisabledChannelAndAreasOutsideTheFilter()
    {
        using var server = QuietServer.Start();
        using var harness = new PluginHarness(c =>
        {
            c.ChatRelayWebhookUrl = server.BaseUrl + "/api/webhooks/2/t";
            c.ChatRelayYell = false;
            c.ChatRelayAreaList = "Coerthas Central Highlands";
        }).Load();
        // Territory 129 is not a hunt area and 134 is missing from the area list. Only 155 passes
        // both, and there only the Say is relayed.
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 129);
        harness.Framework.SendChat(XivChatType.Say, "Thancred Waters", "not a hunt area");
        harness.Framework.ChangeTerritory(134);
        harness.Framework.SendChat(XivChatType.Say, "Thancred Waters", "not in the area list");
        harness.Framework.ChangeTerritory(155);
        harness.Framework.SendChat(XivChatType.Yell, "Thancred Waters", "yell is off");
        // System messages are not a relayed channel.
        harness.Framework.SendChat(XivChatType.SystemMessage, "", "not a relayed channel");
        harness.Framework.SendChat(XivChatType.Say, "Thancred Waters", "relayed");

        Wait.Eventually(() => { harness.Frames(); return server.Messages("2").Count > 0; });
        Assert.Equal(["[Say] Thancred Waters: relayed"], server.Messages("2").Select(m => m.Content));
    }

    [Fact]
    public void ChatRelayTabTestButtonSavesAndPosts()
    {
        using var server = QuietServer.Start();
        using var harness = new PluginHarness(c => c.AccessUnlockedOnce = true).Load();
        harness.Framework.RequestOpenConfigUi();
        harness.Draw();
        ImGuiStandIn.SelectTab("Chat Relay");
        harness.Draw();
        ImGuiStandIn.Type("##chatRelayWebhook", server.BaseUrl + "/api/webhooks/2/t");
        harness.Draw();
        ImGuiStandIn.Click("Save and Run Notification Test");
        harness.Draw();

        // The test button saves the typed URL before posting.
        Wait.Eventually(() => server.Messages("2").Count == 1);
        Assert.StartsWith("[HuntVoidWatcher] Chat relay test notification v", server.Messages("2")[0].Content);
        Assert.Equal(server.BaseUrl + "/api/webhooks/2/t", harness.Saved.ChatRelayWebhookUrl);
    }
}
