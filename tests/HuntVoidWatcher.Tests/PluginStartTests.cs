using Dalamud.Bindings.ImGui;
using Dalamud.StandIn;
using FFXIVClientStructs.StandIn;

namespace HuntVoidWatcher.Tests;

public sealed class PluginStartTests
{
    [Fact]
    public void LoadsWithoutSavedConfigurationAndSavesDefaults()
    {
        using var harness = new PluginHarness().Load();

        Assert.Equal(new ObserverConfiguration().HeartbeatMinutes, harness.Saved.HeartbeatMinutes);
        Assert.False(harness.Saved.AccessUnlockedOnce);
    }

    [Fact]
    public void LoadsSavedConfigurationAndClampsIt()
    {
        using var harness = new PluginHarness(c =>
        {
            c.HeartbeatMinutes = 1;
            c.ChatRelayWebhookUrl = "http://127.0.0.1:1/api/webhooks/1/t";
            c.TrackingSampleSeconds = 2;
        }).Load();

        // Values below range are clamped when loaded. A heartbeat of 1 becomes 5 minutes, and 2
        // sample seconds are stored as 2000 milliseconds.
        Assert.Equal(5, harness.Saved.HeartbeatMinutes);
        Assert.Equal(2000, harness.Saved.TrackingSampleMilliseconds);
        Assert.Equal("http://127.0.0.1:1/api/webhooks/1/t", harness.Saved.ChatRelayWebhookUrl);
    }

    [Fact]
    public void SettingsSaveStoresWhatWasTyped()
    {
        using var harness = new PluginHarness(c => c.AccessUnlockedOnce = true).Load();
        harness.Framework.RequestOpenConfigUi();
        Assert.Contains(harness.Draw(), l => l.Contains("[Tab] General"));

        ImGuiStandIn.SelectTab("Chat Relay");
        harness.Draw();
        ImGuiStandIn.Type("##chatRelayWebhook", "http://127.0.0.1:9/api/webhooks/2/x");
        harness.Draw();
        ImGuiStandIn.Click("Save");
        harness.Draw();

        // Save must leave no typed value waiting to be applied.
        Assert.Equal(0, ImGuiStandIn.PendingCount);
        Assert.Equal("http://127.0.0.1:9/api/webhooks/2/x", harness.Saved.ChatRelayWebhookUrl);
    }

    [Fact]
    public void UnlockGateRefusesBlankAndAnyKeyThenCoolsDownAndStaysShut()
    {
        using var harness = new PluginHarness().Load();
        harness.Framework.RequestOpenConfigUi();

        // Types the key, clicks Unlock, then draws once more so the result message is on screen.
        string TryKey(string key)
        {
            ImGuiStandIn.Type("##accessKeyInput", key);
            harness.Draw();
            ImGuiStandIn.Click("Unlock");
            harness.Draw();
            return string.Join("\n", harness.Draw());
        }

        Assert.Contains("Key is empty.", TryKey(""));
        Assert.Contains("Invalid key.", TryKey("open sesame"));
        Assert.Contains("Invalid key.", TryKey("hunter2"));
        // After three refusals, the fourth attempt meets the cooldown. The button is disabled, no
        // tab is drawn and nothing is unlocked.
        var cooling = TryKey("anything");
        Assert.Contains("Please wait before retrying.", cooling);
        Assert.Contains("(disabled)", cooling);
        Assert.DoesNotContain("[Tab]", cooling);
        Assert.False(harness.Saved.AccessUnlockedOnce);
    }

    [Fact]
    public void ReloginClicksThroughTitleScreenAfterDisconnectCode()
    {
        using var harness = new PluginHarness(c =>
        {
            c.RelogAfterDisconnect = true;
            c.SkipDataCenterSelectionOnRelogin = true;
        }).Load();
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        harness.Frames();
        GameMemory.AddButton("_TitleMenu", 4);
        GameMemory.SetVisible("_TitleMenu", true);
        // The logged-in character is listed second among the lobby characters.
        GameMemory.SetLobbyCharacters([(0UL, "Someone Else", 72), (0UL, "Alisaie Leveilleur", 72)]);
        GameMemory.SetVisible("_CharaSelectListMenu", true);
        GameMemory.SetVisible("SelectYesno", true);

        // Code 90002 is the disconnect case this test relies on; the plain logout in the next test
        // uses 0.
        harness.Framework.LogOut(2, 90002);
        // Four frames about a second apart let the title menu, the character list and the confirm
        // dialog each be answered in turn.
        for (var step = 0; step < 4; step++)
        {
            harness.Frames();
            Thread.Sleep(1050);
        }

        Assert.Equal(
            ["_TitleMenu: event ButtonClick param=4", "_CharaSelectListMenu: callback 29,0,1", "SelectYesno: callback 0"],
            GameMemory.Log);
    }

    [Fact]
    public void ReloginDoesNothingAfterManualLogout()
    {
        using var harness = new PluginHarness(c => c.RelogAfterDisconnect = true).Load();
        harness.Framework.LogIn(new StandInPlayer("Alisaie Leveilleur", 72, 72), 134);
        harness.Frames();
        GameMemory.AddButton("_TitleMenu", 4);
        GameMemory.SetVisible("_TitleMenu", true);

        // A plain logout with no error code must leave every addon untouched.
        harness.Framework.LogOut(1, 0);
        harness.Frames(3);

        Assert.Empty(GameMemory.Log);
    }
}
