/*
 * Watches incoming Party Finder listings, keeps only those in the hunt category, and posts each
 * new one to a configured Discord webhook. The listing event handler copies each hunt listing into
 * a string-only snapshot and puts it on a concurrent queue. Tick starts a single background task
 * that drains that queue. Each snapshot then goes through a 30-minute local dedup cache, a
 * presence query, and a permission request before a message is sent. The queue, the lock-guarded
 * seen-key dictionary and the processor flag are shared between the event thread, Tick and the
 * background task. Dispose removes the event subscription made in the constructor.
 */
using Dalamud.Plugin.Services;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace HuntVoidWatcher;

internal sealed class PartyFinderMonitorService : IDisposable
{
    /// <summary>
    /// How long a dedup key blocks repeats; entries at or past this age are pruned. For example, a
    /// key marked at 10:00 is rejected until 10:30 and accepted again from then on.
    /// </summary>
    private static readonly TimeSpan LocalDedupTtl = TimeSpan.FromMinutes(30);

    private readonly IClientState _clientState;
    private readonly IDataManager _dataManager;
    private readonly IObjectTable _objectTable;
    private readonly IPartyFinderGui _partyFinderGui;
    private readonly DiscordWebhookClient _discordWebhookClient;
    private readonly NotificationPermissionService _permissionService;
    private readonly PresenceQueryService _presenceQueryService;
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfig;

    /// <summary>
    /// The listing event handler fills this queue and the background drain task empties it, so it
    /// must tolerate a producer and a consumer on different threads.
    /// </summary>
    private readonly ConcurrentQueue<PartyFinderListingSnapshot> _pending = new();
    /// <summary>
    /// Maps each dedup key to the UTC time it was marked. It is only read or changed under
    /// _seenLock, and the ordinal comparer makes keys that differ only in case distinct.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _seenListingKeys = new(StringComparer.Ordinal);
    private readonly object _seenLock = new();
    /// <summary>
    /// Holds 0 or 1, allowing at most one drain task at a time. Tick sets it with CompareExchange
    /// and ProcessQueueAsync clears it in its finally block.
    /// </summary>
    private int _activeProcessors;

    public PartyFinderMonitorService(
        IClientState clientState,
        IDataManager dataManager,
        IObjectTable objectTable,
        IPartyFinderGui partyFinderGui,
        DiscordWebhookClient discordWebhookClient,
        NotificationPermissionService permissionService,
        PresenceQueryService presenceQueryService,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfig)
    {
        _clientState = clientState;
        _dataManager = dataManager;
        _objectTable = objectTable;
        _partyFinderGui = partyFinderGui;
        _discordWebhookClient = discordWebhookClient;
        _permissionService = permissionService;
        _presenceQueryService = presenceQueryService;
        _pluginLog = pluginLog;
        _getConfig = getConfig;
        // The handler stays attached until Dispose removes it.
        _partyFinderGui.ReceiveListing += OnReceiveListing;
    }

    /// <summary>
    /// With an empty queue, the call is used only to prune expired dedup keys. Otherwise it starts
    /// a drain task, but only if none is running.
    /// </summary>
    public void Tick()
    {
        if (_pending.IsEmpty)
        {
            CleanupSeenCache();
            return;
        }

        // Atomically swaps 0 for 1. If a drain is already running it returns, and that task picks
        // up the new items because it loops until TryDequeue fails.
        if (Interlocked.CompareExchange(ref _activeProcessors, 1, 0) != 0)
        {
            return;
        }

        // The task is not awaited; the finally block in ProcessQueueAsync resets the flag however
        // the loop ends.
        _ = Task.Run(ProcessQueueAsync);
    }

    public void Dispose()
    {
        _partyFinderGui.ReceiveListing -= OnReceiveListing;
    }

    /// <summary>
    /// Re-reads the configuration on every event and does only filtering and snapshotting here; the
    /// network calls wait for the queue. Exceptions are caught, so a malformed listing does not
    /// escape the handler, and they are logged only in debug mode.
    /// </summary>
    private void OnReceiveListing(Dalamud.Game.Gui.PartyFinder.Types.IPartyFinderListing listing, Dalamud.Game.Gui.PartyFinder.Types.IPartyFinderListingEventArgs args)
    {
        var currentConfig = _getConfig();
        if (!currentConfig.EnablePartyFinderHuntMonitor || string.IsNullOrWhiteSpace(currentConfig.PartyFinderHuntWebhookUrl))
        {
            return;
        }

        try
        {
            if (!IsHuntCategory(listing))
            {
                return;
            }

            // The snapshot holds only strings and a flag, so nothing queued keeps a reference to
            // the listing object.
            var snapshot = BuildSnapshot(listing);
            if (!snapshot.IsValid)
            {
                return;
            }

            _pending.Enqueue(snapshot);
        }
        catch (Exception ex)
        {
            if (currentConfig.EnableDebugLog)
            {
                _pluginLog.Warning(ex, "Party finder listing snapshot failed.");
            }
        }
    }

    /// <summary>
    /// Awaits one listing at a time, so snapshots are handled in dequeue order.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        try
        {
            while (_pending.TryDequeue(out var snapshot))
            {
                await ProcessListingAsync(snapshot);
            }
        }
        finally
        {
            // The flag is cleared before the queue is checked again. An item enqueued after the
            // last failed TryDequeue would otherwise wait for a later Tick; calling Tick here
            // starts a new drain for it.
            Interlocked.Exchange(ref _activeProcessors, 0);
            if (!_pending.IsEmpty)
            {
                Tick();
            }
        }
    }

    private async Task ProcessListingAsync(PartyFinderListingSnapshot snapshot)
    {
        // The configuration is checked again because it may have changed while the snapshot waited
        // in the queue.
        var config = _getConfig();
        if (!config.EnablePartyFinderHuntMonitor || string.IsNullOrWhiteSpace(config.PartyFinderHuntWebhookUrl))
        {
            return;
        }

        // The key is marked before the presence and permission checks. A listing skipped or denied
        // there is therefore not retried for 30 minutes, and a blank key is rejected outright.
        if (!TryMarkSeen(snapshot.DedupKey))
        {
            return;
        }

        var presenceResult = await _presenceQueryService.QueryAnyOnlineInWorldAreaAsync(
            snapshot.WorldName,
            snapshot.TerritoryName);

        // A match from the presence service means the area is already being watched, so no message
        // is sent.
        if (presenceResult.HasMatch)
        {
            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "PF hunt listing skipped due to active watcher presence. world={World}, territory={Territory}, onlineCount={OnlineCount}, listingId={ListingId}",
                    snapshot.WorldName,
                    snapshot.TerritoryName,
                    presenceResult.OnlineCount,
                    snapshot.ListingId);
            }
            return;
        }

        // TerritoryId is sent as 0; only the territory name taken from the listing identifies the
        // area, and the dedup key serves as the subject key.
        var permissionRequest = new NotificationPermissionRequest(
            Category: "party_finder",
            EventType: "pf_hunt_listing",
            WorldName: snapshot.WorldName,
            TerritoryId: 0,
            TerritoryName: snapshot.TerritoryName,
            SubjectKey: snapshot.DedupKey,
            SubjectName: snapshot.HostName,
            ReporterKey: BuildReporterKey(),
            ReportedAtUtcIso: DateTimeOffset.UtcNow.ToString("O"),
            PluginVersion: PluginVersion.Current);

        var permissionDecision = await _permissionService.RequestPermissionAsync(permissionRequest);
        if (!permissionDecision.Allow)
        {
            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "PF hunt listing suppressed by permission API. listingId={ListingId}, world={World}, territory={Territory}, reason={Reason}",
                    snapshot.ListingId,
                    snapshot.WorldName,
                    snapshot.TerritoryName,
                    permissionDecision.Reason);
            }
            return;
        }

        var message = BuildNotificationMessage(snapshot);
        // The message is posted to the webhook from the configuration read at the start of this
        // call, under a fixed display username.
        await _discordWebhookClient.SendMessageAsync(config.PartyFinderHuntWebhookUrl, message, username: "PT募集検知");

        if (config.EnableDebugLog)
        {
            _pluginLog.Information(
                "PF hunt listing notified. listingId={ListingId}, world={World}, territory={Territory}, host={Host}",
                snapshot.ListingId,
                snapshot.WorldName,
                snapshot.TerritoryName,
                snapshot.HostName);
        }
    }

    /// <summary>
    /// Returns Invalid whenever world, search area or host name resolves to blank text. For
    /// example, world "Alpha" and listing Id 123 give the dedup key "Alpha:123".
    /// </summary>
    private PartyFinderListingSnapshot BuildSnapshot(Dalamud.Game.Gui.PartyFinder.Types.IPartyFinderListing listing)
    {
        var worldName = ResolveListingWorldName(listing);
        var territoryName = ResolveListingSearchArea(listing);
        var hostName = ResolveNameFromUnknown(listing.Name) ?? string.Empty;
        var description = NormalizeDescription(ResolveNameFromUnknown(listing.Description) ?? string.Empty);
        var category = listing.Category.ToString().Trim();
        var listingId = listing.Id.ToString();
        var dedupKey = $"{worldName}:{listing.Id}";

        if (string.IsNullOrWhiteSpace(worldName) || string.IsNullOrWhiteSpace(territoryName) || string.IsNullOrWhiteSpace(hostName))
        {
            return PartyFinderListingSnapshot.Invalid;
        }

        if (string.IsNullOrWhiteSpace(dedupKey))
        {
            dedupKey = $"{worldName}:{ComputeContentHash($"{hostName}|{territoryName}|{description}|{category}")}";
        }

        return new PartyFinderListingSnapshot(
            IsValid: true,
            ListingId: listingId,
            DedupKey: dedupKey,
            WorldName: worldName,
            TerritoryName: territoryName,
            HostName: hostName,
            Description: description,
            Category: category);
    }

    /// <summary>
    /// Matches the enum's name text against "TheHunt" case-insensitively, so the check relies on
    /// Category.ToString() producing that name.
    /// </summary>
    private static bool IsHuntCategory(Dalamud.Game.Gui.PartyFinder.Types.IPartyFinderListing listing)
    {
        var categoryText = listing.Category.ToString().Trim();
        return string.Equals(categoryText, "TheHunt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only the first time a key is seen within the TTL. Expired entries are pruned
    /// first so the dictionary does not grow without bound. Lookup and insert share one lock, so
    /// two callers cannot both claim the same key.
    /// </summary>
    private bool TryMarkSeen(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        lock (_seenLock)
        {
            CleanupSeenCacheUnsafe(now);

            if (_seenListingKeys.TryGetValue(key, out var seenAt) && now - seenAt < LocalDedupTtl)
            {
                return false;
            }

            _seenListingKeys[key] = now;
            return true;
        }
    }

    private void CleanupSeenCache()
    {
        lock (_seenLock)
        {
            CleanupSeenCacheUnsafe(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Callers must already hold _seenLock. Expired keys are copied into an array before removal
    /// because a Dictionary cannot be changed while it is being enumerated.
    /// </summary>
    private void CleanupSeenCacheUnsafe(DateTimeOffset now)
    {
        if (_seenListingKeys.Count == 0)
        {
            return;
        }

        var expiredKeys = _seenListingKeys
            .Where(x => now - x.Value >= LocalDedupTtl)
            .Select(x => x.Key)
            .ToArray();
        foreach (var key in expiredKeys)
        {
            _seenListingKeys.Remove(key);
        }
    }

    private string BuildReporterKey()
    {
        return "unknown@unknown";
    }

    /// <summary>
    /// Builds "World [Area] Host", with the description on a second line only when it is not blank;
    /// for example "Alpha [Zone] Host" followed by a newline and the text.
    /// </summary>
    private static string BuildNotificationMessage(PartyFinderListingSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.Append(snapshot.WorldName);
        sb.Append(" [");
        sb.Append(snapshot.TerritoryName);
        sb.Append("] ");
        sb.Append(snapshot.HostName);

        if (!string.IsNullOrWhiteSpace(snapshot.Description))
        {
            sb.AppendLine();
            sb.Append(snapshot.Description);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, then trims, so "a\r\nb\rc " becomes "a\nb\nc".
    /// </summary>
    private static string NormalizeDescription(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
    }

    /// <summary>
    /// Tries World first, then the HomeWorld and CurrentWorld properties via reflection. It returns
    /// empty when none resolves, which makes BuildSnapshot return Invalid.
    /// </summary>
    private string ResolveListingWorldName(Dalamud.Game.Gui.PartyFinder.Types.IPartyFinderListing listing)
    {
        return
            ResolveNameFromUnknown(listing.World) ??
            ResolveNameFromUnknown(GetPropertyValue(listing, "HomeWorld")) ??
            ResolveNameFromUnknown(GetPropertyValue(listing, "CurrentWorld")) ??
            string.Empty;
    }

    private string ResolveListingSearchArea(Dalamud.Game.Gui.PartyFinder.Types.IPartyFinderListing listing)
    {
        var directName = ResolveNameFromUnknown(listing.SearchArea);
        if (!string.IsNullOrWhiteSpace(directName))
        {
            return directName;
        }

        return string.Empty;
    }

    /// <summary>
    /// Looks up a public instance property by name. It yields null when the property is absent or
    /// when the lookup or getter throws.
    /// </summary>
    private static object? GetPropertyValue(object source, string propertyName)
    {
        if (source == null)
        {
            return null;
        }

        try
        {
            return source.GetType().GetProperty(propertyName)?.GetValue(source);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves an unknown object to display text in this order: a trimmed string, then Name,
    /// TextValue, Value and ValueNullable (recursing into each), and finally ToString. Any
    /// reflection exception falls through to the ToString step. ToString output containing
    /// "Dalamud." or "Lumina." is rejected, so a default type-name string is not used as a name.
    /// </summary>
    private static string? ResolveNameFromUnknown(object? value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        try
        {
            var nameProp = GetPropertyValue(value, "Name");
            if (nameProp != null)
            {
                var inner = ResolveNameFromUnknown(nameProp);
                if (!string.IsNullOrWhiteSpace(inner))
                {
                    return inner;
                }
            }

            var textValue = GetPropertyValue(value, "TextValue") as string;
            if (!string.IsNullOrWhiteSpace(textValue))
            {
                return textValue.Trim();
            }

            var valueProp = GetPropertyValue(value, "Value");
            if (valueProp != null)
            {
                var inner = ResolveNameFromUnknown(valueProp);
                if (!string.IsNullOrWhiteSpace(inner))
                {
                    return inner;
                }
            }

            var valueNullable = GetPropertyValue(value, "ValueNullable");
            if (valueNullable != null)
            {
                var inner = ResolveNameFromUnknown(valueNullable);
                if (!string.IsNullOrWhiteSpace(inner))
                {
                    return inner;
                }
            }
        }
        catch
        {
        }

        try
        {
            var fallbackText = value.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(fallbackText) ||
                fallbackText.Contains("Dalamud.", StringComparison.Ordinal) ||
                fallbackText.Contains("Lumina.", StringComparison.Ordinal))
            {
                return null;
            }

            return fallbackText;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Produces 64 uppercase hex characters from the SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string ComputeContentHash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// A string-only copy of one listing; Invalid is the sentinel with IsValid false, which the
    /// event handler drops before enqueueing.
    /// </summary>
    private readonly record struct PartyFinderListingSnapshot(
        bool IsValid,
        string ListingId,
        string DedupKey,
        string WorldName,
        string TerritoryName,
        string HostName,
        string Description,
        string Category)
    {
        public static PartyFinderListingSnapshot Invalid => new(
            IsValid: false,
            ListingId: string.Empty,
            DedupKey: string.Empty,
            WorldName: string.Empty,
            TerritoryName: string.Empty,
            HostName: string.Empty,
            Description: string.Empty,
            Category: string.Empty);
    }
}
