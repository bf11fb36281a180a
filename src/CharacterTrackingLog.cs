using System.Collections.Generic;

namespace HuntVoidWatcher;

/// <summary>
/// One tracking session for a character in a territory instance. EndedAtUtc and EndReason stay
/// settable so the session can be closed later. Lists start empty.
/// </summary>
internal sealed class CharacterTrackingLog
{
    public string CharacterName { get; init; } = string.Empty;
    public string WorldName { get; init; } = string.Empty;
    public uint TerritoryId { get; init; }
    public string TerritoryName { get; init; } = string.Empty;
    public uint Instance { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset EndedAtUtc { get; set; }
    public string EndReason { get; set; } = string.Empty;
    public List<PositionSample> PositionSamples { get; init; } = new();
    public List<ObjectObservationSample> ObservationSamples { get; init; } = new();
    public List<ChatSample> ChatSamples { get; init; } = new();
    public List<string> ActionLines { get; init; } = new();
}
