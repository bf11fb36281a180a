/*
 * Carries the result of a notification permission check: whether it is allowed, whether a fallback
 * rather than the API allowed it, and why.
 */
namespace HuntVoidWatcher;

internal readonly record struct NotificationPermissionDecision(bool Allow, bool IsFallback, string Reason)
{
    public static NotificationPermissionDecision AllowByFallback(string reason)
        => new(true, true, reason);

    public static NotificationPermissionDecision AllowByApi(string reason)
        => new(true, false, reason);

    public static NotificationPermissionDecision DenyByApi(string reason)
        => new(false, false, reason);
}
