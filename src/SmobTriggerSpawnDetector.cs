/*
 * Looks through the object table for a battle NPC whose name is in a fixed set of names, but only
 * while the client is in the given territory. The names in the set and the names read from objects
 * both pass through TrackedCharacterParser.Normalize, so they are compared in the same form. The
 * first match's trimmed name is returned.
 */
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;

namespace HuntVoidWatcher;

internal static class SmobTriggerSpawnDetector
{
	/// <summary>
	/// Several spellings per mob are listed, and entries that normalize to blank are removed.
	/// </summary>
	private static readonly HashSet<string> KnownTriggerSmobNames = new[]
	{
		"サファト", "Safat",
		"チェルノボーグ", "Chernobog",
		"ウルガル", "Wulgaru",
		"バルウール", "Lampalagua",
		"ゾーナ・シーカー", "Zona Seeker",
		"サウザンドキャスト・セダ", "The Thousand-cast Theda", "Thousand-cast Theda", "Theda",
		"タルキア", "Tarchia",
		"ウェザーリポーター", "The Forecaster", "Weather Reporter",
		"先駆けのアティカス", "Atticus the Primogenitor",
		"フォーギヴン・ペダントリー", "Forgiven Pedantry",
		"ボナコン", "Bonnacon",
		"クロック・ミテーヌ", "Croque-mitaine", "Croque Mitaine",
		"ガンダルヴァ", "Gandarewa",
		"ボーンクローラー", "Bone Crawler",
		"カイザーベヒーモス", "Kaiser Behemoth",
		"ガンマ", "Gamma",
		"アグラオペ", "Aglaope",
		"ブーフールー", "Burfurlur the Canny", "Burfurlur",
		"イヌショキー", "Ihnuxokiy",
		"ナロー＝リフト", "Narrow-Rift", "Narrow Rift",
		"ブロンテス", "Brontes"
	}
	.Select(TrackedCharacterParser.Normalize)
	.Where(x => !string.IsNullOrWhiteSpace(x))
	.ToHashSet(StringComparer.Ordinal);

	public static bool TryFindSpawnedTriggerSmobInCurrentArea(
		IClientState clientState,
		IObjectTable objectTable,
		uint territoryId,
		out string mobName)
	{
		mobName = string.Empty;

		// Territory 0 never matches, and a mismatch means the table describes a different area.
		if (territoryId == 0 || clientState.TerritoryType != territoryId)
			return false;

		foreach (var obj in objectTable)
		{
			if (obj == null)
				continue;

			if (obj.ObjectKind != ObjectKind.BattleNpc)
				continue;

			// The name handed back is trimmed but not normalized.
			var name = obj.Name.TextValue?.Trim() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(name))
				continue;

			if (KnownTriggerSmobNames.Contains(TrackedCharacterParser.Normalize(name)))
			{
				mobName = name;
				// The first matching object wins, in the table's iteration order.
				return true;
			}
		}

		return false;
	}
}
