namespace HuntVoidWatcher;

/// <summary>
/// One chat line captured during tracking, with its chat type stored as text.
/// </summary>
internal sealed class ChatSample
{
    public DateTimeOffset AtUtc { get; init; }
    public string ChatType { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
