// Stand-in for the plug-in framework's service interfaces (only the members the plug-in calls); the StandIn*
// classes beside this file implement them for the host.
using System.Numerics;
using Dalamud.Game;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Fates;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Interface.Textures;
using Dalamud.Interface.Textures.TextureWraps;
using Lumina.Data;
using Lumina.Data.Files;
using Lumina.Excel;

namespace Dalamud.Plugin.Services
{
    public interface IFramework
    {
        delegate void OnUpdateDelegate(IFramework framework);

        event OnUpdateDelegate Update;

        Task RunOnFrameworkThread(Action action);

        Task<T> RunOnFrameworkThread<T>(Func<T> func);
    }

    public interface IClientState
    {
        delegate void LogoutDelegate(int type, int code);

        event Action Login;

        event LogoutDelegate Logout;

        event Action<ushort> TerritoryChanged;

        bool IsLoggedIn { get; }

        ushort TerritoryType { get; }

        uint Instance { get; }

        ClientLanguage ClientLanguage { get; }
    }

    public interface IObjectTable : IEnumerable<IGameObject>
    {
        IPlayerCharacter? LocalPlayer { get; }

        IEnumerable<IPlayerCharacter> PlayerObjects { get; }
    }

    public interface IChatGui
    {
        delegate void OnMessageDelegate(XivChatType type, int timestamp, ref SeString sender, ref SeString message, ref bool isHandled);

        event OnMessageDelegate ChatMessage;

        event Action<ILogMessage> LogMessage;

        void Print(string message);
    }

    public interface IDataManager
    {
        ClientLanguage Language { get; }

        ExcelSheet<T> GetExcelSheet<T>(ClientLanguage? language = null) where T : struct, IExcelRow<T>;

        bool FileExists(string path);

        T? GetFile<T>(string path) where T : FileResource;
    }

    public interface IGameGui
    {
        Dalamud.Game.NativeWrapper.AtkUnitBasePtr GetAddonByName(string name, int index = 1);

        unsafe T* GetAddonByName<T>(string name, int index = 1) where T : unmanaged => (T*)GetAddonByName(name, index).Address;
    }

    public interface IAddonLifecycle
    {
        delegate void AddonEventDelegate(AddonEvent type, AddonArgs args);

        void RegisterListener(AddonEvent eventType, string addonName, AddonEventDelegate handler);

        void UnregisterListener(AddonEventDelegate handler);
    }

    public interface IPartyFinderGui
    {
        delegate void PartyFinderListingEventDelegate(IPartyFinderListing listing, IPartyFinderListingEventArgs args);

        event PartyFinderListingEventDelegate ReceiveListing;
    }

    public interface IFateTable : IEnumerable<IFate>
    {
        int Length { get; }
    }

    public interface ISigScanner
    {
        nint ScanText(string signature);
    }

    public interface ITextureProvider
    {
        ISharedImmediateTexture GetFromGame(string path);

        IDalamudTextureWrap CreateFromTexFile(TexFile file);
    }

    public interface ITextureReadbackProvider
    {
        IEnumerable<IBitmapCodecInfo> GetSupportedImageEncoderInfos();

        Task SaveToFileAsync(IDalamudTextureWrap wrap, Guid containerGuid, string path, IReadOnlyDictionary<string, object>? props = null, bool leaveWrapOpen = false, CancellationToken cancellationToken = default);
    }

    public interface IPluginLog
    {
        void Debug(string messageTemplate, params object?[] values);
        void Debug(Exception? exception, string messageTemplate, params object?[] values);
        void Information(string messageTemplate, params object?[] values);
        void Information(Exception? exception, string messageTemplate, params object?[] values);
        void Warning(string messageTemplate, params object?[] values);
        void Warning(Exception? exception, string messageTemplate, params object?[] values);
        void Error(string messageTemplate, params object?[] values);
        void Error(Exception? exception, string messageTemplate, params object?[] values);
    }

    public interface ICommandManager
    {
        bool AddHandler(string command, Dalamud.Game.Command.CommandInfo info);

        bool RemoveHandler(string command);
    }
}

namespace Dalamud.Game.Command
{
    public sealed class CommandInfo(CommandInfo.HandlerDelegate handler)
    {
        public delegate void HandlerDelegate(string command, string arguments);

        public HandlerDelegate Handler { get; } = handler;

        public string HelpMessage { get; init; } = string.Empty;
    }
}

namespace Dalamud.Game
{
    public enum ClientLanguage
    {
        Japanese = 0,
        English = 1,
        German = 2,
        French = 3,
    }
}

namespace Dalamud.Interface.Textures
{
    using Dalamud.Interface.Textures.TextureWraps;

    public interface ISharedImmediateTexture
    {
        bool TryGetWrap(out IDalamudTextureWrap? texture, out Exception? exception);
    }

    public interface IBitmapCodecInfo
    {
        string Name { get; }

        Guid ContainerGuid { get; }

        IReadOnlyCollection<string> Extensions { get; }
    }
}

namespace Dalamud.Interface.Textures.TextureWraps
{
    public interface IDalamudTextureWrap : IDisposable
    {
        int Width { get; }

        int Height { get; }
    }
}

namespace Lumina.Data
{
    public abstract class FileResource;
}

namespace Lumina.Data.Files
{
    public class TexFile : Lumina.Data.FileResource;
}
