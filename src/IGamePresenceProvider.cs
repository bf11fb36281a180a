namespace HuntVoidWatcher;

internal interface IGamePresenceProvider
{
    GamePresenceSnapshot Capture();
}
