using Dalamud.Bindings.ImGui;
using Dalamud.StandIn;
using HuntVoidWatcher.StandIns;

namespace HuntVoidWatcher.Tests;

public sealed class FateMonitorTests : IDisposable
{
    private readonly StandInServer _server = StandInServer.Start();

    public FateMonitorTests() => _server.Log = TextWriter.Null;

    public void Dispose() => _server.Dispose();

    private PluginHarness LoadLoggedIn(Action<ObserverConfiguration> configure)
    {
        var harness = new PluginHarness(c =>
        {
            c.EnableFateMonitoring = true;
            c.FateWebhookUrl = _server.BaseUrl + "/api/webhooks/1/fate";
            configure(c);
        }).Load();
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        return harness;
    }

    private void UseHighlightFeed(ObserverConfiguration c)
    {
        c.EnableHighlightNotifications = true;
        c.HighlightWebhookUrl = _server.BaseUrl + "/api/webhooks/2/highlight";
        c.WebAppPermissionEndpointUrl = _server.BaseUrl + "/macros/s/permission/exec";
    }

    private static void RunUntil(PluginHarness harness, Func<bool> done)
    {
        // Runs frames every 20 ms for up to 10 s. The final assert turns a timeout into a test
        // failure.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < deadline)
        {
            harness.Frames();
            Thread.Sleep(20);
        }

        Assert.True(done());
    }

    /// <summary>
    /// Webhook 1 is the fate feed and webhook 2 is the highlight feed.
    /// </summary>
    private IReadOnlyList<StoredMessage> Fate => _server.Messages("1");

    /// <summary>
    /// Deleted highlights are left out, so a replaced highlight no longer counts.
    /// </summary>
    private string[] LiveHighlights => _server.Messages("2").Where(m => !m.Deleted).Select(m => m.Content).ToArray();

    private static StandInFate AddFate(PluginHarness harness, ushort id, string name, byte progress = 0, int secondsLeft = 900)
    {
        var fate = new StandInFate(id, name, 134) { Progress = progress };
        fate.SetSecondsLeft(secondsLeft);
        harness.Framework.Fates.Add(fate);
        return fate;
    }

    [Fact]
    public void WatchedFatePostsMapThenEditsTheSamePostToCompleteWithHighlightFeed()
    {
        using var harness = LoadLoggedIn(c =>
        {
            c.WatchedFates = "831";
            c.FateMapNotifyIdsCsv = "831";
            UseHighlightFeed(c);
        });
        // 196 is not watched, so only 831 may post.
        AddFate(harness, 196, "He Taketh It with His Eyes");
        var fate = AddFate(harness, 831, "Foxy Lady");

        RunUntil(harness, () => Fate.Count == 1 && LiveHighlights.Any(h => h.StartsWith("🔵")));
        Assert.Single(Fate[0].Attachments);
        Assert.Contains("Status: spawned", Fate[0].EmbedsJson);
        // The spawn post carries one attachment, and its embed refers to that attachment's URL.
        Assert.Contains(Fate[0].Attachments[0].Url, Fate[0].EmbedsJson);

        // The spawn send clears its in-flight mark just after the post lands; a start seen before that is not edited in.
        Thread.Sleep(100);
        fate.Progress = 50;
        // The start highlight must replace the spawn one, leaving exactly one live highlight.
        RunUntil(harness, () => LiveHighlights is [var start] && start.StartsWith("🟡"));
        fate.Progress = 100;
        RunUntil(harness, () => Fate[0].EmbedsJson.Contains("Status: completed"));
        harness.Framework.Fates.Remove(fate);
        // EmbedsJson is JSON text, so the newline appears as \n. This tells "complete" apart from
        // "completed".
        RunUntil(harness, () => Fate[0].EmbedsJson.Contains("Status: complete\\n") && LiveHighlights.Any(h => h.StartsWith("✅")));

        // The whole lifecycle edits one fate post and never adds a second.
        Assert.Single(Fate);
        Assert.Contains("Foxy Lady", Fate[0].Username);
        Assert.Contains(Fate[0].Attachments[0].Url, Fate[0].EmbedsJson);
        Assert.Equal(["✅"], LiveHighlights.Select(h => h[..1]));
    }

    [Fact]
    public void WatchListMatchesByIdExactNameAndNormalizedNameOnly()
    {
        // Fate 831 matches by id. The second line differs from the fate's name only in case. The
        // third uses full-width letters, an ideographic space and curly quotes. All three must
        // match, and 505 must not.
        using var harness = LoadLoggedIn(c => c.WatchedFates = "831\nhe taketh it with his eyes\n“ＤＥＶＯＵＴ　Pilgrims vs. Daivadipa”");
        AddFate(harness, 831, "Foxy Lady");
        AddFate(harness, 196, "He Taketh It with His Eyes");
        AddFate(harness, 1717, "Devout Pilgrims vs. Daivadipa");
        AddFate(harness, 505, "Unwatched");

        RunUntil(harness, () => Fate.Count == 3);
        harness.Frames();
        // An extra frame and wait let a post for the unwatched 505 show up if one were sent.
        Thread.Sleep(200);

        Assert.Equal(
            ["[Middle La Noscea] Devout Pilgrims vs. Daivadipa", "[Middle La Noscea] Foxy Lady", "[Middle La Noscea] He Taketh It with His Eyes"],
            Fate.Select(m => m.Username!).Order());
    }

    [Fact]
    public void EndIsCompleteAtHighProgressOrTimeLeftDespawnOtherwiseAndInterruptedOnLeaving()
    {
        using var harness = LoadLoggedIn(c =>
        {
            c.WatchedFates = "831\n196\n1717\n505";
            UseHighlightFeed(c);
        });
        // 96% with 1 s left ends as complete at 100%. 40% with 2 s left ends as despawn. 40% with
        // 300 s left ends as complete. Left Behind is still present when the area changes, so it
        // ends as interrupted.
        var nearlyDone = AddFate(harness, 831, "Foxy Lady", progress: 96, secondsLeft: 1);
        var timedOut = AddFate(harness, 196, "He Taketh It with His Eyes", progress: 40, secondsLeft: 2);
        var endedEarly = AddFate(harness, 1717, "Devout Pilgrims vs. Daivadipa", progress: 40, secondsLeft: 300);
        AddFate(harness, 505, "Left Behind", progress: 10);
        RunUntil(harness, () => Fate.Count == 4);

        harness.Framework.Fates.RemoveAll(f => f == nearlyDone || f == timedOut || f == endedEarly);
        RunUntil(harness, () => Fate.Count(m => m.EditCount > 0) == 3);
        // The area changes only after the three removals are edited in, so Left Behind alone ends
        // by leaving.
        harness.Framework.ChangeTerritory(956);
        RunUntil(harness, () => Fate.All(m => m.EditCount > 0));

        string Status(string name) => Fate.Single(m => m.Username!.EndsWith(name)).EmbedsJson;
        Assert.Contains("Progress: 100%", Status("Foxy Lady"));
        Assert.Contains("Status: complete\\n", Status("Foxy Lady"));
        Assert.Contains("Status: despawn\\n", Status("He Taketh It with His Eyes"));
        Assert.Contains("Status: complete\\n", Status("Devout Pilgrims vs. Daivadipa"));
        Assert.Contains("Status: monitoring interrupted\\n", Status("Left Behind"));
        // Left Behind is expected to leave no live highlight, so only three remain.
        RunUntil(harness, () => LiveHighlights.Length == 3 && LiveHighlights.All(h => h[0] is '✅' or '❌'));
        string Highlight(string name) => LiveHighlights.Single(h => h.Contains(name))[..1];
        Assert.Equal("✅", Highlight("Foxy Lady"));
        Assert.Equal("❌", Highlight("He Taketh It with His Eyes"));
        Assert.Equal("✅", Highlight("Devout Pilgrims vs. Daivadipa"));
    }

    [Fact]
    public void RefusedReportPermissionKeepsTheClientSilentToTheEnd()
    {
        // Setting this property to the current time makes the permission script refuse the report
        // for fate 831.
        _server.Permission.Properties.SetProperty("hvw_gate:134:fate:831:134:0", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        using var harness = LoadLoggedIn(c =>
        {
            c.WatchedFates = "831";
            c.WebAppPermissionEndpointUrl = _server.BaseUrl + "/macros/s/permission/exec";
            // The debug log is on because the test waits for the suppression line in it.
            c.EnableDebugLog = true;
        });
        var fate = AddFate(harness, 831, "Foxy Lady");
        RunUntil(harness, () => harness.Framework.Log.Lines.Any(l => l.Contains("suppressed by permission API")));

        fate.Progress = 100;
        harness.Frames();
        harness.Framework.Fates.Remove(fate);
        harness.Frames();
        Thread.Sleep(300);

        // After a refusal, neither completion nor removal may produce a fate post.
        Assert.Empty(Fate);
    }

    [Fact]
    public void FateTabTestButtonPostsToFateWebhook()
    {
        using var harness = LoadLoggedIn(c => c.AccessUnlockedOnce = true);
        harness.Framework.RequestOpenConfigUi();
        ImGuiStandIn.SelectTab("FATE");
        harness.Draw();
        ImGuiStandIn.Click("Save and Run Notification Test");
        harness.Draw();

        RunUntil(harness, () => Fate.Count == 1);
        Assert.Contains("FATE test notification", Fate[0].Content);
    }
}
