// Stands in for the framework's ImGui binding without a renderer: records what windows draw, and replays scripted input.
namespace Dalamud.Interface;

/// <summary>Icon-font glyphs used by the plug-in (value = code point).</summary>
public enum FontAwesomeIcon { Cog = 0xF013 }
