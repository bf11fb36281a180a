// Stands in for the framework's ImGui binding without a renderer: records what windows draw, and replays scripted input.
namespace Dalamud.Bindings.ImGui;

internal enum ActionKind { Click, Toggle, Type, SelectTab, Choose }

/// <summary>
/// The host's side of the stand-in: what the last frame drew (one line per draw call) and input to apply on the
/// next draw, found by label. A label matches when it equals the widget's whole label, or its visible part before
/// "##", or that visible part without a leading icon / whitespace. Widgets inside BeginDisabled take no input.
/// </summary>
public static class ImGuiStandIn
{
    private sealed record Pending(ActionKind Kind, string Label, string Value);

    private static readonly List<string> lines = new();
    private static readonly List<Pending> pending = new();
    private static readonly List<(string Window, System.Numerics.Vector2 Delta)> drags = new();
    internal static int Depth;
    internal static int DisabledDepth;

    public static IReadOnlyList<string> Lines => lines;
    /// <summary>Set by ImGui.SetClipboardText, returned by ImGui.GetClipboardText.</summary>
    public static string Clipboard { get; set; } = "";
    /// <summary>Actions not yet taken by any widget.</summary>
    public static int PendingCount => pending.Count;

    /// <summary>Clears the record; call before drawing a frame.</summary>
    public static void BeginFrame()
    {
        lines.Clear();
        Depth = 0;
        DisabledDepth = 0;
        ImGui.ResetFrame();
    }

    /// <summary>Next Button / SmallButton / Selectable / IconButton with this label returns true once.</summary>
    public static void Click(string label) => pending.Add(new(ActionKind.Click, label, ""));
    /// <summary>Next Checkbox with this label flips its value and returns true.</summary>
    public static void Toggle(string label) => pending.Add(new(ActionKind.Toggle, label, ""));
    /// <summary>Next InputText / InputTextMultiline (not read-only) / SliderInt / SliderFloat with this label takes
    /// the text (parsed, invariant culture, for sliders) and returns true.</summary>
    public static void Type(string label, string text) => pending.Add(new(ActionKind.Type, label, text));
    /// <summary>Opens the tab item with this label in its tab bar (and keeps it open on later frames).</summary>
    public static void SelectTab(string label) => pending.Add(new(ActionKind.SelectTab, label, ""));
    /// <summary>Next Combo with this label selects the item with this label and returns true.</summary>
    public static void Choose(string comboLabel, string itemLabel) => pending.Add(new(ActionKind.Choose, comboLabel, itemLabel));
    /// <summary>On the next draw of the window with this label (or ending with it), the left mouse button holds its
    /// body and moves by the delta.</summary>
    public static void Drag(string window, float dx, float dy) => drags.Add((window, new System.Numerics.Vector2(dx, dy)));
    public static void ClearPending()
    {
        pending.Clear();
        drags.Clear();
    }

    internal static System.Numerics.Vector2? TakeDrag(string window)
    {
        var index = drags.FindIndex(d => Matches(d.Window, window) || window.EndsWith(d.Window, StringComparison.Ordinal));
        if (index < 0)
            return null;
        var delta = drags[index].Delta;
        drags.RemoveAt(index);
        return delta;
    }

    internal static void Add(string text)
        => lines.Add(new string(' ', 2 * Math.Max(0, Depth)) + text.Replace("\r\n", "\\n").Replace("\n", "\\n")
            + (DisabledDepth > 0 ? " (disabled)" : ""));

    /// <summary>Removes and returns the value of the first pending action of this kind for this label that
    /// <paramref name="accept"/> takes; null when there is none.</summary>
    internal static string? Take(ActionKind kind, string label, Func<string, bool>? accept = null)
    {
        if (DisabledDepth > 0)
            return null;
        for (var i = 0; i < pending.Count; i++)
        {
            var p = pending[i];
            if (p.Kind == kind && Matches(p.Label, label) && (accept == null || accept(p.Value)))
            {
                pending.RemoveAt(i);
                return p.Value;
            }
        }
        return null;
    }

    internal static bool Matches(string wanted, string label)
    {
        if (wanted == label)
            return true;
        var hash = label.IndexOf("##", StringComparison.Ordinal);
        var visible = (hash >= 0 ? label[..hash] : label).Trim();
        if (visible.Length == 0)
            return false;
        if (wanted == visible)
            return true;
        var bare = WithoutIcon(visible);
        return bare.Length > 0 && WithoutIcon(wanted) == bare;
    }

    // Drops leading whitespace and symbol glyphs (emoji, icon-font private-use characters).
    private static string WithoutIcon(string s)
    {
        var i = 0;
        while (i < s.Length && (char.IsWhiteSpace(s[i]) || char.IsSurrogate(s[i])
            || char.GetUnicodeCategory(s[i]) is System.Globalization.UnicodeCategory.OtherSymbol
                or System.Globalization.UnicodeCategory.PrivateUse or System.Globalization.UnicodeCategory.NonSpacingMark))
            i++;
        return s[i..].Trim();
    }
}
