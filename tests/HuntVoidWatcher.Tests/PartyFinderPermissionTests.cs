using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.StandIn;
using HuntVoidWatcher.StandIns;

namespace HuntVoidWatcher.Tests;

public sealed class PartyFinderPermissionTests
{
    /// <summary>
    /// Every test loads the watcher with the Party Finder monitor on and posting to webhook "3".
    /// Debug logging is on so the permission decisions reach the framework log.
    /// </summary>
    private static PluginHarness LoadWatcher(StandInServer server, string permissionUrl) => new PluginHarness(c =>
    {
        c.EnablePartyFinderHuntMonitor = true;
        c.PartyFinderHuntWebhookUrl = server.BaseUrl + "/api/webhooks/3/t";
        c.WebAppPermissionEndpointUrl = permissionUrl;
        c.EnableDebugLog = true;
    }).Load();

    /// <summary>
    /// The one hunt listing reused wherever a repeat must be recognised. Territory 134 shows as
    /// "Middle La Noscea" in the posted text.
    /// </summary>
    private static StandInListing HuntListing() => new(4001, "Y'shtola Rhul", "S rank train", DutyCategory.TheHunt, 72, 134);

    [Fact]
    public void HuntListingIsPostedOnceAndOtherCategoriesAreIgnored()
    {
        using var server = QuietServer.Start();
        using var harness = LoadWatcher(server, server.BaseUrl + "/macros/s/permission/exec");

        harness.Framework.ShowListing(HuntListing());
        harness.Framework.ShowListing(new StandInListing(4002, "Urianger Augurelt", "dungeon run", DutyCategory.Dungeon, 72, 134));
        // The same listing is shown again. Only two messages are expected, so both this repeat and
        // the dungeon listing produce nothing.
        harness.Framework.ShowListing(HuntListing());
        harness.Framework.ShowListing(new StandInListing(4003, "Thancred Waters", "A rank", DutyCategory.TheHunt, 72, 155));

        Wait.Eventually(() => { harness.Frames(); return server.Messages("3").Count == 2; });
        Assert.Equal(
            ["Tonberry [Middle La Noscea] Y'shtola Rhul\nS rank train", "Tonberry [Coerthas Central Highlands] Thancred Waters\nA rank"],
            server.Messages("3").Select(m => m.Content));
    }

    [Fact]
    public void PermissionGateAllowsFirstReporterAndRefusesRepeatWithinCooldown()
    {
        using var server = QuietServer.Start();
        var permissionUrl = server.BaseUrl + "/macros/s/permission/exec";
        using (var first = LoadWatcher(server, permissionUrl))
        {
            first.Framework.ShowListing(HuntListing());
            Wait.Eventually(() => { first.Frames(); return server.Messages("3").Count == 1; });
        }

        // This load gets a fresh configuration folder, so the refusal can only come from what the
        // shared permission endpoint remembered.
        using var second = LoadWatcher(server, permissionUrl);
        second.Framework.ShowListing(HuntListing());
        Wait.Eventually(() => { second.Frames(); return second.Framework.Log.Lines.Any(l => l.Contains("suppressed by permission API") && l.Contains("reason=suppressed_by_cooldown")); });

        Assert.Single(server.Messages("3"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("http://127.0.0.1:1/macros/s/permission/exec")]
    public void PermissionAllowsByFallbackWithoutAnEndpointOrAnswer(string permissionUrl)
    {
        using var server = QuietServer.Start();
        using var harness = LoadWatcher(server, permissionUrl);

        harness.Framework.ShowListing(HuntListing());

        Wait.Eventually(() => { harness.Frames(); return server.Messages("3").Count == 1; });
        // Neither a blank URL nor a refused port writes to the permission store, yet the listing
        // is still posted.
        Assert.Empty(server.Permission.Properties.GetProperties());
    }
}
