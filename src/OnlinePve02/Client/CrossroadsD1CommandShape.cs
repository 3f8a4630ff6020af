/*
 * Validates the JSON shape of a Crossroads command response before anything else uses it. Read
 * hands the bytes and parse budget to F02ClientJson.Read with Validate as the callback and a
 * per-key array limit. Validate checks the top-level fields, schema literal, ids, hashes and
 * state, then walks every root in order. The first root must be the player's own command, carrying
 * expected versions and a client intent. Each later root must be a server NPC root whose
 * expectations are null and whose intent names the fixed NPC policy.
 */
using System;
using System.Globalization;

namespace IxlaLix.Tactics.OnlinePve02.Client
{
	internal static partial class CrossroadsD1CommandShape
	{
		private static void Need(bool v) => F02ClientJson.Need(v);
		private static void Fields(F02JsonValue n, params string[] names) => F02ClientWire.Object(n, names);
		private static void Literal(F02JsonValue n, string text) => Need(n.Kind == F02JsonKind.String && n.Lexical == text);

		/// <summary>
		/// The array-limit callback caps "roots" at maximumRoots and takes every other key's limit
		/// from CrossroadsD1StartShape.ArrayLimit. The same cap is enforced again when Validate
		/// checks the roots array.
		/// </summary>
		internal static F02JsonValue Read(byte[] bytes, F02ParseBudget budget, int maximumRoots, bool characterKits = false)
			=> F02ClientJson.Read(bytes, budget, n => Validate(n, maximumRoots, characterKits), k => k == "roots" ? maximumRoots : CrossroadsD1StartShape.ArrayLimit(k));

		private static void Validate(F02JsonValue n, int maximumRoots,
			bool characterKits)
		{
			Fields(n, "schema", "battleId", "contextSha256", "commandId", "stateVersion", "roots", "state", "stateSha256", "transcriptSha256");
			Literal(n["schema"], "DALVEREX/CROSSROADS-D1/COMMAND/1");
			F02ClientWire.Validate(n["battleId"], F02WireKind.Uuid);
			F02ClientWire.Validate(n["commandId"], F02WireKind.Uuid);
			F02ClientWire.Validate(n["stateVersion"], F02WireKind.Version);
			foreach (var key in new[] { "contextSha256", "stateSha256", "transcriptSha256" }) F02ClientWire.Validate(n[key], F02WireKind.Sha256);
			// With characterKits the state goes through the kit-aware checker; otherwise it is
			// validated as a plain State wire value.
			if (characterKits) CrossroadsD1KitStateWire.Check(n["state"]);
			else F02ClientWire.Validate(n["state"], F02WireKind.State);
			var roots = n["roots"];
			// The roots array must be non-empty, so a command always carries at least the player
			// root. With maximumRoots 3, one to three roots pass.
			Need(roots.Kind == F02JsonKind.Array && roots.Items.Count > 0 && roots.Items.Count <= maximumRoots);
			for (var index = 0; index < roots.Items.Count; index++)
			{
				var root = roots.Items[index];
				Fields(root, "index", "origin", "actorEntityId", "expectedStateVersion", "expectedActivationVersion", "activationBefore", "activationAfter", "preStateSha256", "postStateSha256", "intent", "facts", "stateAfter", "transcriptSha256");
				// The index is compared by its text, not its numeric value. The second root must
				// read exactly "1", so "01" or "1.0" fail.
				Need(root["index"].Kind == F02JsonKind.Number && root["index"].Lexical == index.ToString(CultureInfo.InvariantCulture));
				// Position alone decides the origin: index 0 is the player's command and every
				// later index is an NPC root.
				Literal(root["origin"], index == 0 ? "PlayerCommand" : "ServerNpcRoot");
				F02ClientWire.Validate(root["actorEntityId"], F02WireKind.Uuid);
				F02ClientWire.Validate(root["activationBefore"], F02WireKind.ActivationVersion);
				// A null activationAfter is allowed; any other value must be a valid activation
				// version.
				if (!root["activationAfter"].IsNull) F02ClientWire.Validate(root["activationAfter"], F02WireKind.ActivationVersion);
				foreach (var key in new[] { "preStateSha256", "postStateSha256", "transcriptSha256" }) F02ClientWire.Validate(root[key], F02WireKind.Sha256);
				if (index == 0)
				{
					F02ClientWire.Validate(root["expectedStateVersion"], F02WireKind.Version);
					F02ClientWire.Validate(root["expectedActivationVersion"], F02WireKind.ActivationVersion);
					F02ClientWire.Validate(root["intent"], F02WireKind.ClientIntent);
				}
				else
				{
					Need(root["expectedStateVersion"].IsNull && root["expectedActivationVersion"].IsNull);
					Fields(root["intent"], "kind", "policy");
					Literal(root["intent"]["kind"], "NpcPolicy");
					Literal(root["intent"]["policy"], "G4/f95/EnemyResponsePolicy");
				}
				if (characterKits) CrossroadsD1KitStateWire.Check(root["stateAfter"]);
				else F02ClientWire.Validate(root["stateAfter"], F02WireKind.State);
				var facts = root["facts"];
				// A root may have no facts at all, and at most 44.
				Need(facts.Kind == F02JsonKind.Array && facts.Items.Count <= 44);
				foreach (var fact in facts.Items) F02ClientWire.Validate(fact, F02WireKind.Fact);
			}
		}
	}
}
