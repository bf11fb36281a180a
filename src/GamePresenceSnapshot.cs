namespace HuntVoidWatcher;

internal sealed record GamePresenceSnapshot(
    bool IsLoggedIn,
    string CharacterName,
    string WorldName,
    uint TerritoryId,
    string TerritoryName)
{
    public static GamePresenceSnapshot Empty { get; } = new(false, string.Empty, string.Empty, 0, string.Empty);
}
