namespace HuntVoidWatcher;

internal static class PluginVersion
{
    public const string Current = "1.0.0.0";
}
