// Stands in for the framework's ImGui binding without a renderer: records what windows draw, and replays scripted input.
using System.Globalization;
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

/// <summary>The ImGui calls the plug-in makes. Each draw call appends a line to <see cref="ImGuiStandIn.Lines"/>;
/// widgets return true only when a pending <see cref="ImGuiStandIn"/> action for their label fires.</summary>
public static class ImGui
{
    private sealed class TabBar
    {
        public string? Selected;                       // remembered across frames
        public readonly HashSet<string> Known = new(); // tab labels seen in earlier frames
        public string? First;                          // this frame
        public bool AnyOpen;                           // this frame
    }

    private static readonly Dictionary<string, TabBar> tabBars = new();
    private static readonly Stack<TabBar> openTabBars = new();
    private static readonly Dictionary<string, Vector2> windowPositions = new();
    private static readonly List<string> tableColumns = new();
    private static Vector2? nextWindowPos;
    private static ImGuiCond nextWindowPosCond;
    private static string currentWindow = "";
    private static string? draggedWindow;
    private static Vector2 dragDelta;

    internal static void ResetFrame()
    {
        openTabBars.Clear();
        tableColumns.Clear();
        nextWindowPos = null;
        currentWindow = "";
        draggedWindow = null;
    }

    // Windows (called by the Window / WindowSystem stand-in around Draw()).

    public static void SetNextWindowPos(Vector2 pos, ImGuiCond cond = ImGuiCond.None)
    {
        nextWindowPos = pos;
        nextWindowPosCond = cond;
    }

    public static bool Begin(string name, ref bool open, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        var known = windowPositions.ContainsKey(name);
        if (nextWindowPos is { } pos && (nextWindowPosCond is ImGuiCond.None or ImGuiCond.Always || !known))
            windowPositions[name] = pos;
        else if (!known)
            windowPositions[name] = Vector2.Zero;
        nextWindowPos = null;
        currentWindow = name;
        if (ImGuiStandIn.TakeDrag(name) is { } delta)
        {
            // The mouse drags the window's body: ImGui moves the window, and the window sees the press and the move.
            windowPositions[name] += delta;
            draggedWindow = name;
            dragDelta = delta;
        }

        ImGuiStandIn.Add($"[Window] {name}");
        ImGuiStandIn.Depth++;
        return true;
    }

    public static void End() => ImGuiStandIn.Depth--;

    public static Vector2 GetWindowPos() => windowPositions.GetValueOrDefault(currentWindow);

    public static bool IsWindowHovered(ImGuiHoveredFlags flags) => draggedWindow == currentWindow;

    public static Vector2 GetContentRegionAvail() => new(800, 600);

    // Text.

    public static void Text(string text) => ImGuiStandIn.Add($"[Text] {text}");
    public static void TextDisabled(string text) => ImGuiStandIn.Add($"[TextDisabled] {text}");
    public static void TextWrapped(string text) => ImGuiStandIn.Add($"[TextWrapped] {text}");
    public static void TextUnformatted(string text) => ImGuiStandIn.Add($"[TextUnformatted] {text}");
    public static void TextColored(Vector4 color, string text) => ImGuiStandIn.Add($"[TextColored] {text}");
    public static void BulletText(string text) => ImGuiStandIn.Add($"[BulletText] {text}");
    public static void SetTooltip(string text) => ImGuiStandIn.Add($"[Tooltip] {text}");

    // Buttons and selectables.

    public static bool Button(string label) => Pressed("Button", label);
    public static bool SmallButton(string label) => Pressed("SmallButton", label);

    public static bool Selectable(string label, bool selected)
    {
        var clicked = ImGuiStandIn.Take(ActionKind.Click, label) != null;
        ImGuiStandIn.Add($"[Selectable] {label}" + (selected ? " (selected)" : ""));
        return clicked;
    }

    internal static bool Pressed(string kind, string label)
    {
        var clicked = ImGuiStandIn.Take(ActionKind.Click, label) != null;
        ImGuiStandIn.Add($"[{kind}] {label}");
        return clicked;
    }

    // Value widgets.

    public static bool Checkbox(string label, ref bool value)
    {
        var changed = ImGuiStandIn.Take(ActionKind.Toggle, label) != null;
        if (changed)
            value = !value;
        ImGuiStandIn.Add($"[Checkbox] {label} = {value}");
        return changed;
    }

    public static bool InputText(string label, ref string input, int maxLength)
        => Input("InputText", label, ref input, readOnly: false);

    public static bool InputTextMultiline(string label, ref string input, int maxLength, Vector2 size,
        ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
        => Input("InputTextMultiline", label, ref input, flags.HasFlag(ImGuiInputTextFlags.ReadOnly));

    private static bool Input(string kind, string label, ref string input, bool readOnly)
    {
        var typed = readOnly ? null : ImGuiStandIn.Take(ActionKind.Type, label);
        if (typed != null)
            input = typed;
        ImGuiStandIn.Add($"[{kind}] {label} = {input}");
        return typed != null;
    }

    public static bool SliderInt(string label, ref int value, int min, int max)
    {
        var typed = ImGuiStandIn.Take(ActionKind.Type, label, t => int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out _));
        if (typed != null)
            value = int.Parse(typed, NumberStyles.Integer, CultureInfo.InvariantCulture);
        ImGuiStandIn.Add($"[SliderInt] {label} = {value.ToString(CultureInfo.InvariantCulture)}");
        return typed != null;
    }

    public static bool SliderFloat(string label, ref float value, float min, float max, string format = "%.3f")
    {
        var typed = ImGuiStandIn.Take(ActionKind.Type, label, t => float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        if (typed != null)
            value = float.Parse(typed, NumberStyles.Float, CultureInfo.InvariantCulture);
        // "%.Nf" formats become "FN"; anything else prints the plain value.
        var shown = format.StartsWith("%.", StringComparison.Ordinal) && format.EndsWith('f') && int.TryParse(format[2..^1], out var digits)
            ? value.ToString("F" + digits, CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);
        ImGuiStandIn.Add($"[SliderFloat] {label} = {shown}");
        return typed != null;
    }

    public static bool Combo(string label, ref int currentItem, string[] items, int itemsCount)
    {
        var count = Math.Min(itemsCount, items.Length);
        int IndexOf(string item) => Array.FindIndex(items, 0, count, x => ImGuiStandIn.Matches(item, x));
        var chosen = ImGuiStandIn.Take(ActionKind.Choose, label, item => IndexOf(item) >= 0);
        if (chosen != null)
            currentItem = IndexOf(chosen);
        var shown = currentItem >= 0 && currentItem < count ? items[currentItem] : "";
        ImGuiStandIn.Add($"[Combo] {label} = {shown} (options: {string.Join(" | ", items.Take(count))})");
        return chosen != null;
    }

    // Containers: their contents are always drawn.

    public static bool CollapsingHeader(string label, ImGuiTreeNodeFlags flags)
    {
        ImGuiStandIn.Add($"[Header] {label}");
        return true;
    }

    public static bool BeginChild(string id, Vector2 size, bool border)
    {
        ImGuiStandIn.Add($"[Child] {id}");
        ImGuiStandIn.Depth++;
        return true;
    }

    public static void EndChild() => ImGuiStandIn.Depth--;

    public static bool BeginTabBar(string id, ImGuiTabBarFlags flags)
    {
        var key = currentWindow + "/" + id;
        if (!tabBars.TryGetValue(key, out var bar))
            tabBars[key] = bar = new TabBar();
        bar.First = null;
        bar.AnyOpen = false;
        // A SelectTab for a tab seen in an earlier frame takes effect before any tab of the bar is drawn.
        foreach (var known in bar.Known)
        {
            if (ImGuiStandIn.Take(ActionKind.SelectTab, known) != null)
            {
                bar.Selected = known;
                break;
            }
        }
        openTabBars.Push(bar);
        ImGuiStandIn.Add($"[TabBar] {id}");
        ImGuiStandIn.Depth++;
        return true;
    }

    public static bool BeginTabItem(string label)
    {
        var bar = openTabBars.Peek();
        bar.Known.Add(label);
        bar.First ??= label;
        // A tab seen for the first time can be selected now, unless an earlier tab of the bar is already open
        // (then the action stays pending and BeginTabBar takes it next frame).
        if (!bar.AnyOpen && ImGuiStandIn.Take(ActionKind.SelectTab, label) != null)
            bar.Selected = label;
        bar.Selected ??= label; // nothing selected yet: the first tab is open, as in ImGui
        var open = !bar.AnyOpen && bar.Selected == label;
        bar.AnyOpen |= open;
        ImGuiStandIn.Add($"[Tab] {label}" + (open ? " (selected)" : ""));
        if (open)
            ImGuiStandIn.Depth++;
        return open;
    }

    public static void EndTabItem() => ImGuiStandIn.Depth--;

    public static void EndTabBar()
    {
        var bar = openTabBars.Pop();
        if (!bar.AnyOpen && bar.First != null)
            bar.Selected = bar.First; // the selected tab is gone (e.g. relabelled): fall back to the first one
        ImGuiStandIn.Depth--;
    }

    public static bool BeginTable(string id, int columns, ImGuiTableFlags flags)
    {
        tableColumns.Clear();
        ImGuiStandIn.Add($"[Table] {id}");
        ImGuiStandIn.Depth++;
        return true;
    }

    public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags, float initWidthOrWeight = 0)
        => tableColumns.Add(label);

    public static void TableHeadersRow() => ImGuiStandIn.Add($"[TableHeaders] {string.Join(" | ", tableColumns)}");

    public static void TableNextRow() => ImGuiStandIn.Add("[Row]");

    public static bool TableSetColumnIndex(int column) => true;

    public static void EndTable() => ImGuiStandIn.Depth--;

    // Layout and state.

    public static void BeginDisabled() => ImGuiStandIn.DisabledDepth++;
    public static void EndDisabled() => ImGuiStandIn.DisabledDepth--;
    public static void PushID(int id) { }
    public static void PopID() { }
    public static void SameLine() { }
    public static void Spacing() { }
    public static void Separator() => ImGuiStandIn.Add("[Separator]");
    public static void SetNextItemWidth(float width) { }

    // Input state: the mouse only moves in a drag the host scripted (ImGuiStandIn.Drag).

    public static bool IsItemHovered() => false;
    public static bool IsMouseDown(ImGuiMouseButton button) => button == ImGuiMouseButton.Left && draggedWindow == currentWindow;
    public static ImGuiIOPtr GetIO() => draggedWindow == currentWindow ? new ImGuiIOPtr { MouseDelta = dragDelta } : default;

    public static void SetClipboardText(string text) => ImGuiStandIn.Clipboard = text;
    public static string GetClipboardText() => ImGuiStandIn.Clipboard;
}

/// <summary>The IO state the plug-in reads; the mouse moves only in a scripted drag.</summary>
public struct ImGuiIOPtr
{
    public Vector2 MouseDelta;
}
