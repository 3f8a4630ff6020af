/*
 * Checks and parses an equipment loadout from JSON. Check requires a string-encoded revision and
 * at most six items. Each item needs a uuid, a string definition, a level from 0 to 12, a positive
 * revision, and at most four affixes and four boosts made of non-negative integers. Read runs
 * Check first and then re-parses the same values into an AlphaEquipmentLoadout.
 */
using System;
using System.Globalization;
using System.Linq;
using IxlaLix.Tactics.Items;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
	internal static partial class CrossroadsD1EquipmentWire
	{
		private static void Fields(F02JsonValue n, params string[] names) => F02ClientWire.Object(n, names);
		/// <summary>
		/// Number takes only canonical non-negative integers. NumberStyles.None rejects signs and
		/// whitespace, and the round-trip compare rejects "007" even though it parses to 7.
		/// Revision does the same for a JSON string holding a long no greater than 2^53−1.
		/// </summary>
		private static void Need(bool b) => F02ClientJson.Need(b); private static int Number(F02JsonValue v) { Need(v.Kind == F02JsonKind.Number && int.TryParse(v.Lexical, NumberStyles.None, CultureInfo.InvariantCulture, out var u) && u >= 0); var x = int.Parse(v.Lexical, CultureInfo.InvariantCulture); Need(x.ToString(CultureInfo.InvariantCulture) == v.Lexical); return x; } private static long Revision(F02JsonValue v) { Need(v.Kind == F02JsonKind.String && long.TryParse(v.Lexical, NumberStyles.None, CultureInfo.InvariantCulture, out var u) && u >= 0 && u <= 9007199254740991); var x = long.Parse(v.Lexical, CultureInfo.InvariantCulture); Need(x.ToString(CultureInfo.InvariantCulture) == v.Lexical); return x; } private static void Array(F02JsonValue v, int max) => Need(v.Kind == F02JsonKind.Array && v.Items.Count <= max);
		internal static void Check(F02JsonValue v)
		{
			// The loadout revision may be zero, unlike item revisions.
			Fields(v, "revision", "items"); Revision(v["revision"]); Array(v["items"], 6);
			// An item revision must be greater than zero. Affix and boost stats and basis points
			// only need to be canonical non-negative integers.
			foreach (var item in v["items"].Items) { Fields(item, "itemId", "definitionId", "level", "revision", "affixes", "boosts"); F02ClientWire.Validate(item["itemId"], F02WireKind.Uuid); Need(item["definitionId"].Kind == F02JsonKind.String); Need(Number(item["level"]) <= 12); Need(Revision(item["revision"]) > 0); Array(item["affixes"], 4); Array(item["boosts"], 4); foreach (var a in item["affixes"].Items) { Fields(a, "stat", "basisPoints"); Number(a["stat"]); Number(a["basisPoints"]); } foreach (var b in item["boosts"].Items) { Fields(b, "level", "stat", "basisPoints"); Number(b["level"]); Number(b["stat"]); Number(b["basisPoints"]); } }
		}
		/// <summary>
		/// Values are parsed a second time after Check passes. Stat numbers are cast directly to
		/// EquipmentStat.
		/// </summary>
		internal static AlphaEquipmentLoadout Read(F02JsonValue v, Guid unit)
		{ Check(v); return new AlphaEquipmentLoadout(unit, Revision(v["revision"]), v["items"].Items.Select(item => new AlphaEquipmentItem(F02ClientWire.Id(item["itemId"]), item["definitionId"].Text, Number(item["level"]), Revision(item["revision"]), item["affixes"].Items.Select(a => new AlphaEquipmentAffix((EquipmentStat)Number(a["stat"]), Number(a["basisPoints"]))), item["boosts"].Items.Select(b => new AlphaEquipmentBoost(Number(b["level"]), (EquipmentStat)Number(b["stat"]), Number(b["basisPoints"]))))).ToArray()); }
	}
}
