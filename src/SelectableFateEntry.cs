/*
 * Immutable record naming a selectable FATE by id, name and territory.
 */
namespace HuntVoidWatcher;

internal sealed record SelectableFateEntry(uint Id, string Name, string TerritoryName);
