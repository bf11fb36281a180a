/*
 * Posts highlight messages to the Discord webhook set in the current configuration. For tracked
 * events it stores each posted message id under a caller key, so later calls edit or delete that
 * message instead of posting again. A tracked upsert takes a per-key semaphore, edits when an id
 * is stored, and otherwise posts and stores the returned id. Keys that SharedSmobHighlights.Family
 * maps to a family run inside a lease on shared state: its ids are copied into the local map
 * before the action, then written back and saved after it. Every path that calls the webhook
 * returns early when notifications are off or the URL is blank.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

/// <summary>
/// Ids and locks live in memory per instance, so an edit only finds a message posted through this
/// instance or loaded from the shared S-mob state.
/// </summary>
internal sealed class HighlightNotificationService
{
    private readonly DiscordWebhookClient _webhookClient;
    private readonly IPluginLog _pluginLog;
    /// <summary>
    /// Called again on every operation, so turning notifications off or changing the URL applies
    /// from the next call.
    /// </summary>
    private readonly Func<ObserverConfiguration> _getConfig;
    /// <summary>
    /// Tracking key to the last posted message id, compared ordinally. Only non-blank ids are ever
    /// stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _messageIds = new(StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per key, created on first use. It serialises edit, send and delete
    /// for that key, so two concurrent upserts cannot both post a new message.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _keyLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-family S-mob state (message ids, detection and defeat times), reached only through
    /// leases taken in RunSharedSmobAsync.
    /// </summary>
    private readonly SharedSmobHighlights _sharedSmobs;

    public HighlightNotificationService(
        DiscordWebhookClient webhookClient,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfig,
        string? sharedSmobDirectory = null)
    {
        _webhookClient = webhookClient;
        _pluginLog = pluginLog;
        _getConfig = getConfig;
        _sharedSmobs = new SharedSmobHighlights(sharedSmobDirectory);
    }

    /// <summary>
    /// One-off, untracked post. Blank parts become "Unknown" and instance 0 drops the number, e.g.
    /// ("Sモブ検知", "W", "Z", 2, "M", null) gives "🔵 W [Z 2] M". Failures are logged, never thrown.
    /// </summary>
    public async Task SendAsync(
        string eventLabel,
        string worldName,
        string territoryName,
        uint instance,
        string subjectName,
        string? detail = null)
    {
        var config = _getConfig();

        if (!config.EnableHighlightNotifications ||
            string.IsNullOrWhiteSpace(config.HighlightWebhookUrl))
            return;

        try
        {
            var safeWorldName = string.IsNullOrWhiteSpace(worldName) ? "Unknown" : worldName.Trim();
            var safeTerritoryName = string.IsNullOrWhiteSpace(territoryName) ? "Unknown" : territoryName.Trim();
            var safeSubjectName = string.IsNullOrWhiteSpace(subjectName) ? "Unknown" : subjectName.Trim();
            var safeDetail = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail.Trim();

            var locationLabel = instance > 0
                ? $"{safeTerritoryName} {instance}"
                : safeTerritoryName;

            var message =
                $"{GetHighlightMarker(eventLabel)} {safeWorldName} [{locationLabel}] {safeSubjectName}" +
                $"{safeDetail}";

            await _webhookClient.SendMessageAsync(
                config.HighlightWebhookUrl,
                message,
                username: GetHighlightUsername(eventLabel));
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(
                ex,
                "Highlight notification failed. event={Event}, subject={Subject}",
                eventLabel,
                subjectName);
        }
    }

    /// <summary>
    /// Blank content is skipped. A blank username falls back to "ハイライト".
    /// </summary>
    public async Task SendRawAsync(string content, string? username = null)
    {
        var config = _getConfig();

        if (!config.EnableHighlightNotifications ||
            string.IsNullOrWhiteSpace(config.HighlightWebhookUrl) ||
            string.IsNullOrWhiteSpace(content))
            return;

        try
        {
            await _webhookClient.SendMessageAsync(
                config.HighlightWebhookUrl,
                content.Trim(),
                username: string.IsNullOrWhiteSpace(username) ? "ハイライト" : username.Trim());
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "Raw highlight notification failed.");
        }
    }

    /// <summary>
    /// Always posts a new message, without the key lock or an edit attempt. Any id already stored
    /// for the key is overwritten and its message stays posted.
    /// </summary>
    public async Task SendTrackedAsync(
        string key,
        string eventLabel,
        string worldName,
        string territoryName,
        uint instance,
        string subjectName,
        string? detail = null)
    {
        var config = _getConfig();

        if (!config.EnableHighlightNotifications ||
            string.IsNullOrWhiteSpace(config.HighlightWebhookUrl) ||
            string.IsNullOrWhiteSpace(key))
            return;

        try
        {
            var message = BuildMessage(eventLabel, worldName, territoryName, instance, subjectName, detail);

            var messageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                config.HighlightWebhookUrl,
                message,
                username: GetHighlightUsername(eventLabel));

            // A blank id is not stored, so the key stays untracked and the next upsert posts
            // again.
            if (!string.IsNullOrWhiteSpace(messageId))
                _messageIds[key] = messageId;
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(
                ex,
                "Tracked highlight send failed. event={Event}, subject={Subject}, key={Key}",
                eventLabel,
                subjectName,
                key);
        }
    }

    /// <summary>
    /// The two FATE upserts differ only in the label, which picks the marker and username.
    /// </summary>
    public async Task UpsertFateStartAsync(
        string key,
        string worldName,
        string territoryName,
        uint instance,
        string fateName,
        int progress,
        int remainingSeconds)
    {
        await UpsertTrackedAsync(
            key,
            "FATE開始",
            worldName,
            territoryName,
            instance,
            fateName,
            BuildFateProgressDetail(progress, remainingSeconds));
    }

    public async Task UpsertFateSpawnAsync(
        string key,
        string worldName,
        string territoryName,
        uint instance,
        string fateName,
        int progress,
        int remainingSeconds)
    {
        await UpsertTrackedAsync(
            key,
            "FATE発生",
            worldName,
            territoryName,
            instance,
            fateName,
            BuildFateProgressDetail(progress, remainingSeconds));
    }

    /// <summary>
    /// Detail puts percent before the bar, e.g. 45/100 gives "45% `█████▒▒▒▒▒`".
    /// </summary>
    public async Task UpsertSmobEngagedAsync(
        string key,
        string worldName,
        string territoryName,
        uint instance,
        string mobName,
        uint currentHp,
        uint maxHp)
    {
        await UpsertTrackedAsync(
            key,
            "Sモブ戦闘中",
            worldName,
            territoryName,
            instance,
            mobName,
            FormatHpPercent(currentHp, maxHp) + " `" + BuildHpBar(currentHp, maxHp) + "`");
    }

    /// <summary>
    /// With allowCompleted false, calls within ten minutes of a recorded defeat for the family are
    /// dropped.
    /// </summary>
    public async Task UpsertSmobDetectionAsync(
        string key,
        string worldName,
        string territoryName,
        uint instance,
        string mobName,
        DateTimeOffset detectedAtUtc,
        int? popProbabilityPercent = null)
    {
        await RunSharedSmobAsync(key, async shared =>
        {
            // Only the first detection in a cycle sets the time, so repeated updates keep counting
            // elapsed time from the first sighting.
            shared.DetectedAt ??= detectedAtUtc;
            await UpsertTrackedCoreAsync(
                key,
                "Sモブ検知",
                worldName,
                territoryName,
                instance,
                mobName,
                BuildSmobDetectionDetail(shared.DetectedAt.Value, popProbabilityPercent));
        }, allowCompleted: false);
    }

    /// <summary>
    /// The probability is clamped, so 120 shows as " (100%)"; null adds nothing after the mm:ss
    /// time.
    /// </summary>
    private string BuildSmobDetectionDetail(DateTimeOffset detectedAtUtc, int? popProbabilityPercent)
    {
        var probabilitySuffix = popProbabilityPercent.HasValue
            ? " (" + Math.Clamp(popProbabilityPercent.Value, 0, 100)
                .ToString(CultureInfo.InvariantCulture) + "%)"
            : string.Empty;

        return BuildSmobElapsedDetail(detectedAtUtc) + probabilitySuffix;
    }

    /// <summary>
    /// Sends the map card at most once per family cycle: if the shared state already lists an id
    /// for this key, nothing is posted.
    /// </summary>
    public async Task UpsertSmobMapCardAsync(
        string key,
        string worldName,
        string territoryName,
        uint instance,
        string mobName,
        string imagePath)
    {
        await RunSharedSmobAsync(key, async shared =>
        {
            if (shared.Messages.ContainsKey(key))
                return;

            await UpsertSmobMapCardCoreAsync(key, worldName, territoryName, instance, mobName, imagePath);
        }, allowCompleted: false);
    }

    private async Task UpsertSmobMapCardCoreAsync(
        string key,
        string worldName,
        string territoryName,
        uint instance,
        string mobName,
        string imagePath)
    {
        var config = _getConfig();

        // A missing image file skips the card without logging.
        if (!config.EnableHighlightNotifications ||
            string.IsNullOrWhiteSpace(config.HighlightWebhookUrl) ||
            string.IsNullOrWhiteSpace(key) ||
            string.IsNullOrWhiteSpace(imagePath) ||
            !File.Exists(imagePath))
            return;

        var keyLock = _keyLocks.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));

        await keyLock.WaitAsync();

        try
        {
            // The card is replaced by delete-then-post, not edited. The id is removed first, so a
            // failed delete is only logged and the new card is still posted.
            if (_messageIds.TryRemove(key, out var previousMessageId) &&
                !string.IsNullOrWhiteSpace(previousMessageId))
            {
                try
                {
                    await _webhookClient.DeleteMessageAsync(
                        config.HighlightWebhookUrl,
                        previousMessageId);
                }
                catch (Exception ex)
                {
                    _pluginLog.Warning(
                        ex,
                        "Previous S-mob highlight map card delete failed. key={Key}, messageId={MessageId}",
                        key,
                        previousMessageId);
                }
            }

            var fileName = Path.GetFileName(imagePath);
            var locationLabel = instance > 0
                ? $"{territoryName.Trim()} {instance}"
                : territoryName.Trim();

            var embed =
                new
                {
                    title = $"{worldName.Trim()} [{locationLabel}] {mobName.Trim()}",
                    color = 3447003,
                    image = new { url = $"attachment://{fileName}" }
                };

            var messageId =
                await _webhookClient.SendMessageWithFileAndGetMessageIdAsync(
                    config.HighlightWebhookUrl,
                    string.Empty,
                    imagePath,
                    fileName,
                    new[] { embed },
                    "Sモブ発生地図");

            if (!string.IsNullOrWhiteSpace(messageId))
            {
                _messageIds[key] = messageId;

                if (config.EnableDebugLog)
                {
                    _pluginLog.Information(
                        "S-mob highlight map card sent. key={Key}, messageId={MessageId}",
                        key,
                        messageId);
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the key is left untracked, so a later call posts a fresh card.
            _messageIds.TryRemove(key, out _);

            _pluginLog.Warning(
                ex,
                "S-mob highlight map card send failed. mob={Mob}, key={Key}",
                mobName,
                key);
        }
        finally
        {
            keyLock.Release();
        }
    }

    /// <summary>
    /// Example: progress 40 with 90 s left gives "01:30 `████▒▒▒▒▒▒` 40%".
    /// </summary>
    public string BuildFateProgressDetail(int progress, int remainingSeconds)
    {
        return
            $"{FormatRemainingTime(remainingSeconds)} `{BuildProgressBar(progress)}` " +
            $"{Math.Clamp(progress, 0, 100).ToString(CultureInfo.InvariantCulture)}%";
    }

    /// <summary>
    /// Example: 333/1000 gives "`███▒▒▒▒▒▒▒` 33%".
    /// </summary>
    public string BuildSmobHpDetail(uint currentHp, uint maxHp)
    {
        return
            "`" +
            BuildHpBar(currentHp, maxHp) +
            "` " +
            FormatHpPercent(currentHp, maxHp);
    }

    public string BuildSmobDefeatDetail(uint currentHp, uint maxHp, DateTimeOffset detectedAtUtc)
    {
        return BuildSmobHpDetail(currentHp, maxHp) + " " + BuildSmobElapsedDetail(detectedAtUtc);
    }

    /// <summary>
    /// Minutes are total minutes, not wrapped at an hour: 75 min 5 s gives "75:05". A detection
    /// time in the future gives "00:00".
    /// </summary>
    public string BuildSmobElapsedDetail(DateTimeOffset detectedAtUtc)
    {
        var elapsed = DateTimeOffset.UtcNow - detectedAtUtc;

        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        var elapsedMinutes = Math.Max(0, (int)elapsed.TotalMinutes);
        var elapsedSeconds = elapsed.Seconds;

        return $"{elapsedMinutes:D2}:{elapsedSeconds:D2}";
    }

    /// <summary>
    /// Drops only the stored id. The posted message remains, and the next upsert for the key posts
    /// a new one.
    /// </summary>
    public void ForgetTracked(string key)
    {
        if (!string.IsNullOrWhiteSpace(key))
            _messageIds.TryRemove(key, out _);
    }

    public bool HasTracked(string key)
    {
        return
            !string.IsNullOrWhiteSpace(key) &&
            _messageIds.TryGetValue(key, out var messageId) &&
            !string.IsNullOrWhiteSpace(messageId);
    }

    /// <summary>
    /// Family keys go through the shared lease with allowCompleted true, so deletes still run
    /// during the post-defeat window.
    /// </summary>
    public Task DeleteTrackedAsync(string key)
    {
        return SharedSmobHighlights.Family(key) is null
            ? DeleteTrackedCoreAsync(key)
            : RunSharedSmobAsync(key, _ => DeleteTrackedCoreAsync(key), allowCompleted: true);
    }

    private async Task DeleteTrackedCoreAsync(string key)
    {
        var config = _getConfig();

        if (!config.EnableHighlightNotifications ||
            string.IsNullOrWhiteSpace(config.HighlightWebhookUrl) ||
            string.IsNullOrWhiteSpace(key))
            return;

        var keyLock = _keyLocks.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));

        await keyLock.WaitAsync();

        try
        {
            // No stored id means there is nothing to delete, so nothing is sent.
            if (!_messageIds.TryGetValue(key, out var messageId) ||
                string.IsNullOrWhiteSpace(messageId))
            {
                if (config.EnableDebugLog)
                {
                    _pluginLog.Information(
                        "Highlight tracked delete skipped. key={Key}, hadMessageId={HadMessageId}",
                        key,
                        !string.IsNullOrWhiteSpace(messageId));
                }

                return;
            }

            try
            {
                await _webhookClient.DeleteMessageAsync(
                    config.HighlightWebhookUrl,
                    messageId);

                // Removed only after the delete succeeds. On failure the id stays, so a later
                // delete or edit can still reach the message.
                _messageIds.TryRemove(key, out _);

                if (config.EnableDebugLog)
                {
                    _pluginLog.Information(
                        "Highlight tracked delete success. key={Key}, messageId={MessageId}",
                        key,
                        messageId);
                }
            }
            catch (Exception ex)
            {
                _pluginLog.Warning(
                    ex,
                    "Tracked highlight delete failed. key={Key}, messageId={MessageId}",
                    key,
                    messageId);
            }
        }
        finally
        {
            keyLock.Release();
        }
    }

    /// <summary>
    /// Family keys use the default allowCompleted false, so FATE and engaged updates for a recently
    /// defeated family are dropped.
    /// </summary>
    private Task UpsertTrackedAsync(
        string key,
        string eventLabel,
        string worldName,
        string territoryName,
        uint instance,
        string subjectName,
        string detail)
    {
        return SharedSmobHighlights.Family(key) is null
            ? UpsertTrackedCoreAsync(key, eventLabel, worldName, territoryName, instance, subjectName, detail)
            : RunSharedSmobAsync(key, _ => UpsertTrackedCoreAsync(key, eventLabel, worldName, territoryName, instance, subjectName, detail));
    }

    public async Task CompleteSmobAsync(
        string detectionKey,
        string combatKey,
        string mapKey,
        string worldName,
        string territoryName,
        uint instance,
        string mobName,
        uint maxHp,
        DateTimeOffset detectedAt)
    {
        await RunSharedSmobAsync(detectionKey, async shared =>
        {
            // Records the defeat once per cycle. This time starts the ten-minute window in
            // RunSharedSmobAsync that blocks non-completed calls for the family.
            shared.DefeatedAt ??= DateTimeOffset.UtcNow;
            // Combat and map messages are removed before the defeat message, each under its own
            // key lock.
            await DeleteTrackedCoreAsync(combatKey);
            await DeleteTrackedCoreAsync(mapKey);

            // Example: "a:smob_detect:b" becomes "a:smob_defeat:b", which shares the family loaded
            // by the lease.
            var defeatKey =
                detectionKey.Replace(":smob_detect:", ":smob_defeat:", StringComparison.Ordinal);

            // A repeat completion finds the stored defeat id and posts nothing more.
            if (!_messageIds.ContainsKey(defeatKey))
            {
                // Current HP 0 with maxHp at least 1 renders "`░░░░░░░░░░` 0%" instead of "-" and
                // question marks. Elapsed time prefers the shared detection time over the
                // caller's.
                await UpsertTrackedCoreAsync(
                    defeatKey,
                    "Sモブ討伐",
                    worldName,
                    territoryName,
                    instance,
                    mobName,
                    BuildSmobDefeatDetail(0, Math.Max(maxHp, 1), shared.DetectedAt ?? detectedAt));
            }
        }, allowCompleted: true);
    }

    /// <summary>
    /// Runs an action under the family lease, with the local id map mirroring the shared ids. Keys
    /// with no family return without running the action.
    /// </summary>
    private async Task RunSharedSmobAsync(
        string key,
        Func<SharedSmobHighlights.State, Task> action,
        bool allowCompleted = false)
    {
        var config = _getConfig();
        if (!config.EnableHighlightNotifications ||
            string.IsNullOrWhiteSpace(config.HighlightWebhookUrl))
            return;

        var family = SharedSmobHighlights.Family(key);
        if (family is null) return;
        try
        {
            // The lease is keyed by webhook URL and family, and disposed by the using at the end
            // of the try.
            using var lease = await _sharedSmobs.AcquireAsync(
                config.HighlightWebhookUrl,
                family);
            var shared = lease.Value;
            if (!allowCompleted && shared.DefeatedAt is { } defeatedAt)
            {
                // Inside the window the call returns before the action and before any save.
                if (DateTimeOffset.UtcNow - defeatedAt < TimeSpan.FromMinutes(10))
                    return;
                // After the window a new cycle starts: old ids and times are dropped, so the next
                // detection posts new messages instead of editing old ones.
                shared.Messages.Clear();
                shared.DetectedAt = null;
                shared.DefeatedAt = null;
            }
            // The local ids for this family are replaced by the shared ones, so an id the shared
            // state no longer lists is not edited or deleted here.
            foreach (var stale in _messageIds.Keys
                .Where(k => SharedSmobHighlights.Family(k) == family)
                .ToArray()) _messageIds.TryRemove(stale, out _);
            foreach (var pair in shared.Messages)
                _messageIds[pair.Key] = pair.Value;
            try
            {
                await action(shared);
            }
            finally
            {
                // Written back even when the action throws, so ids posted or removed before the
                // failure are kept. Saved before the lease is disposed.
                shared.Messages = _messageIds
                    .Where(item => SharedSmobHighlights.Family(item.Key) == family)
                    .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                lease.Save();
            }
        }
        catch (Exception ex)
        {
            // Lease and save failures land here too and are only logged.
            _pluginLog.Warning(ex, "Shared S-mob highlight operation failed. key={Key}", key);
        }
    }

    /// <summary>
    /// Core upsert: edit the stored message if an id exists, otherwise post and store the new id.
    /// Callers must already hold the family lease for family keys.
    /// </summary>
    private async Task UpsertTrackedCoreAsync(
        string key,
        string eventLabel,
        string worldName,
        string territoryName,
        uint instance,
        string subjectName,
        string detail)
    {
        var config = _getConfig();

        if (!config.EnableHighlightNotifications ||
            string.IsNullOrWhiteSpace(config.HighlightWebhookUrl) ||
            string.IsNullOrWhiteSpace(key))
            return;

        var message = BuildMessage(
            eventLabel,
            worldName,
            territoryName,
            instance,
            subjectName,
            detail);

        // Used only when posting; the edit call takes no username.
        var username = GetHighlightUsername(eventLabel);
        var keyLock = _keyLocks.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));

        await keyLock.WaitAsync();

        try
        {
            if (_messageIds.TryGetValue(key, out var messageId) &&
                !string.IsNullOrWhiteSpace(messageId))
            {
                if (config.EnableDebugLog)
                {
                    _pluginLog.Information(
                        "Highlight tracked edit. key={Key}, messageId={MessageId}, event={Event}",
                        key,
                        messageId,
                        eventLabel);
                }

                await _webhookClient.EditMessageAsync(
                    config.HighlightWebhookUrl,
                    messageId,
                    message);

                // An edit never replaces the stored id.
                return;
            }

            var sentMessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                config.HighlightWebhookUrl,
                message,
                username: username);

            if (!string.IsNullOrWhiteSpace(sentMessageId))
            {
                _messageIds[key] = sentMessageId;

                if (config.EnableDebugLog)
                {
                    _pluginLog.Information(
                        "Highlight tracked send. key={Key}, messageId={MessageId}, event={Event}",
                        key,
                        sentMessageId,
                        eventLabel);
                }
            }
        }
        catch (Exception ex)
        {
            // A 404 response drops the stored id, so the next upsert posts a new message instead
            // of editing a missing one. Other errors keep the id.
            if (ex is HttpRequestException httpEx &&
                httpEx.StatusCode == HttpStatusCode.NotFound)
            {
                _messageIds.TryRemove(key, out _);
            }

            _pluginLog.Warning(
                ex,
                "Tracked highlight notification failed. event={Event}, subject={Subject}, key={Key}",
                eventLabel,
                subjectName,
                key);
        }
        finally
        {
            keyLock.Release();
        }
    }

    /// <summary>
    /// Same format as SendAsync: marker, world, bracketed location with the instance only when
    /// above 0, subject, then the optional detail.
    /// </summary>
    private static string BuildMessage(
        string eventLabel,
        string worldName,
        string territoryName,
        uint instance,
        string subjectName,
        string? detail)
    {
        var safeWorldName = string.IsNullOrWhiteSpace(worldName) ? "Unknown" : worldName.Trim();
        var safeTerritoryName = string.IsNullOrWhiteSpace(territoryName) ? "Unknown" : territoryName.Trim();
        var safeSubjectName = string.IsNullOrWhiteSpace(subjectName) ? "Unknown" : subjectName.Trim();
        var safeDetail = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail.Trim();

        var locationLabel = instance > 0
            ? $"{safeTerritoryName} {instance}"
            : safeTerritoryName;

        return
            $"{GetHighlightMarker(eventLabel)} {safeWorldName} [{locationLabel}] {safeSubjectName}" +
            $"{safeDetail}";
    }

    /// <summary>
    /// Labels are trimmed before matching; any unlisted label gets "⚪".
    /// </summary>
    private static string GetHighlightMarker(string eventLabel)
    {
        return eventLabel.Trim() switch
        {
            "Sモブ検知" => "🔵",
            "Sモブロスト" => "🔴",
            "Sモブ戦闘開始" => "🟡",
            "Sモブ戦闘中" => "🟡",
            "Sモブ討伐" => "🔴",
            "FATE発生" => "🔵",
            "FATE開始" => "🟡",
            "FATE完了" => "✅",
            "FATE消滅" => "❌",
            "追跡キャラ検知" => "👹",
            "追跡キャラ消失" => "👻",
            _ => "⚪"
        };
    }

    /// <summary>
    /// "Sモブ戦闘開始" and "Sモブ戦闘中" post under the same name. Any other label is used, trimmed, as the
    /// username.
    /// </summary>
    private static string GetHighlightUsername(string eventLabel)
    {
        return eventLabel.Trim() switch
        {
            "Sモブ検知" => "Sモブ検知中",
            "Sモブ戦闘開始" => "Sモブ戦闘中",
            "Sモブ討伐" => "Sモブ討伐済",
            _ => eventLabel.Trim()
        };
    }

    /// <summary>
    /// Rounds half away from zero: 1/8 is 12.5, which gives "13%". maxHp 0 gives "-".
    /// </summary>
    private static string FormatHpPercent(uint currentHp, uint maxHp)
    {
        if (maxHp == 0)
            return "-";

        var percent = (int)Math.Round(
            currentHp / (double)maxHp * 100.0,
            MidpointRounding.AwayFromZero);

        return Math.Clamp(percent, 0, 100).ToString(CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Ten cells: 45/100 is 4.5, which rounds to 5 filled. maxHp 0 gives ten question marks.
    /// </summary>
    private static string BuildHpBar(uint currentHp, uint maxHp)
    {
        if (maxHp == 0) return new('?', 10);
        var filled = (int)Math.Round(
            Math.Clamp(currentHp / (double)maxHp, 0, 1) * 10.0,
            MidpointRounding.AwayFromZero);
        return BuildUnifiedGauge(Math.Clamp(filled, 0, 10));
    }

    /// <summary>
    /// Example: progress 25 gives 2.5, which rounds to 3 filled; values outside 0 to 100 are
    /// clamped first.
    /// </summary>
    private static string BuildProgressBar(int progress)
    {
        var filled = (int)Math.Round(
            Math.Clamp(progress, 0, 100) / 100.0 * 10.0,
            MidpointRounding.AwayFromZero);

        return BuildUnifiedGauge(Math.Clamp(filled, 0, 10));
    }

    /// <summary>
    /// Negative input counts as 0, giving "00:00"; 125 gives "02:05".
    /// </summary>
    private static string FormatRemainingTime(int remainingSeconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, remainingSeconds));
        return time.ToString(@"mm\:ss");
    }

    /// <summary>
    /// The empty cells use '░' when filled is at most width/4 (2 for width 10, by integer
    /// division), else '▒'. So 2 gives "██░░░░░░░░" and 3 gives "███▒▒▒▒▒▒▒".
    /// </summary>
    private static string BuildUnifiedGauge(int filled, int width = 10)
    {
        filled = Math.Clamp(filled, 0, width);
        var empty = width - filled;
        var edge = filled <= width / 4 ? '░' : '▒';

        return new string('█', filled) + new string(edge, empty);
    }
}
