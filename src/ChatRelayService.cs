/*
 * Relays selected in-game chat messages to a Discord webhook. OnChatMessage checks the webhook
 * URL, the per-channel toggle and the area filters, then queues the channel label, sender and
 * text. Tick starts at most one background FlushAsync at a time, guarded by the _sending flag, and
 * each run posts up to three queued messages. Each post carries a username built from the current
 * world, area and instance. Configuration is re-read through the delegate on every call, so
 * setting changes take effect without rebuilding the service.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

internal sealed class ChatRelayService
{
    private readonly DiscordWebhookClient _webhookClient;
    private readonly IPluginLog _pluginLog;
    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IDataManager _dataManager;
    private readonly Func<ObserverConfiguration> _getConfig;
    /// <summary>
    /// A concurrent queue lets the chat handler enqueue while a flush, which may resume on another
    /// thread after an await, dequeues.
    /// </summary>
    private readonly ConcurrentQueue<(string Channel, string Sender, string Message, DateTimeOffset CreatedAt)> _queue = new();
    /// <summary>
    /// Holds 1 while a flush is running and 0 otherwise, and is only changed through Interlocked.
    /// </summary>
    private int _sending;

    public ChatRelayService(
        DiscordWebhookClient webhookClient,
        IPluginLog pluginLog,
        IClientState clientState,
        IObjectTable objectTable,
        IDataManager dataManager,
        Func<ObserverConfiguration> getConfig)
    {
        _webhookClient = webhookClient;
        _pluginLog = pluginLog;
        _clientState = clientState;
        _objectTable = objectTable;
        _dataManager = dataManager;
        _getConfig = getConfig;
    }

    public void OnChatMessage(XivChatType type, int timestamp, ref SeString sender, ref SeString message, ref bool isHandled)
    {
        var config = _getConfig();
        // Without a webhook nothing is queued, so messages that arrive while it is unset are
        // dropped rather than held.
        if (string.IsNullOrWhiteSpace(config.ChatRelayWebhookUrl))
        {
            return;
        }

        if (!TryMapAndCheckEnabled(type, config, out var channel))
        {
            return;
        }

        if (!IsAreaAllowed(config))
        {
            return;
        }

        // A blank sender is kept, and the later formatting then leaves out the "Sender:" part.
        var senderName = sender.TextValue?.Trim() ?? string.Empty;
        var text = message.TextValue?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _queue.Enqueue((channel, senderName, text, DateTimeOffset.UtcNow));
    }

    public void Tick()
    {
        // Sets the flag to 1 only if it was 0. If a flush is still running, this tick does nothing
        // and queued entries wait for a later tick.
        if (Interlocked.CompareExchange(ref _sending, 1, 0) != 0)
        {
            return;
        }

        // Not awaited. FlushAsync catches its own exceptions and always clears the flag.
        _ = FlushAsync();
    }

    private async Task FlushAsync()
    {
        try
        {
            var config = _getConfig();
            // If the URL is cleared after messages were queued, they stay queued until it is set
            // again.
            if (string.IsNullOrWhiteSpace(config.ChatRelayWebhookUrl))
            {
                return;
            }

            var sent = 0;
            // Caps each run at three posts. With five entries queued, one run sends three and a
            // later tick sends the remaining two.
            while (sent < 3 && _queue.TryDequeue(out var entry))
            {
                var content = string.IsNullOrWhiteSpace(entry.Sender)
                    ? $"[{entry.Channel}] {entry.Message}"
                    : $"[{entry.Channel}] {entry.Sender}: {entry.Message}";
                // Sends are awaited one by one, so queue order is kept. The username is resolved
                // at send time, so it reflects where the player is now, not where the message was
                // heard.
                await _webhookClient.SendMessageAsync(config.ChatRelayWebhookUrl, content, null, ResolveCurrentRelayUsername());
                sent++;
            }
        }
        catch (Exception ex)
        {
            // A failure ends this run. The failed entry has already been dequeued and is not put
            // back, while the rest wait for the next tick.
            _pluginLog.Warning(ex, "Chat relay send failed.");
        }
        finally
        {
            Interlocked.Exchange(ref _sending, 0);
        }
    }

    /// <summary>
    /// Sets the label even when its toggle is off. Unlisted chat types give an empty label and
    /// false.
    /// </summary>
    private static bool TryMapAndCheckEnabled(XivChatType type, ObserverConfiguration config, out string label)
    {
        label = string.Empty;
        switch (type)
        {
            case XivChatType.Say:
                label = "Say";
                return config.ChatRelaySay;
            case XivChatType.Yell:
                label = "Yell";
                return config.ChatRelayYell;
            case XivChatType.Shout:
                label = "Shout";
                return config.ChatRelayShout;
            case XivChatType.StandardEmote:
            case XivChatType.CustomEmote:
                label = "Emote";
                return config.ChatRelayEmote;
            case XivChatType.NoviceNetwork:
                label = "Beginner";
                return config.ChatRelayBeginner;
            default:
                return false;
        }
    }

    private string ResolveCurrentAreaName()
    {
        return GameDataNameResolver.ResolveTerritoryName(_dataManager, _clientState.TerritoryType, "Unknown Area");
    }

    private string ResolveCurrentWorldName()
    {
        return GameDataNameResolver.ResolveCurrentWorldName(_objectTable.LocalPlayer, "?");
    }

    private unsafe string ResolveCurrentRelayUsername()
    {
        var worldName = ResolveCurrentWorldName();
        var areaName = ResolveCurrentAreaName();
        var uiState = FFXIVClientStructs.FFXIV.Client.Game.UI.UIState.Instance();
        // A null UIState is treated as instance 0, which adds no suffix.
        var instanceId = uiState == null ? 0 : uiState->PublicInstance.InstanceId;
        var instanceSuffix = FormatInstanceSuffix(instanceId);
        return $"[{worldName}] {areaName}{instanceSuffix}";
    }

    /// <summary>
    /// Turns each ASCII digit into its full-width form, using digit minus '0' as the index: 12
    /// becomes "１２", and 0 gives an empty string.
    /// </summary>
    private static string FormatInstanceSuffix(uint instanceId)
    {
        if (instanceId == 0)
        {
            return string.Empty;
        }

        const string fullWidthDigits = "０１２３４５６７８９";
        var instanceText = instanceId.ToString();
        return string.Concat(instanceText.Select(digit => fullWidthDigits[digit - '0']));
    }

    /// <summary>
    /// The area passes only if its name is non-blank, it passes the optional area filter, and the
    /// list is either blank or has a matching line.
    /// </summary>
    private bool IsAreaAllowed(ObserverConfiguration config)
    {
        var currentArea = ResolveCurrentAreaName().Trim();
        if (string.IsNullOrWhiteSpace(currentArea))
        {
            return false;
        }

        if (config.ChatRelaySmobAreaFilterEnabled && !SmobAreaCatalog.IsSmobArea(_clientState.TerritoryType, currentArea))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(config.ChatRelayAreaList))
        {
            return true;
        }

        // For example, "Foo\r\n\r\n Bar " yields "Foo" and "Bar". Blank lines are dropped and
        // entries are trimmed before the case-insensitive comparison.
        var lines = config.ChatRelayAreaList.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            if (string.Equals(line, currentArea, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
