/*
 * Reads rank codes, display names and name IDs out of game-data rows by reflection. It probes
 * properties whose names look relevant and unwraps row-reference wrappers through RowId, Value and
 * ValueNullable. It recognizes the S-rank pop chat message for the client language, and it sends a
 * hunt detection notification to the webhook configured for the rank. The send path first captures
 * the location and lets a detection snapshot override it, asks the permission service, and then
 * tries three deliveries in turn: an embed with an uploaded map image, an embed with the map
 * attached directly, and plain text. After a send, the message is tracked against the observed
 * object and engagement is marked or queued; for S ranks, highlight cards are upserted and an
 * area-search follow-up is posted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Bindings.ImGui;
using Dalamud.Game;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    /// <summary>
    /// Each property accepted by IsLikelyRankProperty can add up to four candidates: its direct
    /// conversion, its RowId, and the conversion and RowId of its unwrapped Value or ValueNullable.
    /// Because results go into a set, a code found both directly and through RowId counts once. The
    /// null-forgiving row! means a null row throws NullReferenceException when GetType is called.
    /// </summary>
    private static HashSet<int> ExtractRankCodeCandidates<T>(T row)
    {
        HashSet<int> rankCodes = new();

        foreach (PropertyInfo property in row!.GetType().GetProperties())
        {
            if (!IsLikelyRankProperty(property.Name))
            {
                continue;
            }

            object? rawRankRef;
            try
            {
                // A getter that throws is skipped, so one bad property does not stop the scan of
                // the remaining ones.
                rawRankRef = property.GetValue(row);
            }
            catch
            {
                continue;
            }

            if (rawRankRef == null)
            {
                continue;
            }

            // Try direct enum conversion first
            if (TryConvertToRankCode(rawRankRef, out int rankCode))
            {
                rankCodes.Add(rankCode);
            }

            // Try RowId/Value-based extraction (common for Lumina row references)
            int candidateId = TryGetIntegralProperty(rawRankRef, "RowId");
            // TryGetIntegralProperty returns -1 when RowId is missing or not an integer, so this
            // test drops absent RowIds as well as row 0.
            if (candidateId > 0)
            {
                rankCodes.Add(candidateId);
            }

            // ValueNullable is tried first, and Value is read only when ValueNullable is missing
            // or null. This unwraps a reference to reach the row it points at, so that row's own
            // code and RowId are also collected.
            object? unwrappedRankRef = TryGetPropertyValue(rawRankRef, "ValueNullable")
                ?? TryGetPropertyValue(rawRankRef, "Value");
            if (unwrappedRankRef != null)
            {
                if (TryConvertToRankCode(unwrappedRankRef, out rankCode))
                {
                    rankCodes.Add(rankCode);
                }

                candidateId = TryGetIntegralProperty(unwrappedRankRef, "RowId");
                if (candidateId > 0)
                {
                    rankCodes.Add(candidateId);
                }
            }
        }

        return rankCodes;
    }

    /// <summary>
    /// Maps id 1 to B, 2 to A and 3 to S. It only sets flags and never clears them, so a caller can
    /// fold many properties into the same three flags. For example, id 2 from a property named
    /// "HuntType" sets hasA, and the same id from a property named "Level" sets nothing.
    /// </summary>
    private static void MarkRankById(int rankId, string propertyName, ref bool hasB, ref bool hasA, ref bool hasS)
    {
        if (rankId < 1 || rankId > 3)
        {
            return;
        }

        // The name test is case-insensitive and uses substrings, so "RankId" and "MobType" both
        // qualify.
        if (!propertyName.Contains("Rank", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("Type", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (rankId == 1)
        {
            hasB = true;
        }
        else if (rankId == 2)
        {
            hasA = true;
        }
        else if (rankId == 3)
        {
            hasS = true;
        }
    }

    /// <summary>
    /// The order is B, then A, then S, and it stops at the first match, so text holding both
    /// "B-Rank" and "S-Rank" sets only hasB. A match is either the exact letter after trimming,
    /// such as " s " giving S, or a substring like "a-rank" in any case.
    /// </summary>
    private static void MarkRankByText(string text, ref bool hasB, ref bool hasA, ref bool hasS)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string trimmed = text.Trim();
        if (trimmed.Equals("B", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("B-Rank", StringComparison.OrdinalIgnoreCase))
        {
            hasB = true;
            return;
        }

        if (trimmed.Equals("A", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("A-Rank", StringComparison.OrdinalIgnoreCase))
        {
            hasA = true;
            return;
        }

        if (trimmed.Equals("S", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("S-Rank", StringComparison.OrdinalIgnoreCase))
        {
            hasS = true;
        }
    }

    /// <summary>
    /// Returns the first plausible text among the name-like properties, in the order GetProperties
    /// gives them. On failure the out value is the empty string and the method returns false.
    /// </summary>
    private static bool TryExtractNameFromKnownFields<T>(T row, out string name)
    {
        foreach (PropertyInfo property in row!.GetType().GetProperties())
        {
            if (!IsLikelyNameProperty(property.Name))
            {
                continue;
            }

            object? raw;
            try
            {
                raw = property.GetValue(row);
            }
            catch
            {
                continue;
            }

            if (TryExtractNameFromValue(raw, out name))
            {
                return true;
            }
        }

        name = string.Empty;
        return false;
    }

    /// <summary>
    /// NpcName variants match as substrings, so "BNpcNameId" passes. "Name" and "Singular" must
    /// match the whole property name, so "Names" or "NameId" are rejected.
    /// </summary>
    private static bool IsLikelyNameProperty(string propertyName)
    {
        return propertyName.Contains("BNpcName", StringComparison.OrdinalIgnoreCase)
            || propertyName.Contains("NpcName", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("Name", StringComparison.OrdinalIgnoreCase)
            || propertyName.Equals("Singular", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The raw value is checked first. After that, the breadth-first walk offers its wrapped values
    /// such as Value, Name or Text, and the first one that passes TryConvertToPlausibleText becomes
    /// the name.
    /// </summary>
    private static bool TryExtractNameFromValue(object? raw, out string name)
    {
        name = string.Empty;
        if (raw == null)
        {
            return false;
        }

        if (TryConvertToPlausibleText(raw, out string direct))
        {
            name = direct;
            return true;
        }

        foreach (object nested in EnumerateKnownNestedValues(raw))
        {
            if (TryConvertToPlausibleText(nested, out string nestedText))
            {
                name = nestedText;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same property filter and getter handling as TryExtractNameFromKnownFields, but
    /// yields a positive numeric ID. nameId is 0 when the method returns false.
    /// </summary>
    private static bool TryExtractNameIdFromKnownFields<T>(T row, out uint nameId)
    {
        foreach (PropertyInfo property in row!.GetType().GetProperties())
        {
            if (!IsLikelyNameProperty(property.Name))
            {
                continue;
            }

            object? raw;
            try
            {
                raw = property.GetValue(row);
            }
            catch
            {
                continue;
            }

            if (TryExtractNameIdFromValue(raw, out nameId))
            {
                return true;
            }
        }

        nameId = 0;
        return false;
    }

    /// <summary>
    /// A value that is already a positive integer wins. Otherwise each value in the walk, starting
    /// with raw itself, is tried for a positive RowId before a numeric conversion. For example, a
    /// row reference whose RowId is 1234 returns 1234 on the first step, without following Value.
    /// </summary>
    private static bool TryExtractNameIdFromValue(object? raw, out uint nameId)
    {
        nameId = 0;
        if (raw == null)
        {
            return false;
        }

        if (TryConvertToPositiveUInt(raw, out nameId))
        {
            return true;
        }

        foreach (object nested in EnumerateKnownNestedValues(raw))
        {
            if (nested == null)
            {
                continue;
            }

            int rowId = TryGetIntegralProperty(nested, "RowId");
            if (rowId > 0)
            {
                // The cast is lossless here because rowId is already known to be positive.
                nameId = (uint)rowId;
                return true;
            }

            if (TryConvertToPositiveUInt(nested, out nameId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only byte, short, int, uint, long and ulong are accepted, and only when the value is greater
    /// than 0 and no greater than uint.MaxValue. All other types, ushort and sbyte included, return
    /// false. For example, long 5_000_000_000 is rejected and int 42 gives 42.
    /// </summary>
    private static bool TryConvertToPositiveUInt(object raw, out uint value)
    {
        value = 0;
        switch (raw)
        {
            case byte candidate when candidate > 0:
                value = candidate;
                return true;
            case short candidate when candidate > 0:
                value = (uint)candidate;
                return true;
            case int candidate when candidate > 0:
                value = (uint)candidate;
                return true;
            case uint candidate when candidate > 0:
                value = candidate;
                return true;
            case long candidate when candidate > 0 && candidate <= uint.MaxValue:
                value = (uint)candidate;
                return true;
            case ulong candidate when candidate > 0 && candidate <= uint.MaxValue:
                value = (uint)candidate;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Walks breadth-first from value, yielding value itself first and then whatever the listed
    /// wrapper and text properties hold. The iterator is lazy: getters only run as the caller pulls
    /// items, so a caller that stops at its first match avoids any further reflection.
    /// </summary>
    private static IEnumerable<object> EnumerateKnownNestedValues(object value)
    {
        var queue = new Queue<object>();
        // Reference-type objects are recorded by identity, not Equals, so each object instance is
        // walked at most once. Value types are not recorded.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        queue.Enqueue(value);

        while (queue.Count > 0)
        {
            object current = queue.Dequeue();
            if (current == null)
            {
                continue;
            }

            Type type = current.GetType();
            // A reference-type object already yielded is skipped, which breaks cycles such as a
            // wrapper whose Value points back to itself.
            if (!type.IsValueType && !visited.Add(current))
            {
                continue;
            }

            yield return current;

            foreach (string propertyName in new[] { "ValueNullable", "Value", "Name", "Singular", "Text", "RawString" })
            {
                object? nested;
                try
                {
                    // GetProperty returns null for a missing name, and ?. then yields null. The
                    // try also catches getter exceptions and AmbiguousMatchException from
                    // GetProperty.
                    nested = type.GetProperty(propertyName)?.GetValue(current);
                }
                catch
                {
                    continue;
                }

                if (nested != null)
                {
                    queue.Enqueue(nested);
                }
            }
        }
    }

    /// <summary>
    /// Collects strings depth-first down to depth 3; objects reached at depth 4 are dropped on
    /// entry. At each object it first yields the filtered texts from ExtractStrings, then the
    /// unfiltered string properties, and then it recurses into non-string properties. A plausible
    /// string property can therefore be yielded twice: once trimmed and once raw. The caller
    /// supplies visited, and it is shared across the whole traversal.
    /// </summary>
    private static IEnumerable<string> ExtractStringsRecursive(object? value, HashSet<object> visited, int depth = 0)
    {
        if (value == null || depth > 3)
        {
            yield break;
        }

        Type candidateType = value.GetType();
        // As in EnumerateKnownNestedValues, reference-type objects are visited once by identity.
        // Structs are not tracked, and only the depth limit bounds them.
        if (!candidateType.IsValueType && !visited.Add(value))
        {
            yield break;
        }

        // A string passed in directly is returned as-is, without the plausibility filter.
        if (value is string direct)
        {
            yield return direct;
            yield break;
        }

        foreach (string extracted in ExtractStrings(value))
        {
            yield return extracted;
        }

        foreach (PropertyInfo property in candidateType.GetProperties())
        {
            object? nested;
            try
            {
                nested = property.GetValue(value);
            }
            catch
            {
                continue;
            }

            if (nested == null)
            {
                continue;
            }

            // String properties are yielded even at depth 3, because they never go through the
            // depth check at the top.
            if (nested is string nestedText)
            {
                yield return nestedText;
                continue;
            }

            foreach (string nestedExtracted in ExtractStringsRecursive(nested, visited, depth + 1))
            {
                yield return nestedExtracted;
            }
        }
    }

    /// <summary>
    /// Covers one level only: every readable property that passes TryConvertToPlausibleText,
    /// trimmed. Getters that throw are skipped.
    /// </summary>
    private static IEnumerable<string> ExtractStrings(object value)
    {
        foreach (PropertyInfo property in value.GetType().GetProperties())
        {
            object? raw;
            try
            {
                raw = property.GetValue(value);
            }
            catch
            {
                continue;
            }

            if (TryConvertToPlausibleText(raw, out string text))
            {
                yield return text;
            }
        }
    }

    /// <summary>
    /// Strings go straight to normalization. Numbers, bools, chars and enums are always rejected,
    /// so numeric IDs and flags are never taken for names. Any other object is judged by its
    /// ToString.
    /// </summary>
    private static bool TryConvertToPlausibleText(object? raw, out string text)
    {
        text = string.Empty;
        if (raw == null)
        {
            return false;
        }

        if (raw is string direct)
        {
            return TryNormalizeCandidate(direct, out text);
        }

        if (raw is bool
            || raw is byte
            || raw is sbyte
            || raw is short
            || raw is ushort
            || raw is int
            || raw is uint
            || raw is long
            || raw is ulong
            || raw is float
            || raw is double
            || raw is decimal
            || raw is char
            || raw.GetType().IsEnum)
        {
            return false;
        }

        // For a type that does not override ToString, this returns the full type name. A Lumina
        // type name then fails the "Lumina." check in TryNormalizeCandidate.
        string candidate = raw.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        return TryNormalizeCandidate(candidate, out text);
    }

    /// <summary>
    /// On false the out value still holds the trimmed input, not the empty string, so callers
    /// should only read it after a true result. For example, "  Foo  " gives "Foo" and true, while
    /// "Foo\tBar" gives false.
    /// </summary>
    private static bool TryNormalizeCandidate(string input, out string text)
    {
        text = input.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The length must be 2 to 64 after trimming. A single letter such as a rank code "S" never
        // counts as a name.
        if (text.Length <= 1 || text.Length > 64)
        {
            return false;
        }

        // Braces and angle brackets signal format or markup text, not a plain name.
        if (text.Contains('{') || text.Contains('}') || text.Contains('<') || text.Contains('>'))
        {
            return false;
        }

        if (text.Contains('\n') || text.Contains('\r') || text.Contains('\t'))
        {
            return false;
        }

        // Both checks ignore case, so any text containing "fate" anywhere is rejected, for example
        // "Fated Beast".
        if (text.StartsWith("Description", StringComparison.OrdinalIgnoreCase)
            || text.Contains("FATE", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // These substrings catch ToString output from Lumina sheet and row-reference types.
        if (text.Contains("Lumina.", StringComparison.OrdinalIgnoreCase)
            || text.Contains("ExcelSheet", StringComparison.OrdinalIgnoreCase)
            || text.Contains("RowRef", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns -1 when the property is missing or is not byte, short, int, uint, long or ulong. In
    /// the default unchecked context the wider casts wrap: uint 3_000_000_000 becomes a negative
    /// int, which the callers' &gt; 0 tests then discard.
    /// </summary>
    private static int TryGetIntegralProperty(object value, string propertyName)
    {
        PropertyInfo? property = value.GetType().GetProperty(propertyName);
        if (property == null)
        {
            return -1;
        }

        object? raw = property.GetValue(value);
        return raw switch
        {
            byte candidate => candidate,
            short candidate => candidate,
            int candidate => candidate,
            uint candidate => (int)candidate,
            long candidate => (int)candidate,
            ulong candidate => (int)candidate,
            _ => -1
        };
    }

    /// <summary>
    /// Returns null both when the property does not exist and when its value is null.
    /// </summary>
    private static object? TryGetPropertyValue(object value, string propertyName)
    {
        return value.GetType().GetProperty(propertyName)?.GetValue(value);
    }

    /// <summary>
    /// Matches by ordinal substring against the phrase for the client language, so the case and
    /// exact characters must agree with the chat text.
    /// </summary>
    private static bool IsSmobPopMessage(string text, ClientLanguage language)
    {
        return GetKeywords(language).Any(k => text.Contains(k, StringComparison.Ordinal));
    }

    private static string[] GetKeywords(ClientLanguage language)
    {
        // Any client language without its own entry falls back to the Japanese phrase.
        return language switch
        {
            ClientLanguage.Japanese => ["強大なリスキーモブの気配を感じる"],
            ClientLanguage.English => ["presence of a powerful mark"],
            ClientLanguage.German => ["Präsenz eines mächtigen Jagdziels"],
            ClientLanguage.French => ["présence d'une marque puissante"],
            _ => ["強大なリスキーモブの気配を感じる"],
        };
    }

    /// <summary>
    /// Returns the permission service's Allow flag and nothing else. IsFallback and Reason are only
    /// logged, and only when debug logging is on. The cancellation token goes only to the
    /// permission request, not to the framework-thread call.
    /// </summary>
    private async Task<bool> IsReportAllowedAsync(
        string category,
        string eventType,
        string worldName,
        uint territoryId,
        string territoryName,
        string subjectKey,
        string subjectName,
        DateTimeOffset reportedAtUtc,
        bool enableDebugLog,
        CancellationToken cancellationToken = default)
    {
        // BuildReporterKey reads the local player from the object table, so it is run on the
        // framework thread and awaited from there.
        string reporterKey = await _framework.RunOnFrameworkThread(BuildReporterKey);
        NotificationPermissionDecision decision = await _notificationPermissionService.RequestPermissionAsync(
            new NotificationPermissionRequest(
                category,
                eventType,
                worldName,
                territoryId,
                territoryName,
                subjectKey,
                subjectName,
                reporterKey,
                reportedAtUtc.ToString("O"),
                PluginVersion.Current),
            cancellationToken);

        if (enableDebugLog)
        {
            _pluginLog.Information(
                "Notification permission decision. category={Category}, eventType={EventType}, subjectKey={SubjectKey}, allow={Allow}, fallback={Fallback}, reason={Reason}",
                category,
                eventType,
                subjectKey,
                decision.Allow,
                decision.IsFallback,
                decision.Reason);
        }

        return decision.Allow;
    }

    /// <summary>
    /// Builds "name@world" in lower case. For example, a player "Player" on world "WorldX" gives
    /// "player@worldx". When there is no local player or the name is blank, the key is "unknown@"
    /// followed by the world. It must run on the framework thread.
    /// </summary>
    private string BuildReporterKey()
    {
        IPlayerCharacter? localPlayer = _objectTable.LocalPlayer;
        string? playerName = localPlayer?.Name.TextValue?.Trim();
        // The world taken from the player character is preferred. The parameterless overload is
        // used when there is no player or that lookup returns null.
        string worldName = localPlayer != null
            ? ResolveWorldName(localPlayer) ?? ResolveWorldName()
            : ResolveWorldName();

        if (string.IsNullOrWhiteSpace(playerName))
        {
            return $"unknown@{worldName}".ToLowerInvariant();
        }

        return $"{playerName}@{worldName}".ToLowerInvariant();
    }

    /// <summary>
    /// Returns the webhook message ID of the notification that was sent, or null when the webhook
    /// is empty, permission is denied or any exception occurs. detectionSnapshot and
    /// observedObjectId tie the message to a seen mob so that later engagement updates can find it.
    /// </summary>
    private async Task<string?> SendHuntNotificationAsync(
        HuntRank rank,
        string sourceMessage,
        SmobDetectionSnapshot? detectionSnapshot = null,
        ulong? observedObjectId = null)
    {
        try
        {
            (uint territoryId, string territoryName, string worldName, uint instance) = await CaptureCurrentLocationContextAsync();
            // A snapshot replaces the captured location, so the message describes where the mob
            // was seen. The territory name is resolved again from the snapshot's territory ID.
            if (detectionSnapshot != null)
            {
                territoryId = detectionSnapshot.Value.Marker.TerritoryId;
                territoryName = ResolveTerritoryName(territoryId);
                worldName = detectionSnapshot.Value.WorldName;
                instance = detectionSnapshot.Value.Instance;
            }
            string territoryDisplayName = GameDataNameResolver.AppendInstanceSuffix(territoryName, instance);
            DateTimeOffset detectedAt = DateTimeOffset.UtcNow;
            ObserverConfiguration config = _getConfig();
            ObserverConfiguration.NotificationLanguageType lang = config.NotificationLanguage;
            string webhookUrl = GetWebhookForRank(config, rank);

            // This check runs before the delay, the permission request and map rendering, so a
            // rank with no webhook stops here without doing any of that work.
            if (string.IsNullOrWhiteSpace(webhookUrl))
            {
                _pluginLog.Debug("{Rank} notification skipped: webhook is empty.", GetRankLabel(rank));
                return null;
            }

            // Applies only to an S rank reported with neither a snapshot nor an object ID. It
            // waits 3 seconds and then asks for a fallback detection in the same territory, world
            // and instance. On success, the promoted snapshot supplies the marker, name, HP and
            // position, while the location values captured above stay as they are.
            if (rank == HuntRank.S && detectionSnapshot == null && observedObjectId == null)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                if (TryPromoteFallbackSmobDetection(territoryId, worldName, instance, DateTimeOffset.UtcNow, out ulong fallbackObjectId, out AbMobObservedState fallbackState))
                {
                    observedObjectId = fallbackObjectId;
                    detectionSnapshot = BuildSmobDetectionSnapshotFromObservedState(fallbackState);
                    if (config.EnableDebugLog)
                    {
                        _pluginLog.Information(
                            "S-mob fallback promoted to observed snapshot. territoryId={TerritoryId}, mob={Mob}, objectId={ObjectId}",
                            territoryId,
                            fallbackState.Name,
                            fallbackObjectId);
                    }
                }
            }

            if (config.EnableDebugLog)
            {
                _pluginLog.Information(
                    "{Rank} notification start. territoryId={TerritoryId}, world={World}, hasSnapshot={HasSnapshot}, source={SourceMessage}",
                    GetRankLabel(rank),
                    territoryId,
                    worldName,
                    detectionSnapshot != null,
                    sourceMessage);
            }

            // The marker list is parsed from the configuration on each call. The snapshot's marker
            // takes precedence over the configured one, and markerSource is only used in log
            // messages.
            SmobMarkerParser.Parse(config.SmobMarkerDefinitions).TryGetValue(territoryId, out SmobMarkerDefinition? configuredMarker);
            SmobMarkerDefinition? marker = detectionSnapshot?.Marker ?? configuredMarker;
            string markerSource = detectionSnapshot != null ? "DetectedMob" : configuredMarker != null ? "Configured" : "None";

            string rankLabel = GetRankLabel(rank);
            // The name comes from the snapshot, then the marker label, then a localized "Unknown".
            // The same name feeds the subject key, the sender name and the highlight keys.
            string mobName = detectionSnapshot?.MobName ?? marker?.Label ?? Localize(lang, "Unknown", "不明");
            // For example, a rank label "S", territory 960 and instance 0 give "S:960:0:" followed
            // by the normalized mob name. The permission service judges the report by this key.
            string reportSubjectKey = $"{rankLabel}:{territoryId}:{instance}:{NormalizeHuntName(mobName)}";
            bool allowReport = await IsReportAllowedAsync(
                "hunt",
                "hunt_detect",
                worldName,
                territoryId,
                territoryName,
                reportSubjectKey,
                mobName,
                detectedAt,
                config.EnableDebugLog);
            if (!allowReport)
            {
                if (config.EnableDebugLog)
                {
                    _pluginLog.Information(
                        "{Rank} notification skipped by permission API. territoryId={TerritoryId}, mob={Mob}",
                        rankLabel,
                        territoryId,
                        mobName);
                }

                return null;
            }
            (float mapX, float mapY) = ResolveMobMapCoordinatesForNotification(detectionSnapshot, marker, territoryId);
            int? popProbabilityPercent = null;
            // The pop probability is only queried for S ranks and is clamped to 0..100, so a
            // reported progress of 130 becomes 100. It stays null when no progress is available.
            if (rank == HuntRank.S)
            {
                SmobProgressQueryResult progressSnapshot =
                    await _presenceQueryService.QuerySmobProgressAsync(worldName, GameDataNameResolver.AppendInstanceSuffix(territoryName, instance));
                if (progressSnapshot.ProgressAvailable)
                {
                    popProbabilityPercent = Math.Clamp(progressSnapshot.Progress, 0, 100);
                }
            }
            string stamp = FormatHuntDetectedTime(detectedAt, lang);
            string worldLabel = Localize(lang, "World", "ワールド");
            string areaLabel = Localize(lang, "Area", "エリア");
            string mobLabel = Localize(lang, "Mob", "モブ");
            string detectedLabel = Localize(lang, "DetectedAt", "検知時刻");
            // Without a snapshot, HP is 0/0, and IsEngagedHpState alone decides what that pair
            // means.
            uint hpCurrent = detectionSnapshot?.CurrentHp ?? 0;
            uint hpMax = detectionSnapshot?.MaxHp ?? 0;
            bool initialEngaged = IsEngagedHpState(hpCurrent, hpMax);
            string hpBar = BuildHuntHpBar(hpCurrent, hpMax);
            string hpState = initialEngaged
                ? Localize(lang, "Engaged", "戦闘中")
                : Localize(lang, "Detected / Alive", "発見 / 生存");
            // Nearby players are only captured for an engaged mob with a snapshot, within 30 units
            // of its world X and Z position.
            List<NearbyPlayerInfo> nearbyPlayers = initialEngaged && detectionSnapshot != null
                ? CapturePlayersNearWorldPosition(detectionSnapshot.Value.WorldX, detectionSnapshot.Value.WorldZ, 30)
                : new List<NearbyPlayerInfo>();
            string nearbyLabel = Localize(lang, "Nearby Player Names", "近傍プレイヤー名");
            string nearbyNames = nearbyPlayers.Count == 0
                ? "-"
                : string.Join(", ", nearbyPlayers.Select(FormatNearbyPlayerDisplay));

            string hunterStatusText = initialEngaged ? Localize(lang, "Engaged", "戦闘中") : Localize(lang, "Detected", "発見");
            string username = BuildHuntSenderName(territoryDisplayName, mobName, hunterStatusText);
            string stateLabel = Localize(lang, "State", "状態");
            string hpLabel = Localize(lang, "HP", "HP");
            // content is only used by the text-only send, while the two image paths use
            // embedBaseDescription. A change to the fields shown must be made in both.
            string content = $"{worldLabel}: {worldName}\n{areaLabel}: {territoryDisplayName}\n{mobLabel}: {mobName} ({mapX:F1}, {mapY:F1})\n{stateLabel}: {hpState}\n{hpLabel}: {FormatHuntHp(hpCurrent, hpMax)}\n{detectedLabel}: {stamp}"
                + (initialEngaged
                    ? $"\n{Localize(lang, "Nearby Players", "近傍プレイヤー")}: {nearbyPlayers.Count}\n{nearbyLabel}: {nearbyNames}"
                    : string.Empty);
            string embedBaseDescription = $"🌍 {worldName}\n"
                + $"📍 {territoryDisplayName}\n"
                + $"🎯 {mobName} ({mapX:F1}, {mapY:F1})\n"
                + $"🔹 {stateLabel}: {hpState}\n"
                + $"❤️ {FormatHuntHp(hpCurrent, hpMax)}\n"
                + $"`{hpBar}`\n"
                + $"🕒 {stamp}"
                + (initialEngaged
                    ? $"\n👥 {nearbyPlayers.Count}\n{nearbyLabel}: {nearbyNames}"
                    : string.Empty);

            // The map path needs a marker. If rendering returns no path, control falls through to
            // the text-only send below.
            if (marker != null)
            {
                string outputDirectory = Path.Combine(_pluginInterface.ConfigDirectory.FullName, "SmobMaps");
                string? imagePath = await SmobMapRenderer.RenderMarkedMapAsync(
                    _framework,
                    _dataManager,
                    _textureProvider,
                    _textureReadbackProvider,
                    string.Empty,
                    territoryId,
                    marker,
                    outputDirectory,
                    _pluginLog,
                    config.SmobMapLabelFontSize);

                if (!string.IsNullOrWhiteSpace(imagePath))
                {
                    // The finally block deletes the rendered file after either image send,
                    // including on return or exception, so generated maps do not pile up in the
                    // SmobMaps folder.
                    try
                    {
                        // If the upload yields a URL, the embed links to the hosted image. If not,
                        // the file is attached to the message itself.
                        string? sharedImageUrl = await UploadSharedImageAsync(
                            config.SharedImageUploadWebhookUrl,
                            imagePath,
                            config.EnableDebugLog,
                            $"hunt:{rankLabel}:{mobName}");

                        if (!string.IsNullOrWhiteSpace(sharedImageUrl))
                        {
                            if (config.EnableDebugLog)
                            {
                                _pluginLog.Debug(
                                    "{Rank} notification send as embed with shared image URL. source={Source}, file={FilePath}",
                                    rankLabel,
                                    markerSource,
                                    imagePath);
                            }

                            string sentMessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                                webhookUrl,
                                string.Empty,
                                new object[] { BuildHuntEmbed(initialEngaged ? "engaged" : "detected", embedBaseDescription, sharedImageUrl) },
                                username);

                            // The same bookkeeping follows each of the three sends: track the
                            // message, then either mark the mob as engaged or queue an engaged
                            // update for later.
                            TrackObservedDetectionMessage(observedObjectId, sentMessageId);
                            if (initialEngaged)
                            {
                                MarkObservedMobAsEngaged(observedObjectId);
                            }
                            else
                            {
                                TryQueueObservedMobEngagedUpdate(observedObjectId, config.NotificationLanguage, config.EnableDebugLog);
                            }
                            // For S ranks it upserts the detection card, the map card and, when
                            // the mob is engaged, the engaged card, and then posts the area-search
                            // follow-up to the same webhook. These awaits finish before the
                            // finally block deletes imagePath.
                            if (rank == HuntRank.S)
                            {
                                await _highlightNotificationService.UpsertSmobDetectionAsync(
                                    BuildSmobDetectionHighlightKey(territoryId, mobName, worldName, instance),
                                    worldName,
                                    territoryName,
                                    instance,
                                    mobName,
                                    detectedAt,
                                    popProbabilityPercent);
                                await _highlightNotificationService.UpsertSmobMapCardAsync(
                                    BuildSmobMapHighlightKey(territoryId, mobName, worldName, instance),
                                    worldName,
                                    territoryName,
                                    instance,
                                    mobName,
                                    imagePath);
                                MarkObservedDetectionHighlightUpdated(observedObjectId, detectedAt, popProbabilityPercent);
                                if (initialEngaged)
                                {
                                    await _highlightNotificationService.UpsertSmobEngagedAsync(
                                        BuildSmobHighlightKey(territoryId, mobName, worldName, instance),
                                        worldName,
                                        territoryName,
                                        instance,
                                        mobName,
                                        hpCurrent,
                                        hpMax);
                                }
                                if (config.EnableDebugLog)
                                {
                                    _pluginLog.Debug("S-mob follow-up area search start after embed notification.");
                                }
                                await SendAreaSearchFollowupAsync(webhookUrl, territoryId, territoryName, HuntRank.S, mobName);
                            }
                            if (config.EnableDebugLog)
                            {
                                _pluginLog.Information("{Rank} notification complete (embed with shared image).", rankLabel);
                            }
                            return sentMessageId;
                        }

                        if (config.EnableDebugLog)
                        {
                            _pluginLog.Debug(
                                "{Rank} shared image upload unavailable; fallback to direct map attachment. source={Source}, file={FilePath}",
                                rankLabel,
                                markerSource,
                                imagePath);
                        }

                        string messageId = await _webhookClient.SendMessageWithFileAndGetMessageIdAsync(
                            webhookUrl,
                            string.Empty,
                            imagePath,
                            Path.GetFileName(imagePath),
                            new object[]
                            {
                                BuildHuntEmbed(initialEngaged ? "engaged" : "detected", embedBaseDescription, $"attachment://{Path.GetFileName(imagePath)}")
                            },
                            username);

                        TrackObservedDetectionMessage(observedObjectId, messageId);
                        if (initialEngaged)
                        {
                            MarkObservedMobAsEngaged(observedObjectId);
                        }
                        else
                        {
                            TryQueueObservedMobEngagedUpdate(observedObjectId, config.NotificationLanguage, config.EnableDebugLog);
                        }
                        if (rank == HuntRank.S)
                        {
                            await _highlightNotificationService.UpsertSmobDetectionAsync(
                                BuildSmobDetectionHighlightKey(territoryId, mobName, worldName, instance),
                                worldName,
                                territoryName,
                                instance,
                                mobName,
                                detectedAt,
                                popProbabilityPercent);
                            await _highlightNotificationService.UpsertSmobMapCardAsync(
                                BuildSmobMapHighlightKey(territoryId, mobName, worldName, instance),
                                worldName,
                                territoryName,
                                instance,
                                mobName,
                                imagePath);
                            MarkObservedDetectionHighlightUpdated(observedObjectId, detectedAt, popProbabilityPercent);
                            if (initialEngaged)
                            {
                                await _highlightNotificationService.UpsertSmobEngagedAsync(
                                    BuildSmobHighlightKey(territoryId, mobName, worldName, instance),
                                    worldName,
                                    territoryName,
                                    instance,
                                    mobName,
                                    hpCurrent,
                                    hpMax);
                            }
                            if (config.EnableDebugLog)
                            {
                                _pluginLog.Debug("S-mob follow-up area search start after map notification.");
                            }
                            await SendAreaSearchFollowupAsync(webhookUrl, territoryId, territoryName, HuntRank.S, mobName);
                        }
                        if (config.EnableDebugLog)
                        {
                            _pluginLog.Information("{Rank} notification complete (with map).", rankLabel);
                        }
                        return messageId;
                    }
                    finally
                    {
                        SmobMapRenderer.DeleteGeneratedMapFile(imagePath, _pluginLog);
                    }
                }

                if (config.EnableDebugLog)
                {
                    _pluginLog.Debug(
                        "{Rank} map render unavailable; fallback to text-only notification. source={Source}",
                        rankLabel,
                        markerSource);
                }
            }

            if (config.EnableDebugLog)
            {
                _pluginLog.Debug("{Rank} notification send without map attachment.", rankLabel);
            }

            // The text-only send posts content as plain message text, with no embed and no image.
            string fallbackMessageId = await _webhookClient.SendMessageAndGetMessageIdAsync(
                webhookUrl,
                content,
                null,
                username);

            TrackObservedDetectionMessage(observedObjectId, fallbackMessageId);
            if (initialEngaged)
            {
                MarkObservedMobAsEngaged(observedObjectId);
            }
            else
            {
                TryQueueObservedMobEngagedUpdate(observedObjectId, config.NotificationLanguage, config.EnableDebugLog);
            }
            // Unlike the image paths, S-rank highlights here also require a snapshot, and no map
            // card is upserted because there is no image.
            if (rank == HuntRank.S && detectionSnapshot != null)
            {
                await _highlightNotificationService.UpsertSmobDetectionAsync(
                    BuildSmobDetectionHighlightKey(territoryId, mobName, worldName, instance),
                    worldName,
                    territoryName,
                    instance,
                    mobName,
                    detectedAt,
                    popProbabilityPercent);
                MarkObservedDetectionHighlightUpdated(observedObjectId, detectedAt, popProbabilityPercent);
                if (initialEngaged)
                {
                    await _highlightNotificationService.UpsertSmobEngagedAsync(
                        BuildSmobHighlightKey(territoryId, mobName, worldName, instance),
                        worldName,
                        territoryName,
                        instance,
                        mobName,
                        hpCurrent,
                        hpMax);
                }
                if (config.EnableDebugLog)
                {
                    _pluginLog.Debug("S-mob follow-up area search start after text-only notification.");
                }
                await SendAreaSearchFollowupAsync(webhookUrl, territoryId, territoryName, HuntRank.S, mobName);
            }
            if (config.EnableDebugLog)
            {
                _pluginLog.Information("{Rank} notification complete (text-only).", rankLabel);
            }
            return fallbackMessageId;
        }
        catch (Exception ex)
        {
            _pluginLog.Warning(ex, "{Rank} alert notification failed.", GetRankLabel(rank));
            return null;
        }
    }
}
