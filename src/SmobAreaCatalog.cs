/*
 * Decides whether a territory is a hunt area, first by its numeric id and, if the id is not
 * listed, by its English name.
 */
using System;
using System.Collections.Generic;

namespace HuntVoidWatcher;

internal static class SmobAreaCatalog
{
    private static readonly HashSet<uint> SmobTerritoryIds = new()
    {
        134u, 135u, 137u, 138u, 139u, 180u, 148u, 152u, 153u, 154u,
        140u, 141u, 145u, 146u, 147u, 155u, 156u, 397u, 398u, 399u,
        400u, 401u, 402u, 612u, 613u, 614u, 620u, 621u, 622u, 813u,
        814u, 815u, 816u, 817u, 818u, 956u, 957u, 958u, 959u, 960u,
        961u, 1187u, 1188u, 1189u, 1190u, 1191u, 1192u
    };

    /// <summary>
    /// OrdinalIgnoreCase makes the name lookup case-insensitive, so "the peaks" matches "The
    /// Peaks".
    /// </summary>
    private static readonly HashSet<string> EnglishSmobAreaNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Middle La Noscea", "Lower La Noscea", "Eastern La Noscea", "Western La Noscea", "Upper La Noscea",
        "Outer La Noscea", "Central Shroud", "East Shroud", "South Shroud", "North Shroud",
        "Western Thanalan", "Central Thanalan", "Eastern Thanalan", "Southern Thanalan", "Northern Thanalan",
        "Coerthas Central Highlands", "Mor Dhona", "Coerthas Western Highlands", "The Sea of Clouds",
        "The Dravanian Forelands", "The Churning Mists", "The Dravanian Hinterlands", "Azys Lla", "The Fringes",
        "The Peaks", "The Lochs", "The Ruby Sea", "Yanxia", "The Azim Steppe", "Lakeland", "Kholusia",
        "Amh Araeng", "Il Mheg", "The Rak'tika Greatwood", "The Tempest", "Labyrinthos", "Thavnair",
        "Garlemald", "Mare Lamentorum", "Elpis", "Ultima Thule", "Urqopacha",
        "Kozama'uka", "Yak T'el", "Shaaloani", "Heritage Found", "Living Memory"
    };

    public static bool IsSmobArea(uint territoryId, string territoryName)
    {
        if (IsSmobTerritoryId(territoryId)) return true;
        // A null or blank name returns false before Trim is reached; otherwise surrounding spaces
        // are dropped, so " Thavnair " still matches. A territory with id 0 but a listed name
        // therefore still counts as a hunt area.
        return !string.IsNullOrWhiteSpace(territoryName) && EnglishSmobAreaNames.Contains(territoryName.Trim());
    }

    /// <summary>
    /// Checks the id set only and ignores names, so it returns false for any unlisted id even when
    /// that territory's name is in the English list.
    /// </summary>
    public static bool IsSmobTerritoryId(uint territoryId)
    {
        return SmobTerritoryIds.Contains(territoryId);
    }
}
