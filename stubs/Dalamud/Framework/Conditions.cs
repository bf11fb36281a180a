// Stand-in for the plug-in framework's client conditions (Dalamud.Game.ClientState.Conditions): the plug-in only
// imports the namespace.
namespace Dalamud.Game.ClientState.Conditions;

public enum ConditionFlag
{
    None = 0,
}
