using System.Numerics;
using System.Runtime.InteropServices;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Text;
using Dalamud.StandIn;
using FFXIVClientStructs.StandIn;
using HuntVoidWatcher.StandIns;

namespace HuntVoidWatcher.Tests;

public sealed class SmobAlertTests : IDisposable
{
    private readonly StandInServer _server = StandInServer.Start();

    public SmobAlertTests() => _server.Log = TextWriter.Null;

    public void Dispose() => _server.Dispose();

    private string Webhook(string id) => $"{_server.BaseUrl}/api/webhooks/{id}/token";

    /// <summary>
    /// Names come from the server's hunt site and S marks post to webhook "1". Area search and
    /// screenshots are off unless a test turns them on, so only alerts are sent.
    /// </summary>
    private PluginHarness Load(Action<ObserverConfiguration>? configure = null) => new PluginHarness(c =>
    {
        c.HuntNameSourceBaseUrl = _server.HuntSiteUrl;
        c.SmobWebhookUrl = Webhook("1");
        c.EnableAreaSearchCommand = false;
        c.EnableAreaSearchScreenshot = false;
        configure?.Invoke(c);
    }).Load();

    /// <summary>
    /// Polls every 50 ms and fails once the time runs out, 8 seconds by default.
    /// </summary>
    private static void WaitUntil(Func<bool> condition, int milliseconds = 8000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void SmobAppearsIsEngagedAndDefeated()
    {
        using var harness = Load(c =>
        {
            c.EnableHighlightNotifications = true;
            c.HighlightWebhookUrl = Webhook("9");
        });
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72) { Position = new Vector3(95, 0, 100) }, 956);
        var mark = new StandInNpc("Burfurlur the Canny", 10617) { Position = new Vector3(100, 0, 100) };
        harness.Framework.Objects.Add(mark);
        harness.Frames();

        WaitUntil(() => _server.Messages("1").Count == 1);
        var detected = _server.Messages("1")[0];
        Assert.Contains("Detected / Alive", detected.EmbedsJson);
        // The detection carries one attachment, and the embed refers to that attachment's URL.
        Assert.Single(detected.Attachments);
        Assert.Contains(detected.Attachments[0].Url, detected.EmbedsJson);
        // With highlights on, a separate notice also goes to webhook "9".
        WaitUntil(() => _server.Messages("9").Count > 0);

        // Losing HP turns the same message into Engaged by editing it, not by posting again.
        mark.CurrentHp = 40_000;
        harness.Frames(3);
        WaitUntil(() => _server.Messages("1")[0].EmbedsJson.Contains("Engaged"));
        Assert.Contains("Alisaie Leveilleur", _server.Messages("1")[0].EmbedsJson);
        // Waits so that any further edit would show. The extra frames must cause exactly one edit.
        Thread.Sleep(300);
        Assert.Equal(1, _server.Messages("1")[0].EditCount);

        // At zero HP, Defeated arrives as a new, second message.
        mark.CurrentHp = 0;
        harness.Frames();
        WaitUntil(() => _server.Messages("1").Count == 2);
        Assert.Contains("Defeated", _server.Messages("1")[1].EmbedsJson);
    }

    [Fact]
    public void AAndBMarksGoToTheirWebhooksAndNearDuplicatesAreNotPostedAgain()
    {
        using var harness = Load(c =>
        {
            c.EnableAmobAlert = true;
            c.AmobWebhookUrl = Webhook("2");
            c.EnableBmobAlert = true;
            c.BmobWebhookUrl = Webhook("3");
        });
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 956);
        // The same mark listed twice, a few steps apart, in one frame: the second is suppressed.
        var first = new StandInNpc("Storsie", 10628) { Position = new Vector3(0, 0, 0) };
        // Offset by 3 on both X and Z, so about 4.2 units from the first.
        var twin = new StandInNpc("Storsie", 10628) { Position = new Vector3(3, 0, 3) };
        harness.Framework.Objects.AddRange([first, twin, new StandInNpc("Green Archon", 10698) { Position = new Vector3(300, 0, 0) }]);
        harness.Frames();
        WaitUntil(() => _server.Messages("2").Count == 1 && _server.Messages("3").Count == 1);
        // A second frame with both still in view must not post again.
        harness.Frames();
        Thread.Sleep(300);
        Assert.Single(_server.Messages("2"));

        // The mark comes back into view under a new object id a few steps away: its message is taken over.
        harness.Framework.Objects.Remove(first);
        harness.Framework.Objects.Remove(twin);
        // About 7.1 units from where the first was seen. With 50,000 HP, the taken-over message
        // turns into Engaged.
        var again = new StandInNpc("Storsie", 10628) { Position = new Vector3(5, 0, 5), CurrentHp = 50_000 };
        harness.Framework.Objects.Add(again);
        harness.Frames();
        WaitUntil(() => _server.Messages("2")[0].EmbedsJson.Contains("Engaged"));

        // About 849 units away, so the same name counts as another mark and gets its own message.
        harness.Framework.Objects.Add(new StandInNpc("Storsie", 10628) { Position = new Vector3(-600, 0, 600) });
        harness.Frames();
        WaitUntil(() => _server.Messages("2").Count == 2);
        Thread.Sleep(300);
        Assert.Equal(2, _server.Messages("2").Count);
        Assert.Single(_server.Messages("3"));
        Assert.Empty(_server.Messages("1"));
    }

    [Fact]
    public void RankComesFromNameIdThenNameThenNormalizedNameAndOwnedOrUnknownNpcsAreIgnored()
    {
        using var harness = Load(c =>
        {
            c.EnableAmobAlert = true;
            c.AmobWebhookUrl = Webhook("2");
            c.EnableBmobAlert = true;
            c.BmobWebhookUrl = Webhook("3");
        });
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 956);
        // Name id 0 forces a lookup by name, and "HULDER" matches only once normalized. "Renamed"
        // keeps the B rank of its name id, while the owned Storsie and the unknown Wolf post
        // nothing.
        harness.Framework.Objects.AddRange(
        [
            new StandInNpc("narrow rift", 0),
            new StandInNpc("HULDER", 0) { Position = new Vector3(200, 0, 0) },
            new StandInNpc("Renamed", 10698) { Position = new Vector3(400, 0, 0) },
            new StandInNpc("Storsie", 10628) { Position = new Vector3(600, 0, 0), OwnerId = 0x10000001 },
            new StandInNpc("Wolf", 0) { Position = new Vector3(800, 0, 0) },
        ]);
        harness.Frames();

        // Exactly three messages, one per webhook, show that the owned and unknown NPCs were
        // dropped.
        WaitUntil(() => _server.Messages().Count == 3);
        Thread.Sleep(300);
        Assert.Contains("narrow rift", Assert.Single(_server.Messages("1")).EmbedsJson);
        Assert.Contains("HULDER", Assert.Single(_server.Messages("2")).EmbedsJson);
        Assert.Contains("Renamed", Assert.Single(_server.Messages("3")).EmbedsJson);
    }

    [Fact]
    public void WorldFilterSkipsMarksSeenAwayFromTheAllowedWorlds()
    {
        // The player's two world ids differ. Under HomeWorldOnly, neither the visible mark nor the
        // spawn message may post.
        using var harness = Load(c => c.SmobWorldFilterMode = ObserverConfiguration.SmobWorldFilterModeType.HomeWorldOnly);
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 79), 956);
        harness.Framework.Objects.Add(new StandInNpc("Burfurlur the Canny", 10617));
        harness.Frames(3);
        harness.Framework.SendChat(XivChatType.SystemMessage, "", "You sense the presence of a powerful mark...");
        Thread.Sleep(500);
        Assert.Empty(_server.Messages());
    }

    [Fact]
    public void SpawnMessageAloneRaisesAnSAlert()
    {
        using var harness = Load();
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 960);
        // The same text in Say is ignored. Only the system message raises the alert.
        harness.Framework.SendChat(XivChatType.Say, "Someone", "You sense the presence of a powerful mark...");
        harness.Framework.SendChat(XivChatType.SystemMessage, "", "You sense the presence of a powerful mark...");

        WaitUntil(() => _server.Messages("1").Count == 1);
        Thread.Sleep(300);
        var message = Assert.Single(_server.Messages("1"));
        Assert.Contains("Ultima Thule", message.Content);
    }

    [Fact]
    public void RefusedPermissionSendsNothing()
    {
        // A gate entry stamped with the current time makes the permission endpoint refuse this
        // mark.
        _server.Permission.Properties.SetProperty("hvw_gate:956:hunt:S-mob:956:0:burfurlurthecanny", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        using var harness = Load(c =>
        {
            c.WebAppPermissionEndpointUrl = _server.BaseUrl + "/macros/s/permission/exec";
            c.EnableDebugLog = true;
        });
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 956);
        harness.Framework.Objects.Add(new StandInNpc("Burfurlur the Canny", 10617));
        harness.Frames();

        WaitUntil(() => harness.Framework.Log.Lines.ToArray().Any(l => l.Contains("skipped by permission API")));
        Assert.Empty(_server.Messages());
    }

    [Fact]
    public void LostWaitsForTheRanksDelayButATerritoryChangeMarksItAtOnce()
    {
        using var harness = Load(c =>
        {
            c.EnableAmobAlert = true;
            c.AmobWebhookUrl = Webhook("2");
            c.AmobLostDelayMinutes = 1;
        });
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 956);
        var mark = new StandInNpc("Storsie", 10628);
        harness.Framework.Objects.Add(mark);
        harness.Frames();
        WaitUntil(() => _server.Messages("2").Count == 1);

        harness.Framework.Objects.Remove(mark);
        harness.Frames();
        // About 4.5 seconds after the mark vanishes, far short of the one-minute delay, the
        // message must not read Lost yet.
        Thread.Sleep(4200);
        harness.Frames();
        Thread.Sleep(300);
        Assert.DoesNotContain("Lost", _server.Messages("2")[0].EmbedsJson);

        // Leaving the territory marks the mark Lost without waiting for the delay.
        harness.Framework.ChangeTerritory(957);
        WaitUntil(() => _server.Messages("2")[0].EmbedsJson.Contains("Lost"));
    }

    [Fact]
    public void SonarLinesForAnSRankAndAFatePostAfterTheDelay()
    {
        using var harness = Load(c =>
        {
            c.EnableSonarFallback = true;
            c.SonarFallbackDelaySeconds = 1;
            c.EnableFateMonitoring = true;
            c.FateWebhookUrl = Webhook("4");
        });
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        harness.Framework.SendChat(XivChatType.Echo, "Sonar", "Rank S: Sphatika Thavnair (24.5, 12.3) <Tonberry>");
        harness.Framework.SendChat(XivChatType.Echo, "Sonar", "FATE: Devout Pilgrims vs. Daivadipa Thavnair (20.1, 30.2) <Tonberry> (45% with 12:34 remaining)");
        harness.Frames();
        // Still within the one-second sonar delay, so nothing has been posted yet.
        Thread.Sleep(300);
        Assert.Empty(_server.Messages());

        // About 1.2 seconds in total have passed, beyond the delay.
        Thread.Sleep(900);
        harness.Frames();
        WaitUntil(() => _server.Messages("1").Count == 1 && _server.Messages("4").Count == 1);
        Assert.Contains("Sphatika", _server.Messages("1")[0].EmbedsJson);
        Assert.Contains("Devout Pilgrims vs. Daivadipa", _server.Messages("4")[0].EmbedsJson);
    }

    [Fact]
    public void TestButtonPostsTheMapWithThePlayersMarkerAndReportsAnEmptyWebhook()
    {
        using var harness = Load(c => c.AccessUnlockedOnce = true);
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72) { Position = new Vector3(400, 0, -500) }, 956);
        harness.Framework.RequestOpenConfigUi();
        harness.Draw();
        ImGuiStandIn.SelectTab("S-mob");
        harness.Draw();
        ImGuiStandIn.Click("Save and Run Notification Test");
        harness.Draw();

        WaitUntil(() => _server.Messages("1").Count == 1);
        var message = _server.Messages("1")[0];
        // The player at X 400, Z -500 is reported as X=729, Y=268.
        Assert.Contains("`X=729, Y=268`", message.Content);
        Assert.Contains("`CurrentPlayer`", message.Content);
        Assert.Single(message.Attachments);

        // An empty webhook makes the next test fail with a logged reason, and no second message is
        // posted.
        ImGuiStandIn.Type("##smobWebhook", "");
        harness.Draw();
        ImGuiStandIn.Click("Save and Run Notification Test");
        harness.Draw();
        WaitUntil(() => harness.Framework.Log.Lines.ToArray().Any(l => l.Contains("S-mob test notification failed") && l.Contains("webhook URL is empty")));
        Assert.Single(_server.Messages());
    }

    [Fact]
    public void CommandWritesTheCandidateListAndTheBattleNpcSnapshot()
    {
        using var harness = Load();
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 956);
        harness.Framework.Objects.Add(new StandInNpc("Storsie", 10628));

        Assert.True(harness.Framework.RunCommand("/hvw smoblist"));
        Assert.True(harness.Framework.RunCommand("/hvw npcsnapshot"));

        // Each command prints one chat line that ends in ": " followed by the written file's path.
        var paths = harness.Framework.PrintedChat.Select(line => line[(line.IndexOf(": ") + 2)..]).ToArray();
        Assert.Equal(2, paths.Length);
        Assert.Contains("Burfurlur the Canny", File.ReadAllLines(paths[0]));
        Assert.Contains(File.ReadAllLines(paths[1]), line => line.StartsWith("name=\"Storsie\" nameId=10628") && line.Contains("inA=True"));
    }

    /// <summary>The user32 stand-in's handle: the user last gave input this long ago.</summary>
    [DllImport("user32.dll")]
    private static extern void StandInSetIdleMilliseconds(uint milliseconds);

    [Fact]
    public void SAlertIsFollowedBySeaAndTheSearchResultsInChunks()
    {
        using var harness = Load(c =>
        {
            c.EnableAreaSearchCommand = true;
            c.AreaSearchPreCommandDelaySeconds = 0;
        });
        // Registering the chat box function lets the plug-in issue /sea.
        harness.Framework.RegisterSignature("*", GameMemory.ChatBoxFunction);
        // Once /sea reaches the chat box, 45 search results become available, all on world 72 in
        // territory 956.
        Action<string, string> answer = (addon, _) =>
        {
            if (addon == "ChatBox")
                GameMemory.SetSearchResults(Enumerable.Range(1, 45).Select(i => ($"Player {i:D2}", (ushort)72, (ushort)956, 1ul << 47)).ToArray());
        };
        GameMemory.Recorded += answer;
        try
        {
            harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 956);
            harness.Framework.Objects.Add(new StandInNpc("Burfurlur the Canny", 10617));
            harness.Frames();
            // Three messages are expected: the alert, then the search results in two parts.
            WaitUntil(() => _server.Messages("1").Count == 3);
        }
        finally
        {
            GameMemory.Recorded -= answer;
        }

        Assert.Equal(["ChatBox: command /sea"], GameMemory.Log);
        var first = _server.Messages("1")[1].Content.Split('\n');
        var second = _server.Messages("1")[2].Content.Split('\n');
        Assert.Contains("Captured: 45", first);
        Assert.Contains("Data Source: InfoProxy(filtered)", first);
        Assert.Equal("Player 01@Tonberry - Labyrinthos [Online]", first[first.ToList().IndexOf("[1/2]") + 1]);
        // The first part holds 40 names after its "[1/2]" header, and the remaining 5 go to the
        // second part.
        Assert.Equal(40, first.Length - first.ToList().IndexOf("[1/2]") - 1);
        Assert.Equal(["[2/2]", "Player 41@Tonberry - Labyrinthos [Online]", "Player 42@Tonberry - Labyrinthos [Online]", "Player 43@Tonberry - Labyrinthos [Online]", "Player 44@Tonberry - Labyrinthos [Online]", "Player 45@Tonberry - Labyrinthos [Online]"], second);
    }

    [Fact]
    public void FollowupIsSkippedWhenCommandAndScreenshotAreOffOrPaused()
    {
        // The first case has everything off. The second has both on but paused for five more
        // minutes. Either way only the alert is sent and /sea is never issued.
        foreach (var configure in new Action<ObserverConfiguration>[]
        {
            _ => { },
            c =>
            {
                c.EnableAreaSearchCommand = true;
                c.EnableAreaSearchScreenshot = true;
                c.AreaSearchTemporaryDisableUntilUnixSeconds = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds();
            },
        })
        {
            // Each case uses its own server so message counts do not carry over.
            using var server = StandInServer.Start();
            server.Log = TextWriter.Null;
            using var harness = Load(c =>
            {
                configure(c);
                c.SmobWebhookUrl = server.BaseUrl + "/api/webhooks/1/token";
                c.AreaSearchPreCommandDelaySeconds = 0;
            });
            harness.Framework.RegisterSignature("*", GameMemory.ChatBoxFunction);
            harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 956);
            harness.Framework.Objects.Add(new StandInNpc("Burfurlur the Canny", 10617));
            harness.Frames();
            WaitUntil(() => server.Messages("1").Count == 1);
            Thread.Sleep(500);
            Assert.Single(server.Messages("1"));
            Assert.Empty(GameMemory.Log);
        }
    }

    [Fact]
    public void OverlayTogglesSaveOpenTheSettingsAndKeepADraggedPosition()
    {
        // Input reports 300 seconds idle.
        StandInSetIdleMilliseconds(300_000);
        using (var harness = Load())
        {
            var lines = harness.Draw();
            Assert.Contains("  [TextDisabled] Eff:OFF  Pause -", lines);

            ImGuiStandIn.Toggle("Sea");
            ImGuiStandIn.Toggle("Auto");
            ImGuiStandIn.Type("Pause m", "30");
            harness.Draw();
            // Typed in minutes and saved as seconds, so 3 becomes 180.
            ImGuiStandIn.Type("Idle m", "3");
            ImGuiStandIn.Drag("##HvwAreaSearchCompact", 25, 10);
            lines = harness.Draw();
            // Enabling Sea makes the effective state read ON.
            Assert.Contains("  [TextDisabled] Eff:ON  Pause -", lines);
            Assert.True(harness.Saved.EnableAreaSearchCommand);
            Assert.True(harness.Saved.AreaSearchAutoToggleByInputIdle);
            Assert.Equal(30, harness.Saved.AreaSearchTemporaryDisableMinutes);
            Assert.Equal(180, harness.Saved.AreaSearchAutoIdleThresholdSeconds);

            ImGuiStandIn.Click("Cog");
            harness.Draw();
            Assert.Contains(harness.Draw(), l => l.StartsWith("[Window] HuntVoidWatcher Config"));
            // Waits just over a second so the dragged position gets saved.
            Thread.Sleep(1100);
            harness.Draw();
            Assert.Equal((25f, 10f), (harness.Saved.AreaSearchCompactOverlayPosX, harness.Saved.AreaSearchCompactOverlayPosY));
        }
    }

    [Fact]
    public void ControlStateFollowsPauseAndInputIdleTime()
    {
        // 200 seconds idle with auto toggle on reads as effectively ON.
        StandInSetIdleMilliseconds(200_000);
        using var harness = Load(c =>
        {
            c.EnableAreaSearchCommand = true;
            c.AreaSearchAutoToggleByInputIdle = true;
        });
        var lines = harness.Draw();
        Assert.Contains("  [TextDisabled] Eff:ON  Pause -", lines);
        Assert.Contains("  [TextDisabled] Idle 200s", lines);

        // At 5 seconds idle, auto toggle turns the effective state OFF.
        StandInSetIdleMilliseconds(5_000);
        lines = harness.Draw();
        Assert.Contains("  [TextDisabled] Eff:OFF  Pause -", lines);
        Assert.Contains("  [TextDisabled] Auto OFF (5s)", lines);

        StandInSetIdleMilliseconds(0);
        ImGuiStandIn.Toggle("Auto");
        // Pause lasts 15 minutes by default. It is saved as an end time in Unix seconds, 14 to 15
        // minutes ahead.
        ImGuiStandIn.Click("Pause");
        harness.Draw();
        lines = harness.Draw();
        Assert.Contains("  [TextDisabled] Eff:OFF  Pause 15m", lines);
        Assert.InRange(harness.Saved.AreaSearchTemporaryDisableUntilUnixSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 14 * 60, 15 * 60);

        ImGuiStandIn.Click("Resume");
        harness.Draw();
        Assert.Contains("  [TextDisabled] Eff:ON  Pause -", harness.Draw());
        // Resume clears the saved end time to 0.
        Assert.Equal(0, harness.Saved.AreaSearchTemporaryDisableUntilUnixSeconds);
    }
}
