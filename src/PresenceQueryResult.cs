namespace HuntVoidWatcher;

/// <summary>
/// HasMatch is true when at least one watcher is online in the asked world and area.
/// </summary>
internal readonly record struct PresenceQueryResult(bool HasMatch, int OnlineCount);
