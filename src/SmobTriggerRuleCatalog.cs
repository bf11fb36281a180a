/*
 * Holds a fixed catalog of rules, each an id plus two display labels, and turns comma-separated id
 * strings into sets or canonical strings. The parse methods split on commas, trim, drop blanks and
 * keep only ids found in the catalog. The normalize methods write the surviving ids back out in
 * catalog order, so input order and duplicates never reach the output. The enabled and disabled
 * parsers differ on empty input: enabled falls back to every rule, disabled to none.
 */
namespace HuntVoidWatcher;

internal static class SmobTriggerRuleCatalog
{
	internal readonly record struct Rule(string Id, string JapaneseLabel, string EnglishLabel);

	/// <summary>
	/// The order of this array sets the order of ids in every normalized string.
	/// </summary>
	internal static readonly Rule[] Rules =
	[
		new("safat_hp1", "サファト: HP1", "Safat: HP1"),
		new("chernobog_death", "チェルノボーグ: 死亡", "Chernobog: Death"),
		new("wulgaru_induty", "ウルガル: コンテンツ中", "Wulgaru: In Duty"),
		new("lampalagua_induty", "バルウール: コンテンツ中", "Lampalagua: In Duty"),
		new("zona_seeker_fisher", "ゾーナ・シーカー: 漁師 Lv50+", "Zona Seeker: Fisher Lv50+"),
		new("theda_fisher", "サウザンドキャスト・セダ: 漁師 Lv50+", "Theda: Fisher Lv50+"),
		new("tarchia_blu", "タルキア: 青魔導士", "Tarchia: Blue Mage"),
		new("weather_reporter_blu", "ウェザーリポーター: 青魔導士", "Weather Reporter: Blue Mage"),
		new("atticus_cul", "先駆けのアティカス: 調理師", "Atticus the Primogenitor: Culinarian"),
		new("forgiven_pedantry_btn", "フォーギヴン・ペダントリー: 園芸師 Lv70+", "Forgiven Pedantry: Botanist Lv70+"),
		new("bonnacon_btn", "ボナコン: 園芸師 Lv50+ + ラノシアリーキ時間帯", "Bonnacon: Botanist Lv50+ + Time Window"),
		new("croque_mitaine_min", "クロック・ミテーヌ: 採掘師 Lv50+ + 時間帯", "Croque-mitaine: Miner Lv50+ + Time Window"),
		new("gandarewa_min", "ガンダルヴァ: 採掘師 Lv60+ + 皇金鉱時間帯", "Gandarewa: Miner Lv60+ + Time Window"),
		new("gandarewa_btn", "ガンダルヴァ: 園芸師 Lv60+ + アストラルフラワー時間帯", "Gandarewa: Botanist Lv60+ + Time Window"),
		new("bone_crawler_porter", "ボーンクローラー: チョコボポーター", "Bone Crawler: Chocobo Porter"),
		new("kaiser_behemoth_minion", "カイザーベヒーモス: ロイヤルベビーモス", "Kaiser Behemoth: Royal Baby Behemoth"),
		new("gamma_minion", "ガンマ: ミニアレキサンダー", "Gamma: Toy Alexander"),
		new("aglaope_minion", "アグラオペ: 朱孔雀", "Aglaope: Scarlet Peacock"),
		new("burfurlur_minion", "ブーフールー: リトルトロル", "Burfurlur the Canny: Little Troll"),
		new("ihnuxokiy_minion", "イヌショキー: モルフォ", "Ihnuxokiy: Morpho"),
		new("narrow_rift_minion", "ナロー＝リフト: プチイーア", "Narrow-Rift: Petit Ea"),
		new("brontes_food_log", "ブロンテス: Well Fed", "Brontes: Well Fed"),
		new("tarchia_self_destruct_log", "タルキア: 自爆ログ", "Tarchia: Self-destruct Log"),
		new("weather_reporter_blizzard_log", "ウェザーリポーター: 猛吹雪ログ", "Weather Reporter: Snowstorm Log")
	];

	/// <summary>
	/// Matching is ordinal and so case-sensitive: "Safat_hp1" is not a known id.
	/// </summary>
	internal static readonly HashSet<string> AllRuleIds = Rules
		.Select(x => x.Id)
		.ToHashSet(StringComparer.Ordinal);

	/// <summary>
	/// Each call returns a new set, so callers can change it without touching AllRuleIds.
	/// </summary>
	internal static HashSet<string> ParseEnabledRuleIds(string? csv)
	{
		if (string.IsNullOrWhiteSpace(csv))
			return new HashSet<string>(AllRuleIds, StringComparer.Ordinal);

		var ids = csv
			.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
			.Where(x => !string.IsNullOrWhiteSpace(x))
			.ToHashSet(StringComparer.Ordinal);

		// Unknown ids are dropped here, before the empty check below.
		ids.IntersectWith(AllRuleIds);

		// If nothing valid remains, as with "foo,bar", every rule is enabled rather than none.
		if (ids.Count == 0)
			return new HashSet<string>(AllRuleIds, StringComparer.Ordinal);

		return ids;
	}

	internal static string NormalizeEnabledRuleIdsCsv(string? csv)
	{
		var enabled = ParseEnabledRuleIds(csv);
		// Example: "theda_fisher, safat_hp1,safat_hp1,x" becomes "safat_hp1,theda_fisher".
		return string.Join(",", Rules.Where(x => enabled.Contains(x.Id)).Select(x => x.Id));
	}

	internal static HashSet<string> ParseDisabledRuleIds(string? csv)
	{
		// Unlike the enabled parser, empty input here means no rule is disabled.
		if (string.IsNullOrWhiteSpace(csv))
			return [];

		var ids = csv
			.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
			.Where(x => !string.IsNullOrWhiteSpace(x))
			.ToHashSet(StringComparer.Ordinal);

		// A list holding only unknown ids gives an empty set, with no fallback.
		ids.IntersectWith(AllRuleIds);
		return ids;
	}

	internal static string NormalizeDisabledRuleIdsCsv(string? csv)
	{
		var disabled = ParseDisabledRuleIds(csv);
		return string.Join(",", Rules.Where(x => disabled.Contains(x.Id)).Select(x => x.Id));
	}
}
