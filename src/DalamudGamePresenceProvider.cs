/*
 * Builds a snapshot of the logged-in character's name, home world and current territory from
 * Dalamud client services. It returns the empty snapshot when the client is logged out or has no
 * local player object.
 */
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

internal sealed class DalamudGamePresenceProvider(
    IClientState clientState,
    IObjectTable objectTable,
    IDataManager dataManager) : IGamePresenceProvider
{
    public GamePresenceSnapshot Capture()
    {
        var localPlayer = objectTable.LocalPlayer;
        if (!clientState.IsLoggedIn || localPlayer is null)
            return GamePresenceSnapshot.Empty;

        var territoryId = clientState.TerritoryType;
        // The territory id's decimal text is the fallback name, and the instance suffix is
        // appended afterwards.
        var territoryDisplayName = GameDataNameResolver.AppendInstanceSuffix(ResolveTerritoryName(territoryId), clientState.Instance);
        var characterName = localPlayer.Name.ToString();
        var worldName = ResolveWorldName(localPlayer);

        return new GamePresenceSnapshot(
            IsLoggedIn: true,
            CharacterName: characterName,
            WorldName: worldName,
            TerritoryId: territoryId,
            TerritoryName: territoryDisplayName);
    }

    private static string ResolveWorldName(IPlayerCharacter localPlayer)
    {
        // A missing home world row yields an empty world name instead of failing.
        var home = localPlayer.HomeWorld.ValueNullable;
        return home is null ? string.Empty : home.Value.Name.ToString();
    }

    private string ResolveTerritoryName(uint territoryId) =>
        GameDataNameResolver.ResolveTerritoryName(dataManager, territoryId, territoryId.ToString());
}
