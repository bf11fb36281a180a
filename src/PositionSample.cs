namespace HuntVoidWatcher;

/// <summary>
/// One timestamped world position of the tracked character, in UTC.
/// </summary>
internal sealed class PositionSample
{
    public DateTimeOffset AtUtc { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public float Z { get; init; }
}
