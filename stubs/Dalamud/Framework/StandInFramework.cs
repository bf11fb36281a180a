// Stand-in for the plug-in framework itself: implementations of its services that a host (stubs/Host or a test)
// drives: frames, login state, objects, chat, addons, FATEs, party-finder listings, and the plug-in's load.
using System.Collections;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalamud.Configuration;
using Dalamud.Game;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Fates;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Command;
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Game.NativeWrapper;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Interface;
using Dalamud.Interface.Textures;
using Dalamud.Interface.Textures.TextureWraps;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.StandIn;
using Lumina.Data;
using Lumina.Data.Files;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace Dalamud.StandIn;

/// <summary>All the framework's services for one loaded plug-in, and the host's handles on them.</summary>
public sealed class StandInFramework :
    IDalamudPluginInterface, IUiBuilder, IFramework, IClientState, IObjectTable, IChatGui, IDataManager, IGameGui,
    IAddonLifecycle, IPartyFinderGui, IFateTable, ISigScanner, ITextureProvider, ITextureReadbackProvider, ICommandManager
{
    private readonly object _frameLock = new();
    private readonly string _configFile;
    private readonly List<(AddonEvent Event, string Addon, IAddonLifecycle.AddonEventDelegate Handler)> _addonListeners = [];
    private readonly Dictionary<string, CommandInfo> _commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, nint> _signatures = [];

    public StandInFramework(string configRoot, TextWriter? log = null)
    {
        Directory.CreateDirectory(configRoot);
        _configFile = Path.Combine(configRoot, "HuntVoidWatcher.json");
        ConfigDirectory = new DirectoryInfo(Path.Combine(configRoot, "HuntVoidWatcher"));
        Log = new StandInPluginLog(log ?? TextWriter.Null);
        Current = this;
    }

    /// <summary>The framework of the last loaded plug-in; read by helpers the framework offers as statics.</summary>
    public static StandInFramework? Current { get; private set; }

    public StandInPluginLog Log { get; }

    public List<IGameObject> Objects { get; } = [];

    public List<IFate> Fates { get; } = [];

    public DirectoryInfo ConfigDirectory { get; }

    public IUiBuilder UiBuilder => this;

    public event Action? Draw;

    public event Action? OpenConfigUi;

    public nint WindowHandlePtr { get; set; } = 1;

    /// <summary>Creates the plug-in, handing each constructor parameter the service of its type.</summary>
    public T LoadPlugin<T>() where T : IDalamudPlugin
    {
        var constructor = typeof(T).GetConstructors().Single();
        var arguments = constructor.GetParameters().Select(p => p.ParameterType == typeof(IPluginLog)
            ? Log
            : p.ParameterType.IsInstanceOfType(this) ? (object)this : throw new NotSupportedException($"No stand-in service for {p.ParameterType}.")).ToArray();
        return (T)constructor.Invoke(arguments);
    }

    public IPluginConfiguration? GetPluginConfig()
    {
        if (!File.Exists(_configFile))
            return null;
        using var document = JsonDocument.Parse(File.ReadAllText(_configFile));
        var type = Type.GetType(document.RootElement.GetProperty("Type").GetString()!, true)!;
        return (IPluginConfiguration?)document.RootElement.GetProperty("Value").Deserialize(type);
    }

    public void SavePluginConfig(IPluginConfiguration? configuration)
    {
        if (configuration is null)
            return;
        var text = JsonSerializer.Serialize(new { Type = configuration.GetType().AssemblyQualifiedName, Value = (object)configuration }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_configFile, text);
    }

    // ---- frames ----

    public event IFramework.OnUpdateDelegate? Update;

    /// <summary>One game frame: the FATE manager takes the FATE table, the framework's update, then the UI draw.</summary>
    public void RunFrame()
    {
        lock (_frameLock)
        {
            GameMemory.SetFates(Fates.Select(f => f.Address).ToArray());
            Update?.Invoke(this);
            Dalamud.Bindings.ImGui.ImGuiStandIn.BeginFrame();
            Draw?.Invoke();
        }
    }

    public void RequestOpenConfigUi() => OpenConfigUi?.Invoke();

    /// <summary>Runs the work at once, between frames: the frame lock stands for the framework thread.</summary>
    public Task RunOnFrameworkThread(Action action)
    {
        // Dalamud queues this work for the next framework tick when called from another thread;
        // this stub runs it at once on the calling thread, so the returned task is always already
        // complete.
        lock (_frameLock)
            action();
        return Task.CompletedTask;
    }

    public Task<T> RunOnFrameworkThread<T>(Func<T> func)
    {
        lock (_frameLock)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
    }

    // ---- client state ----

    public event Action? Login;

    public event IClientState.LogoutDelegate? Logout;

    public event Action<ushort>? TerritoryChanged;

    public bool IsLoggedIn { get; private set; }

    public ushort TerritoryType { get; private set; }

    /// <summary>The public instance of the area, also kept where the game's UI state holds it.</summary>
    public unsafe uint Instance
    {
        get => FFXIVClientStructs.FFXIV.Client.Game.UI.UIState.Instance()->PublicInstance.InstanceId;
        set => FFXIVClientStructs.FFXIV.Client.Game.UI.UIState.Instance()->PublicInstance.InstanceId = value;
    }

    public ClientLanguage ClientLanguage { get; set; } = ClientLanguage.English;

    public IPlayerCharacter? LocalPlayer { get; private set; }

    public void LogIn(StandInPlayer player, ushort territoryId, uint instance = 0)
    {
        Objects.Insert(0, player);
        LocalPlayer = player;
        TerritoryType = territoryId;
        Instance = instance;
        IsLoggedIn = true;
        Login?.Invoke();
        TerritoryChanged?.Invoke(territoryId);
    }

    public void LogOut(int type, int code)
    {
        IsLoggedIn = false;
        Logout?.Invoke(type, code);
        Objects.Clear();
        Fates.Clear();
        LocalPlayer = null;
        TerritoryType = 0;
        Instance = 0;
    }

    /// <summary>Moves the player to another area: every other object and FATE is gone.</summary>
    public void ChangeTerritory(ushort territoryId, uint instance = 0)
    {
        Objects.RemoveAll(o => !ReferenceEquals(o, LocalPlayer));
        Fates.Clear();
        TerritoryType = territoryId;
        Instance = instance;
        TerritoryChanged?.Invoke(territoryId);
    }

    /// <summary>The map of the current territory (default when the data has none).</summary>
    public Map CurrentMap() =>
        GetExcelSheet<Lumina.Excel.Sheets.TerritoryType>().TryGetRow(TerritoryType, out var territory) ? territory.Map.ValueNullable ?? default : default;

    // ---- object table ----

    public IEnumerable<IPlayerCharacter> PlayerObjects => Objects.OfType<IPlayerCharacter>().ToArray();

    IEnumerator<IGameObject> IEnumerable<IGameObject>.GetEnumerator() => Objects.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => Objects.ToList().GetEnumerator();

    // ---- chat ----

    public event IChatGui.OnMessageDelegate? ChatMessage;

    public event Action<ILogMessage>? LogMessage;

    public List<string> PrintedChat { get; } = [];

    public void Print(string message)
    {
        PrintedChat.Add(message);
        Log.Write("CHAT", message);
    }

    public void SendChat(XivChatType type, string sender, string message)
    {
        SeString senderText = sender, messageText = message;
        var handled = false;
        // The handled flag and any change a handler makes to sender or message are dropped here;
        // in Dalamud a message marked handled is not shown in the chat log.
        ChatMessage?.Invoke(type, (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ref senderText, ref messageText, ref handled);
    }

    public void SendLogMessage(ILogMessage message) => LogMessage?.Invoke(message);

    /// <summary>A typed chat command: runs the plug-in's handler when it registered one.</summary>
    public bool RunCommand(string line)
    {
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line[..space];
        if (!_commands.TryGetValue(command, out var info))
            return false;
        info.Handler(command, space < 0 ? string.Empty : line[(space + 1)..].Trim());
        return true;
    }

    public bool AddHandler(string command, CommandInfo info) => _commands.TryAdd(command, info);

    public bool RemoveHandler(string command) => _commands.Remove(command);

    // ---- game data ----

    public ClientLanguage Language => ClientLanguage;

    public ExcelSheet<T> GetExcelSheet<T>(ClientLanguage? language = null) where T : struct, IExcelRow<T> =>
        GameDataFile.Sheet<T>((language ?? ClientLanguage) == ClientLanguage.Japanese ? Lumina.Data.Language.Japanese : Lumina.Data.Language.English);

    /// <summary>The game's files are absent here: none exists.</summary>
    public bool FileExists(string path) => false;

    /// <summary>
    /// Always null, whereas Dalamud reads the file from the game's data.
    /// </summary>
    public T? GetFile<T>(string path) where T : FileResource => null;

    // ---- game UI ----

    public AtkUnitBasePtr GetAddonByName(string name, int index = 1) => new(GameMemory.FindAddon(name));

    public void RegisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate handler) =>
        _addonListeners.Add((eventType, addonName, handler));

    public void UnregisterListener(IAddonLifecycle.AddonEventDelegate handler) => _addonListeners.RemoveAll(l => l.Handler == handler);

    /// <summary>The player clicks an entry of an addon's list or a button: the game's receive-event listeners run.</summary>
    public void ClickAddon(string addonName, int eventParam)
    {
        var args = new AddonReceiveEventArgs { AddonName = addonName, Addon = GameMemory.FindAddon(addonName), AtkEventType = Dalamud.Game.Addon.Events.AddonEventType.ButtonClick, EventParam = eventParam };
        foreach (var listener in _addonListeners.Where(l => l.Event == AddonEvent.PostReceiveEvent && l.Addon == addonName).ToArray())
            listener.Handler(AddonEvent.PostReceiveEvent, args);
    }

    // ---- party finder ----

    public event IPartyFinderGui.PartyFinderListingEventDelegate? ReceiveListing;

    public void ShowListing(IPartyFinderListing listing) => ReceiveListing?.Invoke(listing, new StandInListingEventArgs());

    // ---- FATE table ----

    public int Length => Fates.Count;

    IEnumerator<IFate> IEnumerable<IFate>.GetEnumerator() => Fates.ToList().GetEnumerator();

    // ---- signatures ----

    /// <summary>Hands the game function the host registered for the signature; the game's code is not here.</summary>
    public nint ScanText(string signature) =>
        _signatures.TryGetValue(signature, out var address) || _signatures.TryGetValue("*", out address)
            ? address
            : throw new KeyNotFoundException($"Signature not found: {signature}");

    /// <summary>
    /// A signature registered as "*" answers every lookup that has no entry of its own; Dalamud's
    /// scanner instead searches the game's code for each pattern.
    /// </summary>
    public void RegisterSignature(string signature, nint address) => _signatures[signature] = address;

    // ---- textures: the game's textures are absent, and no encoder is offered ----

    public ISharedImmediateTexture GetFromGame(string path) => throw new FileNotFoundException("No game textures in the stand-in.", path);

    public IDalamudTextureWrap CreateFromTexFile(TexFile file) => throw new NotSupportedException("No game textures in the stand-in.");

    public IEnumerable<IBitmapCodecInfo> GetSupportedImageEncoderInfos() => [];

    public Task SaveToFileAsync(IDalamudTextureWrap wrap, Guid containerGuid, string path, IReadOnlyDictionary<string, object>? props = null, bool leaveWrapOpen = false, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("No game textures in the stand-in.");

    private sealed class StandInListingEventArgs : IPartyFinderListingEventArgs
    {
        public bool Visible { get; set; } = true;
    }
}

/// <summary>The plug-in log: renders message templates with their values and writes each line.</summary>
public sealed class StandInPluginLog(TextWriter writer) : IPluginLog
{
    private static readonly Regex Placeholder = new(@"\{[^{}]+\}", RegexOptions.Compiled);

    public List<string> Lines { get; } = [];

    public void Write(string level, string text)
    {
        var line = $"[{level}] {text}";
        lock (Lines)
        {
            Lines.Add(line);
            writer.WriteLine(line);
        }
    }

    private void Write(string level, Exception? exception, string template, object?[] values)
    {
        var index = 0;
        // Placeholders are filled by position and any format after a colon is ignored, unlike
        // Serilog, which applies it (e.g. {Value:0.0}); placeholders beyond the values stay as
        // written.
        var text = Placeholder.Replace(template, m => index < values.Length ? Convert.ToString(values[index++], System.Globalization.CultureInfo.InvariantCulture) ?? "null" : m.Value);
        // Only the exception's type and message are written, not its stack trace as Serilog writes
        // it.
        Write(level, exception is null ? text : $"{text} ({exception.GetType().Name}: {exception.Message})");
    }

    public void Debug(string messageTemplate, params object?[] values) => Write("DBG", null, messageTemplate, values);
    public void Debug(Exception? exception, string messageTemplate, params object?[] values) => Write("DBG", exception, messageTemplate, values);
    public void Information(string messageTemplate, params object?[] values) => Write("INF", null, messageTemplate, values);
    public void Information(Exception? exception, string messageTemplate, params object?[] values) => Write("INF", exception, messageTemplate, values);
    public void Warning(string messageTemplate, params object?[] values) => Write("WRN", null, messageTemplate, values);
    public void Warning(Exception? exception, string messageTemplate, params object?[] values) => Write("WRN", exception, messageTemplate, values);
    public void Error(string messageTemplate, params object?[] values) => Write("ERR", null, messageTemplate, values);
    public void Error(Exception? exception, string messageTemplate, params object?[] values) => Write("ERR", exception, messageTemplate, values);
}
