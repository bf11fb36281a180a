/*
 * Turns loosely typed game and InfoProxy values into display text and numeric ids, and resolves
 * territory, place and world names through GameDataNameResolver. It also builds the player's own
 * map marker, ranks a detected mob as S, A or B, and suppresses near-duplicate A/B alerts. Values
 * of unknown shape are read by reflection (TryGetMemberValue, TryExtractRowId, TryToUInt64), with
 * 0 or an empty string standing for "not found". Duplicate suppression shares the per-rank
 * _recentAbDetections lists with ClearRecentAbDetectionForState and ResetAbMobDuplicateTracking.
 * ResolveDetectedRank reads normalized name sets that only match the raw sets as of the last
 * BuildNormalizedNameSets call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using Dalamud.Utility;
using Lumina.Excel.Sheets;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    private static readonly TimeSpan LegacyMinAreaSearchScreenshotDelay = TimeSpan.FromMilliseconds(2300);
    private static readonly TimeSpan LegacyExtraAreaSearchRenderDelay = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan LegacyAreaSearchResultUiSettleDelay = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Tries each form in turn: null gives an empty string, a string is trimmed, and a non-negative
    /// integer becomes invariant digits. A wrapper is read through its resolved value's Name, then
    /// that value's ToString, and anything else through value.ToString. For example, int 42 gives
    /// "42", while -5 fails TryToUInt64 and ends as "-5" through ToString.
    /// </summary>
    private static string NormalizeInfoProxyValue(object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if (value is string text)
        {
            return text.Trim();
        }

        if (TryToUInt64(value, out var integerValue))
        {
            return integerValue.ToString(CultureInfo.InvariantCulture);
        }

        // ValueNullable is tried before Value. A wrapper such as a row reference exposes its
        // resolved row under one of these names.
        var displayValue = TryGetMemberValue(value, "ValueNullable")
            ?? TryGetMemberValue(value, "Value");
        if (displayValue is not null)
        {
            var name = TryGetMemberValue(displayValue, "Name");
            if (name is not null)
            {
                var nameText = name.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(nameText))
                {
                    return nameText;
                }
            }

            // Reached when the resolved value has no Name or its Name is blank.
            var displayText = displayValue.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(displayText))
            {
                return displayText;
            }
        }

        return value.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Text that is really an id rather than a name counts as unreadable. This covers blank text,
    /// "-", "?", digits only such as "1234", and a digit pair such as "12/34" or "12／34".
    /// </summary>
    private static bool IsReadableLookupText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        if (text == "-" || text == "?")
        {
            return false;
        }

        if (LooksLikeNumericPair(text))
        {
            return false;
        }

        if (Regex.IsMatch(text, @"^\d+$"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prefers CurrentWorld over HomeWorld. The row id is read from the reference itself first,
    /// then from its resolved row. A row id of 0 after both attempts means unresolved and gives an
    /// empty string, so no name lookup runs with id 0.
    /// </summary>
    private string ResolveInfoProxyWorldName(object source)
    {
        var worldRef = TryGetMemberValue(source, "CurrentWorld")
            ?? TryGetMemberValue(source, "HomeWorld");
        if (worldRef is null)
        {
            return string.Empty;
        }

        var worldRowId = TryExtractRowId(worldRef);
        if (worldRowId == 0)
        {
            var worldValue = TryGetMemberValue(worldRef, "ValueNullable")
                ?? TryGetMemberValue(worldRef, "Value");
            if (worldValue is not null)
            {
                worldRowId = TryExtractRowId(worldValue);
            }
        }

        if (worldRowId == 0)
        {
            return string.Empty;
        }

        return GameDataNameResolver.ResolveWorldNameByRowId(_dataManager, worldRowId);
    }

    /// <summary>
    /// Accepts uint, ushort, a positive int and a long within uint range. Every other shape,
    /// including a missing RowId member, gives 0, so 0 doubles as "not found" for callers.
    /// </summary>
    private static uint TryExtractRowId(object value)
    {
        var rowIdValue = TryGetMemberValue(value, "RowId");
        return rowIdValue switch
        {
            uint uintValue => uintValue,
            ushort ushortValue => ushortValue,
            int intValue when intValue > 0 => (uint)intValue,
            long longValue when longValue > 0 && longValue <= uint.MaxValue => (uint)longValue,
            _ => 0
        };
    }

    /// <summary>The value of a property or field of that name, or null when there is none.</summary>
    private static object? TryGetMemberValue(object value, string memberName)
    {
        var type = value.GetType();
        // A property of that name wins over a field of the same name. Both lookups use the
        // single-argument overloads, which search public members only.
        if (type.GetProperty(memberName) is { } property)
        {
            return property.GetValue(value);
        }

        return type.GetField(memberName)?.GetValue(value);
    }

    /// <summary>
    /// Signed values are accepted only when non-negative, so the cast to ulong never wraps. Other
    /// types, such as floating-point numbers, decimal or char, give false with result 0.
    /// </summary>
    private static bool TryToUInt64(object value, out ulong result)
    {
        switch (value)
        {
            case byte byteValue:
                result = byteValue;
                return true;
            case ushort ushortValue:
                result = ushortValue;
                return true;
            case uint uintValue:
                result = uintValue;
                return true;
            case ulong ulongValue:
                result = ulongValue;
                return true;
            case sbyte sbyteValue when sbyteValue >= 0:
                result = (ulong)sbyteValue;
                return true;
            case short shortValue when shortValue >= 0:
                result = (ulong)shortValue;
                return true;
            case int intValue when intValue >= 0:
                result = (ulong)intValue;
                return true;
            case long longValue when longValue >= 0:
                result = (ulong)longValue;
                return true;
            default:
                result = 0;
                return false;
        }
    }

    /// <summary>
    /// A non-zero row id equal to the player's territory decides at once; an id of 0 never matches.
    /// Otherwise the trimmed names are compared case-insensitively for equality or containment in
    /// either direction. So "North Camp" and "north camp outpost" match, and a blank name on either
    /// side gives false.
    /// </summary>
    private static bool IsSameLocationAsSelf(
        string? entryLocation,
        string selfLocation,
        uint? entryLocationRowId,
        uint selfTerritoryId)
    {
        if (entryLocationRowId.HasValue &&
            entryLocationRowId.Value != 0 &&
            entryLocationRowId.Value == selfTerritoryId)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(entryLocation) || string.IsNullOrWhiteSpace(selfLocation))
        {
            return false;
        }

        var left = entryLocation.Trim();
        var right = selfLocation.Trim();
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
            || left.Contains(right, StringComparison.OrdinalIgnoreCase)
            || right.Contains(left, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A numeric pair or blank name becomes "-". Non-JP output stops there. JP output prefers the
    /// name resolved from the row id: raw "-" with resolved "Bar" gives "Bar", raw "Foo" with
    /// resolved "Bar" gives "Bar / Foo", and an unresolved id keeps the raw text.
    /// </summary>
    private string FormatAreaSearchLocationForDisplay(string? locationName, uint? locationRowId, ObserverConfiguration.NotificationLanguageType lang)
    {
        var raw = string.IsNullOrWhiteSpace(locationName) ? "-" : locationName.Trim();
        if (LooksLikeNumericPair(raw))
        {
            raw = "-";
        }

        if (lang != ObserverConfiguration.NotificationLanguageType.JP)
        {
            return raw;
        }

        var resolvedRowIdName = ResolveLocationNameByRowId(locationRowId);
        if (string.IsNullOrWhiteSpace(resolvedRowIdName))
        {
            return raw;
        }

        if (string.IsNullOrWhiteSpace(raw) || raw == "-" || string.Equals(raw, resolvedRowIdName, StringComparison.OrdinalIgnoreCase))
        {
            return resolvedRowIdName;
        }

        return $"{resolvedRowIdName} / {raw}";
    }

    /// <summary>
    /// Looks the id up as a territory first, then as a place name. An id of 0 or null returns empty
    /// without any lookup.
    /// </summary>
    private string ResolveLocationNameByRowId(uint? rowId)
    {
        if (!rowId.HasValue || rowId.Value == 0)
        {
            return string.Empty;
        }

        try
        {
            var territoryName = GameDataNameResolver.ResolveTerritoryName(
                _dataManager,
                rowId.Value,
                string.Empty);
            // A territory result that is only the id's own digits is treated as unresolved, so the
            // place-name lookup gets its chance.
            if (!string.IsNullOrWhiteSpace(territoryName)
                && !string.Equals(territoryName, rowId.Value.ToString(), StringComparison.Ordinal))
            {
                return territoryName;
            }
        }
        catch
        {
        }

        var placeName = GameDataNameResolver.ResolvePlaceName(_dataManager, rowId.Value);
        if (!string.IsNullOrWhiteSpace(placeName))
        {
            return placeName;
        }

        return string.Empty;
    }

    private static string StripInfoProxyNameSuffix(string name)
    {
        var text = name.Trim();
        // LastIndexOf means an earlier '@' inside the name itself is kept.
        var atIndex = text.LastIndexOf('@');
        if (atIndex < 0 || atIndex + 1 >= text.Length)
        {
            return text;
        }

        var suffix = text[(atIndex + 1)..].Trim();
        // The suffix must be two digit runs around an ASCII or fullwidth slash, with optional
        // spaces.
        if (Regex.IsMatch(suffix, @"^\s*\d+\s*[/／]\s*\d+\s*$"))
        {
            return text[..atIndex].TrimEnd();
        }

        return text;
    }

    private static bool TryParseInfoProxyNameSuffixIds(string name, out uint worldId, out uint locationId)
    {
        worldId = 0;
        locationId = 0;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var text = name.Trim();
        var atIndex = text.LastIndexOf('@');
        if (atIndex < 0 || atIndex + 1 >= text.Length)
        {
            return false;
        }

        var suffix = text[(atIndex + 1)..].Trim();
        return TryParseNumericPairIds(suffix, out worldId, out locationId);
    }

    private static string NormalizeWorldNameForDisplay(string worldName)
    {
        return worldName.Trim();
    }

    private static bool LooksLikeNumericPair(string value)
    {
        // Whitespace is allowed only around the slash once the outer spaces are trimmed, so "12 /
        // 34" matches and "1 2/34" does not.
        return Regex.IsMatch(value.Trim(), @"^\d+\s*[/／]\s*\d+$");
    }

    /// <summary>
    /// Numbers too large for uint make uint.TryParse fail, and the method returns false. When only
    /// the second number fails, first still holds its parsed value, so callers should read the
    /// outputs only on true.
    /// </summary>
    private static bool TryParseNumericPairIds(string value, out uint first, out uint second)
    {
        first = 0;
        second = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var match = Regex.Match(value.Trim(), @"^(?<a>\d+)\s*[/／]\s*(?<b>\d+)$");
        if (!match.Success)
        {
            return false;
        }

        if (!uint.TryParse(match.Groups["a"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out first))
        {
            return false;
        }

        if (!uint.TryParse(match.Groups["b"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out second))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding spaces and a sign, so "+5" parses as 5. "-1" fails
    /// because uint cannot hold it. Blank or null input returns false with 0.
    /// </summary>
    private static bool TryParseUIntText(string? value, out uint number)
    {
        number = 0;
        return !string.IsNullOrWhiteSpace(value)
            && uint.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Reads HomeWorld, then its resolved row, then that row's Name, all by reflection. A missing
    /// step, a blank name or any exception returns null rather than a placeholder.
    /// </summary>
    private static string? ResolveWorldName(Dalamud.Game.ClientState.Objects.SubKinds.IPlayerCharacter pc)
    {
        try
        {
            var homeWorldProp = pc.GetType().GetProperty("HomeWorld");
            var homeWorld = homeWorldProp?.GetValue(pc);
            if (homeWorld is null)
            {
                return null;
            }

            var value = TryGetPropertyValue(homeWorld, "ValueNullable")
                        ?? TryGetPropertyValue(homeWorld, "Value");
            if (value is null)
            {
                return null;
            }

            var name = TryGetPropertyValue(value, "Name")?.ToString();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the player's marker, map coordinates and world X/Z. Fails with all zeros when there
    /// is no local player, no territory row or no map.
    /// </summary>
    private (bool Created, SmobMarkerDefinition Marker, float MapX, float MapY, float WorldX, float WorldZ) TryCreatePlayerMarkerUnsafe(uint territoryId)
    {
        // Without a local player there is no position to place, so all zeros are returned with
        // Created false.
        var localPlayer = _objectTable.LocalPlayer;
        if (localPlayer is null)
        {
            return (false, default, 0, 0, 0, 0);
        }

        var territorySheet = _dataManager.GetExcelSheet<TerritoryType>();
        if (territorySheet is null || !territorySheet.TryGetRow(territoryId, out var territoryRow))
        {
            return (false, default, 0, 0, 0, 0);
        }

        if (!territoryRow.Map.ValueNullable.HasValue)
        {
            return (false, default, 0, 0, 0, 0);
        }

        _ = territoryRow.Map.ValueNullable.Value;
        // Map coordinates start at 1, so 1 is subtracted before dividing by the map's coordinate
        // range. The clamped 0..1 fraction then scales to pixel 0..1023 of the marker image. With
        // SizeFactor 100 the range is 40, so map X 21 gives (21-1)/40 = 0.5, which rounds to pixel
        // 512.
        var mapCoordinates = MapUtil.GetMapCoordinates(localPlayer, false);
        var worldX = localPlayer.Position.X;
        // The world Z axis is returned as the second horizontal coordinate next to X.
        var worldZ = localPlayer.Position.Z;
        var mapCoordinateRange = GetMapCoordinateRangeForTerritory(territoryId);
        var mapPointX = Math.Clamp((mapCoordinates.X - 1.0f) / mapCoordinateRange, 0.0f, 1.0f);
        var mapPointY = Math.Clamp((mapCoordinates.Y - 1.0f) / mapCoordinateRange, 0.0f, 1.0f);
        var imageX = (int)MathF.Round(mapPointX * 1023.0f);
        var imageY = (int)MathF.Round(mapPointY * 1023.0f);
        var marker = new SmobMarkerDefinition(territoryId, "YOU", imageX, imageY, mapPointX, mapPointY);
        return (true, marker, mapCoordinates.X, mapCoordinates.Y, worldX, worldZ);
    }

    /// <summary>
    /// The range is 40 × 100 / SizeFactor. SizeFactor 200 gives 20, and 50 gives 80. A SizeFactor
    /// of 0 or less is treated as 100. A missing row or map, an exception, or a range of 0.001 or
    /// less falls back to 40.
    /// </summary>
    private float GetMapCoordinateRangeForTerritory(uint territoryId)
    {
        try
        {
            var territorySheet = _dataManager.GetExcelSheet<TerritoryType>();
            if (territorySheet is null || !territorySheet.TryGetRow(territoryId, out var territoryRow))
            {
                return 40.0f;
            }

            var map = territoryRow.Map.ValueNullable;
            if (!map.HasValue)
            {
                return 40.0f;
            }

            const float BaseMapCoordinateRange = 40.0f;
            const float BaseMapSizeFactor = 100.0f;
            var sizeFactor = map.Value.SizeFactor;
            var mapSizeFactor = sizeFactor <= 0 ? BaseMapSizeFactor : sizeFactor;
            var range = BaseMapCoordinateRange * (BaseMapSizeFactor / mapSizeFactor);
            return range > 0.001f ? range : BaseMapCoordinateRange;
        }
        catch
        {
            return 40.0f;
        }
    }

    /// <summary>
    /// Builds a one-line Markdown text of the map's raw parameters, with the values inside
    /// backticks. A missing row or map gives an empty string, and so does an exception, which is
    /// also logged at debug level.
    /// </summary>
    private string TryGetMapParameterInfo(uint territoryId)
    {
        try
        {
            var territorySheet = _dataManager.GetExcelSheet<TerritoryType>();
            if (territorySheet is null || !territorySheet.TryGetRow(territoryId, out var territoryRow))
            {
                return string.Empty;
            }

            var map = territoryRow.Map.ValueNullable;
            if (!map.HasValue)
            {
                return string.Empty;
            }

            var mapValue = map.Value;
            return $"**Map Params**: `OffsetX={mapValue.OffsetX}, OffsetY={mapValue.OffsetY}, SizeFactor={mapValue.SizeFactor}, MapMarkerRange={mapValue.MapMarkerRange}`";
        }
        catch (Exception ex)
        {
            _pluginLog.Debug(ex, "Failed to read map parameters for territoryId={TerritoryId}", territoryId);
            return string.Empty;
        }
    }

    private string ResolveTerritoryName(uint territoryId)
    {
        return GameDataNameResolver.ResolveTerritoryName(_dataManager, territoryId, "Unknown");
    }

    private string ResolveTerritoryDisplayName(uint territoryId)
    {
        var baseName = ResolveTerritoryName(territoryId);
        return AppendInstanceToTerritoryName(baseName);
    }

    /// <summary>
    /// A blank name becomes "Unknown". The current instance number is appended only when it is
    /// above 0, so instance 2 gives "Name 2" and instance 0 gives the name alone.
    /// </summary>
    private string AppendInstanceToTerritoryName(string territoryName)
    {
        var normalizedName = string.IsNullOrWhiteSpace(territoryName) ? "Unknown" : territoryName.Trim();
        var instanceId = _clientState.Instance;
        if (instanceId <= 0)
        {
            return normalizedName;
        }

        return $"{normalizedName} {instanceId}";
    }

    /// <summary>
    /// Builds "[territory] mob action" with blanks replaced by defaults. Only the mob name is
    /// shortened when the text exceeds 80 characters. For example, a 20-character territory with
    /// action " found" reserves 29, which allows 51 for the mob. A 70-character mob name then
    /// becomes its first 50 characters plus "…", for exactly 80 in total.
    /// </summary>
    private static string BuildHuntSenderName(string territoryName, string mobName, string action)
    {
        var normalizedTerritory = string.IsNullOrWhiteSpace(territoryName) ? "Unknown Area" : territoryName.Trim();
        var normalizedMobName = string.IsNullOrWhiteSpace(mobName) ? "Hunt" : mobName.Trim();
        var normalizedAction = string.IsNullOrWhiteSpace(action) ? string.Empty : $" {action.Trim()}";
        var built = $"[{normalizedTerritory}] {normalizedMobName}{normalizedAction}";
        if (built.Length <= 80)
        {
            return built;
        }

        // The 3 covers the two brackets and the space after them.
        var reservedLength = normalizedTerritory.Length + normalizedAction.Length + 3;
        // The floor of 12 keeps part of the mob name visible, so a very long territory or action
        // can still leave the result above 80 characters.
        var allowedMobLength = Math.Max(12, 80 - reservedLength);
        if (allowedMobLength < normalizedMobName.Length)
        {
            normalizedMobName = normalizedMobName[..Math.Max(1, allowedMobLength - 1)] + "…";
        }

        return $"[{normalizedTerritory}] {normalizedMobName}{normalizedAction}";
    }

    private string ResolveWorldName()
    {
        return GameDataNameResolver.ResolveCurrentWorldName(_objectTable.LocalPlayer, "Unknown");
    }

    /// <summary>
    /// Territory, world and instance are all read inside one callback on the framework thread, so
    /// they are taken together rather than across separate calls.
    /// </summary>
    private async Task<(uint TerritoryId, string TerritoryName, string WorldName, uint Instance)> CaptureCurrentLocationContextAsync()
    {
        return await _framework.RunOnFrameworkThread(() =>
        {
            var territoryId = _clientState.TerritoryType;
            var territoryName = ResolveTerritoryName(territoryId);
            var worldName = ResolveWorldName();
            var instance = _clientState.Instance;
            return (territoryId, territoryName, worldName, instance);
        });
    }

    /// <summary>
    /// A rank counts only when its alert is enabled and its webhook URL is non-blank.
    /// IsAlertEnabledForRank, by contrast, checks the flag alone.
    /// </summary>
    private static bool HasAnyHuntAlertEnabled(ObserverConfiguration config)
    {
        var smobTarget = config.EnableSmobAlert && !string.IsNullOrWhiteSpace(config.SmobWebhookUrl);
        var amobTarget = config.EnableAmobAlert && !string.IsNullOrWhiteSpace(config.AmobWebhookUrl);
        var bmobTarget = config.EnableBmobAlert && !string.IsNullOrWhiteSpace(config.BmobWebhookUrl);
        return smobTarget || amobTarget || bmobTarget;
    }

    private static bool IsAlertEnabledForRank(ObserverConfiguration config, HuntRank rank)
    {
        return rank switch
        {
            HuntRank.S => config.EnableSmobAlert,
            HuntRank.A => config.EnableAmobAlert,
            HuntRank.B => config.EnableBmobAlert,
            _ => false
        };
    }

    private static string? GetWebhookForRank(ObserverConfiguration config, HuntRank rank)
    {
        return rank switch
        {
            HuntRank.S => config.SmobWebhookUrl,
            HuntRank.A => config.AmobWebhookUrl,
            HuntRank.B => config.BmobWebhookUrl,
            _ => null
        };
    }

    private static string GetRankLabel(HuntRank rank)
    {
        return rank switch
        {
            HuntRank.S => "S-mob",
            HuntRank.A => "A-mob",
            HuntRank.B => "B-mob",
            _ => "Hunt"
        };
    }

    /// <summary>
    /// Only A and B ranks take part, and a rank with no list or a mob with no identity key is never
    /// suppressed. An entry matches on territory and identity key. A matching entry is overwritten
    /// with the new position and time, so the next distance is measured from this sighting.
    /// Suppression happens when the threshold is above 0 and the distance is within it. For
    /// example, a previous (10.0, 20.0) and a current (10.3, 20.4) are 0.5 apart, which a threshold
    /// of 1.0 suppresses.
    /// </summary>
    private bool ShouldSuppressNearDuplicateAbNotification(
        HuntRank rank,
        SmobDetectionSnapshot snapshot,
        ObserverConfiguration config,
        out float distance)
    {
        distance = 0.0f;
        if (rank is not HuntRank.A and not HuntRank.B)
        {
            return false;
        }

        if (!_recentAbDetections.TryGetValue(rank, out var entries))
        {
            return false;
        }

        var identityKey = BuildAbMobIdentityKey(snapshot);
        if (string.IsNullOrWhiteSpace(identityKey))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        var territoryId = _clientState.TerritoryType;
        // A negative configured threshold is raised to 0, which turns suppression off while
        // positions are still recorded.
        var threshold = Math.Max(0.0f, config.AbMobDuplicateCoordinateThreshold);

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry.TerritoryId != territoryId || !string.Equals(entry.IdentityKey, identityKey, StringComparison.Ordinal))
            {
                continue;
            }

            var dx = snapshot.MapX - entry.MapX;
            var dy = snapshot.MapY - entry.MapY;
            // distance stays 0 unless a matching entry is found.
            distance = MathF.Sqrt((dx * dx) + (dy * dy));
            entries[i] = new AbMobRecentDetection(territoryId, identityKey, snapshot.MapX, snapshot.MapY, now);
            return threshold > 0.0f && distance <= threshold;
        }

        // Each rank's list is capped at 256 entries. When it is full, the entry with the oldest
        // LastDetectedAtUtc is removed before the new one is added.
        if (entries.Count >= 256)
        {
            var removeIndex = 0;
            for (var i = 1; i < entries.Count; i++)
            {
                if (entries[i].LastDetectedAtUtc < entries[removeIndex].LastDetectedAtUtc)
                {
                    removeIndex = i;
                }
            }

            entries.RemoveAt(removeIndex);
        }

        entries.Add(new AbMobRecentDetection(territoryId, identityKey, snapshot.MapX, snapshot.MapY, now));
        return false;
    }

    private static string BuildAbMobIdentityKey(SmobDetectionSnapshot snapshot)
    {
        return BuildAbMobIdentityKey(snapshot.MobName, snapshot.MobNameId);
    }

    /// <summary>
    /// The name id wins when non-zero, as in "id:123". Otherwise the normalized name is used, as in
    /// "name:foobar". Empty means the mob cannot be tracked, and callers skip it.
    /// </summary>
    private static string BuildAbMobIdentityKey(string? mobName, uint mobNameId)
    {
        if (mobNameId != 0)
        {
            return $"id:{mobNameId}";
        }

        var normalizedName = NormalizeHuntName(mobName);
        if (!string.IsNullOrWhiteSpace(normalizedName))
        {
            return $"name:{normalizedName}";
        }

        return string.Empty;
    }

    /// <summary>
    /// The rank's configured delay is returned as-is, and any other rank gives 0.
    /// </summary>
    private static int GetLostDelayMinutes(HuntRank rank, ObserverConfiguration config)
    {
        return rank switch
        {
            HuntRank.S => config.SmobLostDelayMinutes,
            HuntRank.A => config.AmobLostDelayMinutes,
            HuntRank.B => config.BmobLostDelayMinutes,
            _ => 0
        };
    }

    /// <summary>
    /// Removes only the entries for the state's territory and identity key, so the next sighting of
    /// that mob there is recorded fresh instead of being suppressed.
    /// </summary>
    private void ClearRecentAbDetectionForState(AbMobObservedState state)
    {
        if (state.Rank is not HuntRank.A and not HuntRank.B)
        {
            return;
        }

        if (!_recentAbDetections.TryGetValue(state.Rank, out var entries))
        {
            return;
        }

        var identity = BuildAbMobIdentityKey(state.Name, state.NameId);
        if (string.IsNullOrWhiteSpace(identity))
        {
            return;
        }

        entries.RemoveAll(x => x.TerritoryId == state.TerritoryId && string.Equals(x.IdentityKey, identity, StringComparison.Ordinal));
    }

    /// <summary>
    /// Clears the notified object ids, the observed A/B mobs and both A and B recent-detection
    /// lists together.
    /// </summary>
    private void ResetAbMobDuplicateTracking(string reason, bool enableDebugLog)
    {
        _notifiedObjectIds.Clear();
        _observedAbMobs.Clear();
        _recentAbDetections[HuntRank.A].Clear();
        _recentAbDetections[HuntRank.B].Clear();
        if (enableDebugLog)
        {
            _pluginLog.Debug("A/B duplicate guard reset. reason={Reason}", reason);
        }
    }

    /// <summary>
    /// Rebuilds all three normalized sets from the raw name sets. Names that normalize to blank are
    /// dropped, and different raw spellings may collapse into one key.
    /// </summary>
    private void BuildNormalizedNameSets()
    {
        _smobNormalizedNameSet.Clear();
        _amobNormalizedNameSet.Clear();
        _bmobNormalizedNameSet.Clear();

        foreach (var rawName in _smobNameSet)
        {
            var normalized = NormalizeHuntName(rawName);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                _smobNormalizedNameSet.Add(normalized);
            }
        }

        foreach (var rawName in _amobNameSet)
        {
            var normalized = NormalizeHuntName(rawName);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                _amobNormalizedNameSet.Add(normalized);
            }
        }

        foreach (var rawName in _bmobNameSet)
        {
            var normalized = NormalizeHuntName(rawName);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                _bmobNormalizedNameSet.Add(normalized);
            }
        }
    }

    /// <summary>
    /// The text is trimmed, lowercased and NFKC-normalized, so fullwidth letters fold to their
    /// plain forms. Listed separators are stripped, and the final regex removes anything that is
    /// not a letter or decimal digit. For example, "Foo-Bar Baz" gives "foobarbaz".
    /// </summary>
    private static string NormalizeHuntName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var normalized = name.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormKC);
        normalized = normalized
            .Replace("・", string.Empty)
            .Replace("’", "'")
            .Replace("'", string.Empty)
            .Replace("-", string.Empty)
            .Replace("=", string.Empty)
            .Replace("＝", string.Empty)
            .Replace(" ", string.Empty);

        return Regex.Replace(normalized, @"[^\p{L}\p{Nd}]+", string.Empty);
    }

    /// <summary>
    /// Checks three tiers in order: name id, exact name, then normalized name. Within each tier S
    /// is tried before A, and A before B. A non-zero id that is in no id set falls through to the
    /// name checks, and a blank name after that gives null.
    /// </summary>
    private static HuntRank? ResolveDetectedRank(
        string? mobName,
        uint mobNameId,
        HashSet<string> sNames,
        HashSet<string> sNormalizedNames,
        HashSet<uint> sNameIds,
        HashSet<string> aNames,
        HashSet<string> aNormalizedNames,
        HashSet<uint> aNameIds,
        HashSet<string> bNames,
        HashSet<string> bNormalizedNames,
        HashSet<uint> bNameIds)
    {
        if (mobNameId != 0)
        {
            if (sNameIds.Contains(mobNameId))
            {
                return HuntRank.S;
            }

            if (aNameIds.Contains(mobNameId))
            {
                return HuntRank.A;
            }

            if (bNameIds.Contains(mobNameId))
            {
                return HuntRank.B;
            }
        }

        if (string.IsNullOrWhiteSpace(mobName))
        {
            return null;
        }

        if (sNames.Contains(mobName))
        {
            return HuntRank.S;
        }

        if (aNames.Contains(mobName))
        {
            return HuntRank.A;
        }

        if (bNames.Contains(mobName))
        {
            return HuntRank.B;
        }

        var normalizedMobName = NormalizeHuntName(mobName);
        if (!string.IsNullOrWhiteSpace(normalizedMobName))
        {
            if (sNormalizedNames.Contains(normalizedMobName))
            {
                return HuntRank.S;
            }

            if (aNormalizedNames.Contains(normalizedMobName))
            {
                return HuntRank.A;
            }

            if (bNormalizedNames.Contains(normalizedMobName))
            {
                return HuntRank.B;
            }
        }

        return null;
    }

    /// <summary>
    /// NameId is read first and BNpcNameId second. A value of 0 from either is skipped, and 0 from
    /// both means none.
    /// </summary>
    private static uint TryGetBattleNpcNameId(object gameObject)
    {
        if (TryExtractNameIdFromValue(TryGetPropertyValue(gameObject, "NameId"), out var nameId) && nameId != 0)
        {
            return nameId;
        }

        if (TryExtractNameIdFromValue(TryGetPropertyValue(gameObject, "BNpcNameId"), out nameId) && nameId != 0)
        {
            return nameId;
        }

        return 0;
    }

    /// <summary>
    /// OwnerId is tried before OwnerObjectId. The first one that extracts and passes
    /// IsValidOwnerObjectId wins, and ownerObjectId holds the last value tried when both fail.
    /// </summary>
    private static bool TryGetOwnerObjectId(object gameObject, out ulong ownerObjectId)
    {
        ownerObjectId = 0;
        string[] ownerObjectIdProperties =
        [
            "OwnerId",
            "OwnerObjectId"
        ];

        foreach (var propertyName in ownerObjectIdProperties)
        {
            if (TryExtractObjectId(TryGetPropertyValue(gameObject, propertyName), out ownerObjectId)
                && IsValidOwnerObjectId(ownerObjectId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Zero and the three listed values count as no owner.
    /// </summary>
    private static bool IsValidOwnerObjectId(ulong ownerObjectId)
    {
        return ownerObjectId != 0
            && ownerObjectId != 0xE0000000UL
            && ownerObjectId != 0xFFFFFFFFUL
            && ownerObjectId != ulong.MaxValue;
    }

    /// <summary>
    /// Signed types must be strictly positive, while unsigned types pass any value, including 0. A
    /// zero that gets through here is rejected later by IsValidOwnerObjectId. Other types, sbyte
    /// among them, give false.
    /// </summary>
    private static bool TryExtractObjectId(object? raw, out ulong objectId)
    {
        objectId = 0;
        switch (raw)
        {
            case byte byteValue:
                objectId = byteValue;
                return true;
            case short shortValue when shortValue > 0:
                objectId = (ulong)shortValue;
                return true;
            case ushort ushortValue:
                objectId = ushortValue;
                return true;
            case int intValue when intValue > 0:
                objectId = (ulong)intValue;
                return true;
            case uint uintValue:
                objectId = uintValue;
                return true;
            case long longValue when longValue > 0:
                objectId = (ulong)longValue;
                return true;
            case ulong ulongValue:
                objectId = ulongValue;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// NoFilter always matches. A missing player or blank current world never matches.
    /// HomeWorldOnly compares the current and home world case-insensitively. SpecificWorldOnly
    /// needs the current world in the parsed list, and an empty list matches nothing. Any other
    /// mode matches.
    /// </summary>
    private bool IsWorldFilterMatch(ObserverConfiguration config)
    {
        if (config.SmobWorldFilterMode == ObserverConfiguration.SmobWorldFilterModeType.NoFilter)
        {
            return true;
        }

        var localPlayer = _objectTable.LocalPlayer;
        if (localPlayer is null)
        {
            return false;
        }

        var currentWorldName = localPlayer.CurrentWorld.ValueNullable?.Name.ToString()?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(currentWorldName))
        {
            return false;
        }

        if (config.SmobWorldFilterMode == ObserverConfiguration.SmobWorldFilterModeType.HomeWorldOnly)
        {
            var homeWorldName = localPlayer.HomeWorld.ValueNullable?.Name.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(homeWorldName))
            {
                return false;
            }

            return string.Equals(currentWorldName, homeWorldName, StringComparison.OrdinalIgnoreCase);
        }

        if (config.SmobWorldFilterMode == ObserverConfiguration.SmobWorldFilterModeType.SpecificWorldOnly)
        {
            var allowedWorlds = ParseSpecificWorldSet(config);
            if (allowedWorlds.Count == 0)
            {
                return false;
            }

            return allowedWorlds.Contains(currentWorldName);
        }

        return true;
    }

    /// <summary>
    /// The CSV setting is used when it is non-blank, with the single world name as a fallback.
    /// Entries are trimmed, empties dropped and compared case-insensitively, so " Alpha, ,beta "
    /// gives {Alpha, beta}.
    /// </summary>
    private static HashSet<string> ParseSpecificWorldSet(ObserverConfiguration config)
    {
        var csv = config.SmobSpecificWorldNamesCsv;
        if (string.IsNullOrWhiteSpace(csv) && !string.IsNullOrWhiteSpace(config.SmobSpecificWorldName))
        {
            csv = config.SmobSpecificWorldName;
        }

        if (string.IsNullOrWhiteSpace(csv))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return csv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs at most one skip message every 10 seconds, and only while debug logging is on. Messages
    /// inside that window are dropped rather than queued, and the next allowed time moves only when
    /// a message is written.
    /// </summary>
    private void DebugLogSkipReason(DateTimeOffset now, ObserverConfiguration config, string message)
    {
        if (!config.EnableDebugLog || now < _nextSkipDebugAtUtc)
        {
            return;
        }

        _nextSkipDebugAtUtc = now.AddSeconds(10);
        _pluginLog.Debug(message);
    }

    private static readonly string[] ProcessChatBoxSignatures =
    [
        "48 89 5C 24 ?? 57 48 83 EC 20 48 8B FA 48 8B D9 45 33 C9",
        "48 89 5C 24 ?? 48 89 74 24 ?? 57 48 83 EC 20 48 8B F2 48 8B F9 45 84 C9"
    ];
}
