using System.Text.Json.Nodes;
using Dalamud.Bindings.ImGui;
using Dalamud.StandIn;
using FFXIVClientStructs.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HuntVoidWatcher.Tests;

/// <summary>The plug-in loaded by the stand-in framework in a fresh configuration folder, as the host loads it.</summary>
internal sealed class PluginHarness : IDisposable
{
    private Plugin? _plugin;

    public PluginHarness(Action<ObserverConfiguration>? savedConfiguration = null)
    {
        GameMemory.Reset();
        ImGuiStandIn.ClearPending();
        ConfigRoot = Directory.CreateTempSubdirectory("hvw-test-").FullName;
        Framework = new StandInFramework(ConfigRoot);
        if (savedConfiguration is not null)
        {
            var configuration = new ObserverConfiguration();
            savedConfiguration(configuration);
            Framework.SavePluginConfig(configuration);
        }
    }

    public string ConfigRoot { get; }

    public StandInFramework Framework { get; }

    public PluginHarness Load()
    {
        _plugin = Framework.LoadPlugin<Plugin>();
        return this;
    }

    public ObserverConfiguration Saved => (ObserverConfiguration)Framework.GetPluginConfig()!;

    /// <summary>
    /// The saved file wraps the settings under "Value".
    /// </summary>
    public JsonNode SavedJson => JsonNode.Parse(File.ReadAllText(Path.Combine(ConfigRoot, "HuntVoidWatcher.json")))!["Value"]!;

    public void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++)
            Framework.RunFrame();
    }

    /// <summary>Draws one frame and answers what the windows drew.</summary>
    public IReadOnlyList<string> Draw()
    {
        Framework.RunFrame();
        return ImGuiStandIn.Lines.ToArray();
    }

    /// <summary>
    /// The plug-in is disposed before its configuration folder is deleted.
    /// </summary>
    public void Dispose()
    {
        _plugin?.Dispose();
        Directory.Delete(ConfigRoot, true);
    }
}
