namespace HuntVoidWatcher;

/// <summary>
/// A marker drawn on an area map: pixel coordinates on the 1024-pixel map image, and, when known,
/// the position as a 0..1 fraction of the map, which the renderer prefers.
/// </summary>
internal sealed record SmobMarkerDefinition(
    uint TerritoryId,
    string Label,
    int PixelX,
    int PixelY,
    float? NormalizedX = null,
    float? NormalizedY = null);
