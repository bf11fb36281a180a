namespace HuntVoidWatcher;

/// <summary>
/// Snapshot of one observed object. Nullable fields stay null when unknown, which is distinct from
/// false or zero.
/// </summary>
internal sealed class ObjectObservationSample
{
    public DateTimeOffset AtUtc { get; init; }
    public ulong ObjectId { get; init; }
    public float DistanceFromSelf { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public float Z { get; init; }
    public float Rotation { get; init; }
    public float MapX { get; init; }
    public float MapY { get; init; }
    public float NormalizedX { get; init; }
    public float NormalizedY { get; init; }
    public bool? IsTargetable { get; init; }
    public bool? IsDead { get; init; }
    public uint? CurrentHp { get; init; }
    public uint? MaxHp { get; init; }
    public string WorldName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
}
