// Stands in for the framework's ImGui binding without a renderer: records what windows draw, and replays scripted input.
namespace Dalamud.Bindings.ImGui;

// Only the members the plug-in (and the Window stand-in's defaults) use; values follow Dear ImGui.

public enum ImGuiCond { None = 0, Always = 1, FirstUseEver = 4 }

[Flags]
public enum ImGuiWindowFlags { None = 0, NoScrollbar = 1 << 3, NoScrollWithMouse = 1 << 4, AlwaysAutoResize = 1 << 6 }

[Flags]
public enum ImGuiTabBarFlags { None = 0, FittingPolicyResizeDown = 1 << 7 }

[Flags]
public enum ImGuiInputTextFlags { None = 0, ReadOnly = 1 << 14 }

[Flags]
public enum ImGuiTreeNodeFlags { None = 0, DefaultOpen = 1 << 5 }

[Flags]
public enum ImGuiTableFlags { None = 0, RowBg = 1 << 6, BordersInnerV = 1 << 9, ScrollY = 1 << 25 }

[Flags]
public enum ImGuiTableColumnFlags { None = 0, DefaultSort = 1 << 2, WidthStretch = 1 << 3 }

[Flags]
public enum ImGuiHoveredFlags { None = 0, AllowWhenBlockedByPopup = 1 << 5 }

public enum ImGuiMouseButton { Left = 0 }
