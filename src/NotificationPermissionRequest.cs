/*
 * Bundles one event's category, type, world, territory, subject, reporter, report time and plugin
 * version for a permission check.
 */
namespace HuntVoidWatcher;

internal readonly record struct NotificationPermissionRequest(
    string Category,
    string EventType,
    string WorldName,
    uint TerritoryId,
    string TerritoryName,
    string SubjectKey,
    string SubjectName,
    string ReporterKey,
    string ReportedAtUtcIso,
    string PluginVersion);
