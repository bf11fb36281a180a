// Stand-in for the plug-in framework's plug-in interface, configuration and IoC types: the host (stubs/Host or a
// test) creates a StandInFramework, which hands these to the plug-in.
namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}

namespace Dalamud.IoC
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class PluginServiceAttribute : Attribute;
}

namespace Dalamud.Plugin
{
    using Dalamud.Configuration;
    using Dalamud.Interface;

    public interface IDalamudPlugin : IDisposable;

    public interface IDalamudPluginInterface
    {
        DirectoryInfo ConfigDirectory { get; }
        IUiBuilder UiBuilder { get; }
        IPluginConfiguration? GetPluginConfig();
        void SavePluginConfig(IPluginConfiguration? configuration);
    }
}

namespace Dalamud.Interface
{
    public interface IUiBuilder
    {
        event Action? Draw;
        event Action? OpenConfigUi;
        nint WindowHandlePtr { get; }
    }
}
