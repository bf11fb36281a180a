using System.Numerics;
using System.Text.Json.Nodes;
using Dalamud.Game.Text;
using Dalamud.StandIn;
using HuntVoidWatcher.StandIns;

namespace HuntVoidWatcher.Tests;

public sealed class CharacterTrackingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own server on a free port and
    /// sees only its own messages.
    /// </summary>
    private readonly StandInServer _server = StandInServer.Start();

    public CharacterTrackingTests() => _server.Log = TextWriter.Null;

    public void Dispose() => _server.Dispose();

    private PluginHarness Load(string tracked, float deltaThreshold = 0.05f, bool highlights = false) =>
        new PluginHarness(c =>
        {
            c.EnableCharacterTracking = true;
            c.CharacterTrackingWebhookUrl = _server.BaseUrl + "/api/webhooks/7/tracking";
            c.TrackedCharacters = tracked;
            c.TrackingRadius = 50;
            c.TrackingLostSeconds = 3;
            // Sample waits 120 ms, just past this 100 ms interval, so each Sample call takes one
            // sample.
            c.TrackingSampleMilliseconds = 100;
            c.TrackingPositionDeltaThreshold = deltaThreshold;
            c.EnableHighlightNotifications = highlights;
            c.HighlightWebhookUrl = _server.BaseUrl + "/api/webhooks/8/highlight";
        }).Load();

    private static StandInPlayer Player(PluginHarness harness, string name, uint homeWorld, float x)
    {
        var player = new StandInPlayer(name, homeWorld, homeWorld) { Position = new Vector3(x, 0, 10) };
        harness.Framework.Objects.Add(player);
        return player;
    }

    /// <summary>A sample tick: waits out TrackingSampleMilliseconds, then runs a frame.</summary>
    private static void Sample(PluginHarness harness, int waitMilliseconds = 120)
    {
        Thread.Sleep(waitMilliseconds);
        harness.Frames();
    }

    private IReadOnlyList<StoredMessage> WaitForMessages(string webhookId, int count)
    {
        // Polls for up to 60 × 50 ms = 3 s, then returns whatever has arrived.
        for (var i = 0; i < 60 && _server.Messages(webhookId).Count < count; i++)
            Thread.Sleep(50);
        return _server.Messages(webhookId);
    }

    private static JsonNode PostedLog(StoredMessage message) => JsonNode.Parse(message.Attachments.Single().Bytes)!;

    [Fact]
    public void TrackedCharacterIsDetectedFollowedAndPostedWhenLost()
    {
        using var harness = Load("Thancred Waters", highlights: true);
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        var thancred = Player(harness, "Thancred Waters", 72, 0);
        Player(harness, "Urianger Augurelle", 72, 5);
        // The first frame finds Thancred, who is tracked. Urianger is in range but untracked, so
        // he must never appear in any post.
        harness.Frames();

        thancred.Position = new Vector3(20, 0, 10);
        harness.Framework.SendChat(XivChatType.Say, "Thancred Waters", "Over here!");
        harness.Framework.SendChat(XivChatType.Say, "Urianger Augurelle", "Quite so.");
        Sample(harness);
        harness.Framework.Objects.Remove(thancred);
        // 3100 ms unseen is past TrackingLostSeconds = 3, so the log closes as lost and is posted.
        Sample(harness, 3100);

        var tracking = WaitForMessages("7", 2);
        var highlights = WaitForMessages("8", 2);
        Assert.Equal(2, tracking.Count);
        Assert.StartsWith("[追跡キャラ検知] Tonberry [Middle La Noscea] Thancred Waters@Tonberry", tracking[0].Content);
        Assert.StartsWith("[追跡キャラ消失] Tonberry [Middle La Noscea] Thancred Waters@Tonberry lost", tracking[1].Content);
        Assert.Equal(["👹", "👻"], highlights.Select(m => m.Content.Split(' ')[0]));
        Assert.DoesNotContain(tracking.Concat(highlights), m => m.Content.Contains("Urianger"));

        var log = PostedLog(tracking[1]);
        Assert.Equal("lost", (string?)log["EndReason"]);
        // One sample at the start position and one after the move to 20.
        Assert.Equal([0f, 20f], log["PositionSamples"]!.AsArray().Select(p => (float)p!["X"]!));
        Assert.Equal(2, log["ObservationSamples"]!.AsArray().Count);
        Assert.Equal("Over here!", (string?)log["ChatSamples"]!.AsArray().Single()!["Message"]);
    }

    [Fact]
    public void BareNameTracksEveryWorldAndNameAtWorldOnlyThatHomeWorld()
    {
        // The bare name matches Y'shtola from any world. The name@world entry must skip the
        // Thancred whose home world is 79.
        using var harness = Load("Thancred Waters@Tonberry\nY'shtola Rhul");
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        Player(harness, "Thancred Waters", 72, 0);
        Player(harness, "Thancred Waters", 79, 1);
        Player(harness, "Y'shtola Rhul", 79, 2);
        harness.Frames();

        WaitForMessages("7", 2);
        // The extra wait lets a surplus third post arrive, and the sequence comparison would then
        // fail on the count.
        Thread.Sleep(200);
        Assert.Equal(
            ["Thancred Waters@Tonberry", "Y'shtola Rhul@Kujata"],
            _server.Messages("7").Select(m => m.Content.Split("] ")[2].Split(" 検知")[0]).Order());
    }

    [Fact]
    public void LogClosesOnlyAfterTrackingLostSecondsUnseenAndReturningKeepsIt()
    {
        using var harness = Load("Thancred Waters");
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        var thancred = Player(harness, "Thancred Waters", 72, 0);
        harness.Frames();

        // 100 is past TrackingRadius = 50, so Thancred counts as unseen here.
        thancred.Position = new Vector3(100, 0, 10);
        Sample(harness, 1000);
        thancred.Position = new Vector3(0, 0, 10);
        Sample(harness);
        thancred.Position = new Vector3(100, 0, 10);
        // Back in range at 0, then unseen again for about 2.1 s. That is under 3 s from the last
        // sighting, so only the detection post may exist.
        Sample(harness, 2100);
        Thread.Sleep(200);
        Assert.Single(_server.Messages("7"));

        // A further 1 s makes about 3.1 s unseen, which closes the log.
        Sample(harness, 1000);
        var tracking = WaitForMessages("7", 2);
        Assert.Equal("lost", (string?)PostedLog(tracking[1])["EndReason"]);
    }

    [Fact]
    public void PositionIsSampledOnlyWhenMovedPastThresholdFromLastSample()
    {
        using var harness = Load("Thancred Waters", deltaThreshold: 1f);
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        var thancred = Player(harness, "Thancred Waters", 72, 0);
        harness.Frames();

        // A threshold of 1 is measured from the last sample, not the last frame. 0.5 from 0 is not
        // sampled, and 1.4 is 1.4 from 0, so it is sampled even though it is only 0.9 past 0.5.
        thancred.Position = new Vector3(0.5f, 0, 10);
        Sample(harness);
        thancred.Position = new Vector3(1.4f, 0, 10);
        Sample(harness);
        // Changing territory ends the log at once, without waiting out the lost time.
        harness.Framework.ChangeTerritory(138);

        var log = PostedLog(WaitForMessages("7", 2)[1]);
        Assert.Equal("territory_changed", (string?)log["EndReason"]);
        Assert.Equal([0f, 1.4f], log["PositionSamples"]!.AsArray().Select(p => (float)p!["X"]!));
        // There are three observations, one per frame, although only two positions were sampled.
        Assert.Equal(3, log["ObservationSamples"]!.AsArray().Count);
    }
}
