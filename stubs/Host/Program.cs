// Stand-in host: does the plug-in framework's part and no more. It loads the plug-in with the stand-ins, runs frames,
// and reads commands (one a line, '#' starts a comment) from a script file or standard input, printing the plug-in
// log and what the stand-ins record. `help` lists the commands.
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Game.Text;
using Dalamud.StandIn;
using FFXIVClientStructs.StandIn;
using HuntVoidWatcher;

var configRoot = Path.Combine(Path.GetTempPath(), "hvw-host-" + Environment.ProcessId);
var scriptPath = (string?)null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--config-dir" && i + 1 < args.Length)
        configRoot = args[++i];
    else
        scriptPath = args[i];
}

var host = new Host(configRoot);
var input = scriptPath is null ? Console.In : new StreamReader(scriptPath);
while (input.ReadLine() is { } line)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#'))
        continue;
    Console.WriteLine($"> {line}");
    try
    {
        if (!host.Run(line))
            break;
    }
    catch (Exception ex)
    {
        Console.WriteLine($"! {ex.GetType().Name}: {ex.Message}");
    }
}

host.Unload();

internal sealed class Host
{
    private const string Help = """
        load | unload | quit
        config KEY VALUE              (before load: sets KEY in the saved configuration)
        login NAME HOMEWORLD [CURRENTWORLD] TERRITORY [INSTANCE]
        logout TYPE CODE              (2 90002 = unexpected disconnect; 1 0 = manual)
        territory ID [INSTANCE]
        player NAME WORLD X Y Z [job=ID level=N hp=N/MAX status=ID minion=ID]
        npc NAME BNPCNAMEID X Y Z [hp=N/MAX owner=ID]
        move NAME X Y Z | hp NAME CUR [MAX] | despawn NAME
        chat TYPE SENDER TEXT...      (TYPE: Say, Yell, Shout, StandardEmote, NoviceNetwork, SystemMessage, ...)
        log ID SOURCE|- TARGET|- [PARAM...]   (a player entity is NAME@WORLD)
        listing ID CATEGORY WORLD TERRITORY HOST DESCRIPTION...
        fate add ID NAME X Y Z [OPTIONS] | fate set ID OPTIONS | fate remove ID
                                      (in the current area; OPTIONS: progress=N left=SECONDS name=NAME pos=X,Y,Z)
        addon show|hide NAME | addon button NAME ID | addon strings INDEX A,B,C | addon selectstring A,B,C
        addon click NAME INDEX        (the player clicks entry INDEX) | lobby NAME:CONTENTID:HOMEWORLDID,...
        frames N | wait MS
        open | draw | click LABEL | type LABEL TEXT... | tick LABEL | tab LABEL | choose COMBO ITEM
                                      (type: _ for a space in LABEL, e.g. type Webhook_URL http://...)
        slider LABEL... VALUE | drag WINDOW DX DY
        searchresults NAME@WORLD@TERRITORY[@STATUSID],... | -   (the game's answer to every later chat command, e.g. /sea)
        idle SECONDS                  (the user last touched keyboard or mouse that long ago)
        command /hvw [ARGS]           | clipboard | saved KEY | help
        """;

    private readonly string _configRoot;
    private (string Name, ushort WorldId, ushort TerritoryId, ulong StatusMask)[]? _searchResults;
    private StandInFramework _framework;
    private Plugin? _plugin;

    public Host(string configRoot)
    {
        _configRoot = configRoot;
        _framework = new StandInFramework(configRoot, Console.Out);
        GameMemory.Recorded += (addon, action) =>
        {
            Console.WriteLine($"[GAME] {addon}: {action}");
            if (addon == "ChatBox" && _searchResults is not null)
                GameMemory.SetSearchResults(_searchResults);
        };
    }

    /// <summary>The user32 stand-in's handle on the last input time.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void StandInSetIdleMilliseconds(uint milliseconds);

    public bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Rest(int from) => string.Join(' ', words.Skip(from));
        switch (words[0].ToLowerInvariant())
        {
            case "help":
                Console.WriteLine(Help);
                break;
            case "quit":
                return false;
            case "load":
                _framework = new StandInFramework(_configRoot, Console.Out);
                // Every signature then resolves to this one chat box function, where the game
                // would have a separate address found for each pattern.
                _framework.RegisterSignature("*", GameMemory.ChatBoxFunction);
                _plugin = _framework.LoadPlugin<Plugin>();
                Console.WriteLine("plug-in loaded");
                break;
            case "unload":
                Unload();
                break;
            case "config":
                SetSaved(words[1], Rest(2));
                break;
            case "saved":
                Console.WriteLine(ReadSaved()?[words[1]]?.ToJsonString() ?? "(none)");
                break;
            case "login":
            {
                var hasCurrentWorld = words.Length > 4 && !uint.TryParse(words[3], out _);
                var currentWorld = hasCurrentWorld ? words[3] : words[2];
                var next = hasCurrentWorld ? 4 : 3;
                var player = new StandInPlayer(words[1].Replace('_', ' '), WorldId(words[2]), WorldId(currentWorld));
                _framework.LogIn(player, ushort.Parse(words[next]), words.Length > next + 1 ? uint.Parse(words[next + 1]) : 0);
                break;
            }
            case "logout":
                _framework.LogOut(int.Parse(words[1]), int.Parse(words[2]));
                break;
            case "territory":
                _framework.ChangeTerritory(ushort.Parse(words[1]), words.Length > 2 ? uint.Parse(words[2]) : 0);
                break;
            case "player":
            {
                var player = new StandInPlayer(words[1].Replace('_', ' '), WorldId(words[2]), WorldId(words[2])) { Position = Vector(words, 3) };
                ApplyOptions(player, words.Skip(6));
                _framework.Objects.Add(player);
                break;
            }
            case "npc":
            {
                var npc = new StandInNpc(words[1].Replace('_', ' '), uint.Parse(words[2])) { Position = Vector(words, 3) };
                ApplyOptions(npc, words.Skip(6));
                _framework.Objects.Add(npc);
                break;
            }
            case "move":
                Find(words[1]).Position = Vector(words, 2);
                break;
            case "hp":
            {
                var character = Find(words[1]);
                character.CurrentHp = uint.Parse(words[2]);
                if (words.Length > 3)
                    character.MaxHp = uint.Parse(words[3]);
                break;
            }
            case "despawn":
                _framework.Objects.Remove(Find(words[1]));
                break;
            case "chat":
                _framework.SendChat(Enum.Parse<XivChatType>(words[1], true), words[2].Replace('_', ' '), Rest(3));
                break;
            case "log":
                _framework.SendLogMessage(new StandInLogMessage(uint.Parse(words[1]), Entity(words[2]), Entity(words[3]), words.Skip(4).ToArray()));
                break;
            case "listing":
                _framework.ShowListing(new StandInListing(uint.Parse(words[1]), words[5].Replace('_', ' '), Rest(6), Enum.Parse<DutyCategory>(words[2], true), WorldId(words[3]), uint.Parse(words[4])));
                break;
            case "addon":
                RunAddon(words);
                break;
            case "fate":
                RunFate(words);
                break;
            case "lobby":
                GameMemory.SetLobbyCharacters(words[1].Split(',').Select(c => c.Split(':')).Select(p => (ulong.Parse(p[1]), p[0].Replace('_', ' '), (ushort)uint.Parse(p[2]))).ToArray());
                break;
            case "frames":
                for (var i = 0; i < int.Parse(words[1]); i++)
                {
                    _framework.RunFrame();
                    Thread.Sleep(16);
                }

                break;
            case "wait":
                Thread.Sleep(int.Parse(words[1]));
                break;
            case "open":
                _framework.RequestOpenConfigUi();
                break;
            case "draw":
                _framework.RunFrame();
                foreach (var drawn in ImGuiStandIn.Lines)
                    Console.WriteLine(drawn.Length > 300 ? drawn[..300] + "…" : drawn);
                break;
            case "click":
                ImGuiStandIn.Click(Rest(1));
                _framework.RunFrame();
                break;
            case "type":
                ImGuiStandIn.Type(words[1].Replace('_', ' '), Rest(2));
                _framework.RunFrame();
                break;
            case "tick":
                ImGuiStandIn.Toggle(Rest(1));
                _framework.RunFrame();
                break;
            case "tab":
                ImGuiStandIn.SelectTab(Rest(1));
                _framework.RunFrame();
                _framework.RunFrame();
                break;
            case "slider":
                ImGuiStandIn.Type(string.Join(' ', words[1..^1]), words[^1]);
                _framework.RunFrame();
                break;
            case "drag":
                ImGuiStandIn.Drag(words[1], float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
                _framework.RunFrame();
                break;
            case "searchresults":
                _searchResults = words[1] == "-" ? null : words[1].Split(',').Select(e => e.Split('@')).Select(p => (
                    p[0].Replace('_', ' '),
                    (ushort)WorldId(p[1]),
                    ushort.Parse(p[2]),
                    p.Length > 3 ? 1ul << int.Parse(p[3]) : 0ul)).ToArray();
                break;
            case "idle":
                StandInSetIdleMilliseconds(uint.Parse(words[1]) * 1000);
                break;
            case "choose":
                ImGuiStandIn.Choose(words[1], Rest(2));
                _framework.RunFrame();
                break;
            case "clipboard":
                Console.WriteLine(ImGuiStandIn.Clipboard);
                break;
            case "command":
                if (!_framework.RunCommand(Rest(1)))
                    Console.WriteLine("! no such command");
                break;
            default:
                Console.WriteLine("! unknown command; try help");
                break;
        }

        if (ImGuiStandIn.PendingCount > 0 && words[0] is "click" or "type" or "tick" or "choose" or "slider")
        {
            Console.WriteLine("! nothing drawn with that label");
            ImGuiStandIn.ClearPending();
        }

        return true;
    }

    public void Unload()
    {
        if (_plugin is null)
            return;
        _plugin.Dispose();
        _plugin = null;
        Console.WriteLine("plug-in unloaded");
    }

    private void RunAddon(string[] words)
    {
        switch (words[1])
        {
            case "show":
            case "hide":
                GameMemory.SetVisible(words[2], words[1] == "show");
                break;
            case "button":
                GameMemory.AddButton(words[2], uint.Parse(words[3]));
                break;
            case "strings":
                GameMemory.SetStringArray(int.Parse(words[2]), words[3].Split(','));
                break;
            case "selectstring":
                GameMemory.SetSelectStringEntries(words[2].Split(','));
                break;
            case "click":
                _framework.ClickAddon(words[2], int.Parse(words[3]));
                break;
        }
    }

    private void RunFate(string[] words)
    {
        var id = ushort.Parse(words[2]);
        switch (words[1])
        {
            case "add":
                var added = new StandInFate(id, words[3].Replace('_', ' '), _framework.TerritoryType) { Position = Vector(words, 4) };
                ApplyFateOptions(added, words.Skip(7));
                _framework.Fates.Add(added);
                break;
            case "set":
                ApplyFateOptions(_framework.Fates.OfType<StandInFate>().First(f => f.FateId == id), words.Skip(3));
                break;
            case "remove":
                _framework.Fates.RemoveAll(f => f.FateId == id);
                break;
        }
    }

    private static void ApplyFateOptions(StandInFate fate, IEnumerable<string> options)
    {
        foreach (var option in options)
        {
            var (key, value) = (option.Split('=')[0], option.Split('=')[1]);
            switch (key)
            {
                case "progress": fate.Progress = byte.Parse(value); break;
                case "left": fate.SetSecondsLeft(int.Parse(value)); break;
                case "name": fate.Name = value.Replace('_', ' '); break;
                case "pos": fate.Position = Vector(value.Split(','), 0); break;
            }
        }
    }

    private static uint WorldId(string name) =>
        Lumina.Excel.GameDataFile.Sheet<Lumina.Excel.Sheets.World>(Lumina.Data.Language.English)
            .FirstOrDefault(w => string.Equals(w.Name.ToString(), name, StringComparison.OrdinalIgnoreCase)).RowId;

    private static Vector3 Vector(string[] words, int from) =>
        new(float.Parse(words[from], CultureInfo.InvariantCulture), float.Parse(words[from + 1], CultureInfo.InvariantCulture), float.Parse(words[from + 2], CultureInfo.InvariantCulture));

    private StandInCharacter Find(string name) =>
        _framework.Objects.OfType<StandInCharacter>().First(o => o.Name.TextValue == name.Replace('_', ' '));

    private static StandInLogEntity? Entity(string word)
    {
        if (word == "-")
            return null;
        var parts = word.Split('@');
        return new StandInLogEntity(parts[0].Replace('_', ' '), parts.Length > 1, parts.Length > 1 ? WorldId(parts[1]) : 0);
    }

    private static void ApplyOptions(StandInCharacter character, IEnumerable<string> options)
    {
        foreach (var option in options)
        {
            var (key, value) = (option.Split('=')[0], option.Split('=')[1]);
            switch (key)
            {
                case "job": character.ClassJobId = uint.Parse(value); break;
                case "level": character.Level = byte.Parse(value); break;
                case "status": character.OnlineStatusId = uint.Parse(value); break;
                case "owner": character.OwnerId = uint.Parse(value); break;
                case "minion" when character is StandInPlayer player: player.MinionId = uint.Parse(value); break;
                case "hp":
                    character.CurrentHp = uint.Parse(value.Split('/')[0]);
                    character.MaxHp = uint.Parse(value.Split('/')[^1]);
                    break;
            }
        }
    }

    private JsonNode? ReadSaved()
    {
        var file = Path.Combine(_configRoot, "HuntVoidWatcher.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?["Value"] : null;
    }

    /// <summary>Writes one value of the saved configuration, as a user's settings file would hold it; the unlock flag is not the host's to set.</summary>
    private void SetSaved(string key, string value)
    {
        if (_plugin is not null)
            throw new InvalidOperationException("config works before load; once loaded, use the settings window.");
        var property = typeof(ObserverConfiguration).GetProperty(key) ?? throw new ArgumentException($"No setting {key}.");
        if (key == nameof(ObserverConfiguration.AccessUnlockedOnce))
            throw new InvalidOperationException("The unlock gate is not passed by the host.");
        var file = Path.Combine(_configRoot, "HuntVoidWatcher.json");
        var root = File.Exists(file)
            ? JsonNode.Parse(File.ReadAllText(file))!
            : new JsonObject { ["Type"] = typeof(ObserverConfiguration).AssemblyQualifiedName, ["Value"] = JsonSerializer.SerializeToNode(new ObserverConfiguration()) };
        root["Value"]![key] = JsonSerializer.SerializeToNode(property.PropertyType == typeof(string) ? value : JsonSerializer.Deserialize(value, property.PropertyType));
        File.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
