/*
 * Declares nested data types for the partial class: immutable record structs that hold mob
 * detections, nearby players, defeat snapshots and area player rows, plus a mutable class that
 * holds per-mob observed state. They carry only data and no behavior.
 */
using System;
using System.Collections.Generic;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    /// <summary>
    /// As a record struct, two detections compare equal only when all five fields match, including
    /// the timestamp.
    /// </summary>
    private readonly record struct AbMobRecentDetection(
        uint TerritoryId,
        string IdentityKey,
        float MapX,
        float MapY,
        DateTimeOffset LastDetectedAtUtc);

    private readonly record struct NearbyPlayerInfo(
        string Name,
        string World,
        float WorldX,
        float WorldZ,
        float MapX,
        float MapY,
        float Distance);

    /// <summary>
    /// Being a readonly record struct, the snapshot cannot change after it is built, and copies are
    /// made with `with` expressions.
    /// </summary>
    private readonly record struct AbMobDefeatSnapshot(
        ulong ObjectId,
        HuntRank Rank,
        string MobName,
        uint MobNameId,
        uint TerritoryId,
        string TerritoryName,
        string WorldName,
        string WebhookUrl,
        float WorldX,
        float WorldZ,
        float MapX,
        float MapY,
        uint CurrentHp,
        uint MaxHp,
        SmobMarkerDefinition MobMarker,
        IReadOnlyList<NearbyPlayerInfo> Players,
        string Reason,
        DateTimeOffset DetectedAtUtc)
    {
        /// <summary>
        /// Instance sits outside the positional constructor, so it is 0 unless set by an object
        /// initializer or a `with` expression.
        /// </summary>
        public uint Instance { get; init; } = 0;
    }

    /// <summary>
    /// Being a class, changes made through any reference to one instance are seen through every
    /// other reference to it.
    /// </summary>
    private sealed class AbMobObservedState
    {
        public ulong ObjectId { get; set; }
        public string Name { get; set; } = string.Empty;
        public HuntRank Rank { get; set; }
        public uint NameId { get; set; }
        public uint TerritoryId { get; set; }
        public uint Instance { get; set; }
        public string WorldName { get; set; } = string.Empty;
        /// <summary>
        /// WebhookUrl has no initializer, so it starts as null, while Name and WorldName start as
        /// empty strings.
        /// </summary>
        public string WebhookUrl { get; set; }
        public float WorldX { get; set; }
        public float WorldZ { get; set; }
        public float MapX { get; set; }
        public float MapY { get; set; }
        public uint CurrentHp { get; set; }
        public uint MaxHp { get; set; }
        public DateTimeOffset FirstSeenAtUtc { get; set; }
        public DateTimeOffset LastSeenAtUtc { get; set; }
        public DateTimeOffset? LostPendingSinceUtc { get; set; }
        public bool EngagedNotified { get; set; }
        public bool EngagedUpdateInFlight { get; set; }
        /// <summary>
        /// Starts at -1, which differs from any non-negative percent value.
        /// </summary>
        public int LastEngagedPercentSent { get; set; } = -1;
        public DateTimeOffset LastDetectionHighlightUpdateAtUtc { get; set; }
        public int? PopProbabilityPercent { get; set; }
        public bool HpZeroConfirmed { get; set; }
        public bool DefeatNotified { get; set; }
        /// <summary>
        /// DetectionMessageId also starts as null when it is not assigned.
        /// </summary>
        public string DetectionMessageId { get; set; }
    }

    private readonly partial record struct AreaPlayerSnapshot(
        string Name,
        string WorldName,
        string LocationName,
        uint? LocationRowId,
        float? X,
        float? Y,
        bool IsSelf,
        string Source,
        string Statuses,
        string ExtraInfo);
}
