namespace HuntVoidWatcher;

/// <summary>
/// IsReady: the area's shortest respawn time is at most 10 minutes away (or already passed).
/// Progress (0..100) is only meaningful when ProgressAvailable is set.
/// </summary>
internal readonly record struct SmobProgressQueryResult(bool IsReady, int Progress, bool ProgressAvailable);
