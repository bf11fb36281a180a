// Stands in for the framework's ImGui binding without a renderer: records what windows draw, and replays scripted input.
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface.Components;

public static class ImGuiComponents
{
    /// <summary>Recorded as "[IconButton] Cog"; ImGuiStandIn.Click("Cog") presses it.</summary>
    public static bool IconButton(FontAwesomeIcon icon) => ImGui.Pressed("IconButton", icon.ToString());
}
