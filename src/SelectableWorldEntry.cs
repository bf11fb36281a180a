/*
 * Value record pairing a selectable world name with its data center.
 */
namespace HuntVoidWatcher;

internal readonly record struct SelectableWorldEntry(string Name, string DataCenter);
