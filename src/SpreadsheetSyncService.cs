/*
 * Keeps a web app informed of a game character's online or offline presence. Tick and the Request
 * methods capture presence and turn it into records stamped in +09:00 time with the start of the
 * current stay, then push them into an unbounded channel. A background task started in the
 * constructor reads the channel and upserts each record through the spreadsheet client, with
 * retries. The last queued record, last online snapshot and current stay are shared state that
 * only the caller side updates, and the consumer reads the configuration afresh for each record.
 * Dispose completes the channel, lets the queue drain and then cancels.
 */
using System.Threading.Channels;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

internal sealed class SpreadsheetSyncService : IDisposable
{
    /// <summary>
    /// Total attempts per record, including the first; with 3, a record gets at most two waits (1
    /// s, then 2 s) before the final error is thrown.
    /// </summary>
    private const int MaxRetryAttempts = 3;

    private readonly ISpreadsheetClient _spreadsheetClient;
    private readonly IGamePresenceProvider _gamePresenceProvider;
    private readonly IPluginLog _pluginLog;
    private readonly Func<ObserverConfiguration> _getConfiguration;
    /// <summary>
    /// Unbounded queue between the Request callers and the single consumer loop, so writes never
    /// block; the queue is completed in Dispose.
    /// </summary>
    private readonly Channel<SpreadsheetPresenceRecord> _channel;
    private readonly Task _consumerTask;
    /// <summary>
    /// Cancelled only in Dispose; it aborts an upsert or retry delay in progress and ends the
    /// consumer loop.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    /// <summary>
    /// Together with _lastQueuedRecord, this is the baseline that ShouldSuppress compares against.
    /// RequestOfflineSync also falls back to that record when no online snapshot is known.
    /// </summary>
    private DateTimeOffset _lastQueuedAtUtc = DateTimeOffset.MinValue;
    private SpreadsheetPresenceRecord? _lastQueuedRecord;
    /// <summary>
    /// Replaced on each logged-in capture in RequestOnlineSync and never cleared, so later offline
    /// requests reuse the last online character.
    /// </summary>
    private GamePresenceSnapshot _lastKnownOnlineSnapshot = GamePresenceSnapshot.Empty;
    /// <summary>
    /// MinValue until the first online sync; Tick treats MinValue as "sync now" rather than waiting
    /// out a heartbeat.
    /// </summary>
    private DateTimeOffset _lastOnlineWriteAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// These four fields describe the current stay: which character and territory the start time
    /// belongs to. A _currentStayStartAtJst of MinValue means no stay has begun.
    /// </summary>
    private uint _currentStayTerritoryId;

    private string _currentStayCharacterKey = string.Empty;
    private string _currentStayTerritoryName = string.Empty;
    private DateTimeOffset _currentStayStartAtJst = DateTimeOffset.MinValue;
    /// <summary>
    /// A fixed offset rather than a time zone, so every timestamp is plain UTC+9.
    /// </summary>
    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);

    public SpreadsheetSyncService(
        ISpreadsheetClient spreadsheetClient,
        IGamePresenceProvider gamePresenceProvider,
        IPluginLog pluginLog,
        Func<ObserverConfiguration> getConfiguration)
    {
        _spreadsheetClient = spreadsheetClient;
        _gamePresenceProvider = gamePresenceProvider;
        _pluginLog = pluginLog;
        _getConfiguration = getConfiguration;

        // SingleReader matches the one consumer task, and SingleWriter is false so that writes
        // from several threads are allowed.
        _channel = Channel.CreateUnbounded<SpreadsheetPresenceRecord>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        // The consumer runs from construction until the writer is completed or _disposeCts is
        // cancelled.
        _consumerTask = Task.Run(ConsumeLoopAsync);
    }

    /// <summary>
    /// Returns without touching any state when the character is not logged in. The heartbeat time
    /// is updated even when Enqueue suppresses the record as a duplicate.
    /// </summary>
    public void RequestOnlineSync(string reason, bool force = false, bool resetStayStart = false)
    {
        var snapshot = _gamePresenceProvider.Capture();
        if (!snapshot.IsLoggedIn)
        {
            return;
        }

        _lastKnownOnlineSnapshot = snapshot;
        var record = BuildRecord(snapshot, "online", reason, resetStayStart);
        Enqueue(record, force);
        _lastOnlineWriteAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Builds the record from the last logged-in snapshot if there is one. Otherwise it uses the
    /// last queued record, which needs a name and world and is forced past suppression. With
    /// neither, nothing is sent.
    /// </summary>
    public void RequestOfflineSync(string reason, bool force = false)
    {
        if (_lastKnownOnlineSnapshot.IsLoggedIn)
        {
            var record = BuildOfflineRecord(_lastKnownOnlineSnapshot, reason);
            // Not forced by default, so a second identical offline record within 10 seconds is
            // dropped.
            Enqueue(record, force);
            return;
        }

        if (_lastQueuedRecord is null || string.IsNullOrWhiteSpace(_lastQueuedRecord.CharacterName) || string.IsNullOrWhiteSpace(_lastQueuedRecord.WorldName))
        {
            return;
        }

        var fallback = BuildOfflineRecordFromLast(_lastQueuedRecord, reason);
        Enqueue(fallback, true);
    }

    /// <summary>
    /// Reads the configuration on every call and clamps it before use. A location change forces an
    /// immediate sync that restarts the stay. Otherwise a heartbeat sync is forced once
    /// HeartbeatMinutes have passed since the last online write. Example: with 5 minutes and a last
    /// write at 12:00:00, nothing is sent until 12:05:00.
    /// </summary>
    public void Tick()
    {
        var config = _getConfiguration();
        if (!config.Enabled)
        {
            return;
        }

        config.Clamp();

        var snapshot = _gamePresenceProvider.Capture();
        // With no logged-in snapshot known yet, this check is skipped and the heartbeat path below
        // runs, syncing at once if nothing was written before.
        if (snapshot.IsLoggedIn &&
            _lastKnownOnlineSnapshot.IsLoggedIn &&
            HasPresenceLocationChanged(_lastKnownOnlineSnapshot, snapshot))
        {
            RequestOnlineSync("presence_changed", force: true, resetStayStart: true);
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var heartbeat = TimeSpan.FromMinutes(config.HeartbeatMinutes);
        if (_lastOnlineWriteAtUtc != DateTimeOffset.MinValue && now - _lastOnlineWriteAtUtc < heartbeat)
        {
            return;
        }

        RequestOnlineSync("heartbeat", force: true);
    }

    /// <summary>
    /// Any difference in name, world, territory ID or trimmed territory name counts as a move;
    /// names are compared case-sensitively here, unlike in the lower-cased character key.
    /// </summary>
    private static bool HasPresenceLocationChanged(GamePresenceSnapshot previous, GamePresenceSnapshot current)
    {
        var sameName = string.Equals(previous.CharacterName, current.CharacterName, StringComparison.Ordinal);
        var sameWorld = string.Equals(previous.WorldName, current.WorldName, StringComparison.Ordinal);
        var sameArea = previous.TerritoryId == current.TerritoryId;
        var previousAreaName = (previous.TerritoryName ?? string.Empty).Trim();
        var currentAreaName = (current.TerritoryName ?? string.Empty).Trim();
        var sameAreaName = string.Equals(previousAreaName, currentAreaName, StringComparison.Ordinal);

        return !(sameName && sameWorld && sameArea && sameAreaName);
    }

    /// <summary>
    /// Forced records bypass the duplicate check. Every queued record, forced or not, becomes the
    /// new baseline. TryWrite fails only after Dispose has completed the writer, and the record is
    /// then dropped.
    /// </summary>
    private void Enqueue(SpreadsheetPresenceRecord record, bool force)
    {
        if (!force && ShouldSuppress(record))
        {
            return;
        }

        _lastQueuedRecord = record;
        _lastQueuedAtUtc = DateTimeOffset.UtcNow;
        _ = _channel.Writer.TryWrite(record);
    }

    /// <summary>
    /// Suppresses only a record that matches the last queued one in character key, status,
    /// territory ID and trimmed territory name and that was queued less than 10 seconds ago.
    /// Example: the same online record at 12:00:00 and 12:00:07 is suppressed, but at 12:00:11 it
    /// is sent.
    /// </summary>
    private bool ShouldSuppress(SpreadsheetPresenceRecord nextRecord)
    {
        if (_lastQueuedRecord is null)
        {
            return false;
        }

        if (!string.Equals(_lastQueuedRecord.CharacterKey, nextRecord.CharacterKey, StringComparison.Ordinal) ||
            !string.Equals(_lastQueuedRecord.Status, nextRecord.Status, StringComparison.Ordinal) ||
            _lastQueuedRecord.TerritoryId != nextRecord.TerritoryId ||
            !string.Equals(
                (_lastQueuedRecord.TerritoryName ?? string.Empty).Trim(),
                (nextRecord.TerritoryName ?? string.Empty).Trim(),
                StringComparison.Ordinal))
        {
            return false;
        }

        return DateTimeOffset.UtcNow - _lastQueuedAtUtc < TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// UpdatedAtJst is now in +09:00, and StayStartAtJst comes from the shared stay state, which
    /// this call may change.
    /// </summary>
    private SpreadsheetPresenceRecord BuildRecord(GamePresenceSnapshot snapshot, string status, string reason, bool resetStayStart)
    {
        var characterKey = BuildCharacterKey(snapshot.CharacterName, snapshot.WorldName);
        var nowJst = DateTimeOffset.UtcNow.ToOffset(JstOffset);
        var stayStartAtJst = ResolveStayStartAtJst(characterKey, snapshot.TerritoryId, snapshot.TerritoryName, nowJst, resetStayStart);

        return new SpreadsheetPresenceRecord(
            CharacterKey: characterKey,
            CharacterName: snapshot.CharacterName,
            WorldName: snapshot.WorldName,
            TerritoryId: snapshot.TerritoryId,
            TerritoryName: snapshot.TerritoryName,
            Status: status,
            UpdatedAtJst: nowJst,
            StayStartAtJst: stayStartAtJst,
            PluginVersion: PluginVersion.Current,
            Reason: reason);
    }

    /// <summary>
    /// Offline records carry territory 0 and the name "offline" and leave the stay state unchanged.
    /// </summary>
    private SpreadsheetPresenceRecord BuildOfflineRecord(GamePresenceSnapshot snapshot, string reason)
    {
        var characterKey = BuildCharacterKey(snapshot.CharacterName, snapshot.WorldName);
        var nowJst = DateTimeOffset.UtcNow.ToOffset(JstOffset);
        var stayStartAtJst = ResolveOfflineStayStartAtJst(characterKey, nowJst);

        return new SpreadsheetPresenceRecord(
            CharacterKey: characterKey,
            CharacterName: snapshot.CharacterName,
            WorldName: snapshot.WorldName,
            TerritoryId: 0,
            TerritoryName: "offline",
            Status: "offline",
            UpdatedAtJst: nowJst,
            StayStartAtJst: stayStartAtJst,
            PluginVersion: PluginVersion.Current,
            Reason: reason);
    }

    /// <summary>
    /// CharacterKey is rebuilt from the name and world, and the stay lookup uses last.CharacterKey;
    /// BuildCharacterKey produces both from the same fields.
    /// </summary>
    private SpreadsheetPresenceRecord BuildOfflineRecordFromLast(SpreadsheetPresenceRecord last, string reason)
    {
        var nowJst = DateTimeOffset.UtcNow.ToOffset(JstOffset);
        var stayStartAtJst = ResolveOfflineStayStartAtJst(last.CharacterKey, nowJst);

        return new SpreadsheetPresenceRecord(
            CharacterKey: BuildCharacterKey(last.CharacterName, last.WorldName),
            CharacterName: last.CharacterName,
            WorldName: last.WorldName,
            TerritoryId: 0,
            TerritoryName: "offline",
            Status: "offline",
            UpdatedAtJst: nowJst,
            StayStartAtJst: stayStartAtJst,
            PluginVersion: PluginVersion.Current,
            Reason: reason);
    }

    /// <summary>
    /// The first call starts a stay at now. Later calls return the existing start unless the
    /// character, territory ID or trimmed territory name differs, which starts a new stay at now.
    /// When resetStayStart is set but nothing differs, the existing start is still returned.
    /// Example: a stay begun at 10:00 in territory 132 returns 10:00 for 132 at 10:30; for 133 it
    /// returns 10:30 and becomes the new stay.
    /// </summary>
    private DateTimeOffset ResolveStayStartAtJst(
        string characterKey,
        uint territoryId,
        string territoryName,
        DateTimeOffset nowJst,
        bool resetStayStart)
    {
        var territoryNameTrimmed = (territoryName ?? string.Empty).Trim();
        var hasCurrentStay = _currentStayStartAtJst != DateTimeOffset.MinValue;
        if (!hasCurrentStay)
        {
            _currentStayCharacterKey = characterKey;
            _currentStayTerritoryId = territoryId;
            _currentStayTerritoryName = territoryNameTrimmed;
            _currentStayStartAtJst = nowJst;
            return _currentStayStartAtJst;
        }

        var sameCharacter = string.Equals(_currentStayCharacterKey, characterKey, StringComparison.Ordinal);
        var sameTerritory = _currentStayTerritoryId == territoryId;
        var sameTerritoryName = string.Equals(_currentStayTerritoryName, territoryNameTrimmed, StringComparison.Ordinal);
        var stayChanged = !sameCharacter || !sameTerritory || !sameTerritoryName;

        if (!resetStayStart && !stayChanged)
        {
            return _currentStayStartAtJst;
        }

        if (stayChanged)
        {
            _currentStayCharacterKey = characterKey;
            _currentStayTerritoryId = territoryId;
            _currentStayTerritoryName = territoryNameTrimmed;
            _currentStayStartAtJst = nowJst;
        }

        return _currentStayStartAtJst;
    }

    /// <summary>
    /// Reads the stay but never changes it; a different character, or no stay yet, gives now.
    /// </summary>
    private DateTimeOffset ResolveOfflineStayStartAtJst(string characterKey, DateTimeOffset nowJst)
    {
        var hasCurrentStay = _currentStayStartAtJst != DateTimeOffset.MinValue;
        var sameCharacter = string.Equals(_currentStayCharacterKey, characterKey, StringComparison.Ordinal);
        if (hasCurrentStay && sameCharacter)
        {
            return _currentStayStartAtJst;
        }

        return nowJst;
    }

    /// <summary>
    /// Trims and lower-cases both parts, so " Alpha " on "World" gives "alpha@world".
    /// </summary>
    private static string BuildCharacterKey(string characterName, string worldName)
    {
        return $"{characterName.Trim()}@{worldName.Trim()}".ToLowerInvariant();
    }

    /// <summary>
    /// Drains everything buffered, then waits for more; WaitToReadAsync returns false once the
    /// writer is completed and the buffer is empty, which ends the loop. Records read while sync is
    /// disabled or no endpoint is set are discarded. A failure is logged and the loop moves on, so
    /// one bad record does not hold up later ones.
    /// </summary>
    private async Task ConsumeLoopAsync()
    {
        try
        {
            while (true)
            {
                while (_channel.Reader.TryRead(out var record))
                {
                    var config = _getConfiguration();
                    if (!config.Enabled || string.IsNullOrWhiteSpace(config.WebAppEndpointUrl))
                    {
                        continue;
                    }

                    try
                    {
                        await UpsertWithRetryAsync(record, _disposeCts.Token);

                        if (config.EnableDebugLog)
                        {
                            _pluginLog.Debug(
                                "Sheet sync ok. key={CharacterKey}, area={TerritoryId}, territoryName={TerritoryName}, status={Status}, reason={Reason}",
                                record.CharacterKey,
                                record.TerritoryId,
                                record.TerritoryName,
                                record.Status,
                                record.Reason);
                        }
                    }
                    catch (OperationCanceledException) when (_disposeCts.IsCancellationRequested)
                    {
                        // Cancellation from Dispose ends the loop at once, and any records still
                        // buffered are not sent.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Reached after the retries are used up or on a non-transient error; the
                        // record is dropped.
                        _pluginLog.Warning(ex, "Sheet sync failed. reason={Reason}", record.Reason);
                    }
                }

                var hasMore = await _channel.Reader.WaitToReadAsync(_disposeCts.Token);
                if (!hasMore)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (_disposeCts.IsCancellationRequested)
        {
            return;
        }
    }

    /// <summary>
    /// Transient errors are retried after a delay that starts at 1 s and doubles up to 5 s. A
    /// non-transient error, or a transient one on the last attempt, ends the loop and is thrown to
    /// the caller.
    /// </summary>
    private async Task UpsertWithRetryAsync(SpreadsheetPresenceRecord record, CancellationToken cancellationToken)
    {
        var delay = TimeSpan.FromSeconds(1);
        Exception? lastError = null;

        for (var attempt = 1; attempt <= MaxRetryAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await _spreadsheetClient.UpsertPresenceAsync(record, cancellationToken);
                return;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxRetryAttempts)
            {
                lastError = ex;
                _pluginLog.Warning(
                    ex,
                    "Sheet sync transient error. retry={Attempt}/{MaxAttempts} reason={Reason}",
                    attempt,
                    MaxRetryAttempts,
                    record.Reason);

                await Task.Delay(delay, cancellationToken);
                // The delays run 1 s, 2 s, 4 s and then stay at 5 s; with three attempts only 1 s
                // and 2 s are used.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 5));
            }
            catch (Exception ex)
            {
                lastError = ex;
                break;
            }
        }

        if (lastError is not null)
        {
            // Reached only through break, which always sets lastError, so the consumer loop
            // receives the stored exception.
            throw lastError;
        }
    }

    /// <summary>
    /// Timeouts, task cancellations and HTTP failures count as transient, checked on the exception
    /// and then on each inner exception in turn. Example: an exception wrapping an
    /// HttpRequestException is transient, while a plain OperationCanceledException is not.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        if (ex is TaskCanceledException or TimeoutException or HttpRequestException)
        {
            return true;
        }

        return ex.InnerException is not null && IsTransient(ex.InnerException);
    }

    /// <summary>
    /// Completing the writer lets the consumer send what is buffered and then exit. It gets 12 s,
    /// after which work in progress is cancelled and it gets 2 s more. Exceptions from Wait are
    /// swallowed, so the token is always cancelled and disposed.
    /// </summary>
    public void Dispose()
    {
        _ = _channel.Writer.TryComplete();

        try
        {
            if (!_consumerTask.Wait(TimeSpan.FromSeconds(12)))
            {
                _disposeCts.Cancel();
                _ = _consumerTask.Wait(TimeSpan.FromSeconds(2));
            }
        }
        catch
        {
        }

        _disposeCts.Cancel();
        _disposeCts.Dispose();
    }
}
