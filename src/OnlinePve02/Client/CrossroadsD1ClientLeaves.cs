/*
 * Checks server-sent battle states and facts against a verified encounter and entity map, and
 * builds the byte frames for command requests and command links. CrossroadsD1ClientLeaves is built
 * once from a supported profile, the encounter and the map, then reused: ReadState parses and
 * checks, ReadCommittedState also proves the state against a SHA-256 digest, and ReadFact checks
 * the post state before the fact. CrossroadsD1CommandFrames turns wire JSON into player intents
 * and writes request and link frames through P1Writer. Every failed check goes through Need to
 * F02ClientJson.Need.
 */
using IxlaLix.Tactics.Combat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
namespace IxlaLix.Tactics.OnlinePve02.Client
{
    internal sealed class CrossroadsD1ClientLeaves
    {
        private readonly CrossroadsD1EntityMap map; private readonly EncounterSnapshot content;
        /// <summary>
        /// Keyed by unit id with ordinal comparison; ToDictionary throws on a repeated id, so such
        /// encounters fail at construction.
        /// </summary>
        private readonly Dictionary<string, EncounterUnitSnapshot> placements;
        internal CrossroadsD1ClientLeaves(CrossroadsD1KitResolution.CatalogIdentity profile, EncounterSnapshot verifiedContent, CrossroadsD1EntityMap entities)
        {
            Need(profile.IsSupported && verifiedContent is not null && entities is not null);
            Need(verifiedContent.Grid.Width == 12 && verifiedContent.Grid.Depth == 12 && verifiedContent.Units.Count == 10);
            content = verifiedContent; map = entities;
            placements = content.Units.ToDictionary(unit=>unit.Id, StringComparer.Ordinal);
            // Every binding must name an encounter unit of the same team, which the
            // placements[...] lookups in AbilityIds and CheckState rely on.
            foreach (F02Binding binding in map.Bindings) Need(placements.TryGetValue(binding.KernelUnitId, out var placement) && placement.Team == binding.Team);
        }
        private static void Need(bool value) => F02ClientJson.Need(value);
        internal F02State ReadState(byte[] utf8, F02ParseBudget budget) { var state = F02ClientProjection.ParseStateFormat(utf8, budget); CheckState(state); return state; }
        internal F02State ReadCommittedState(byte[] utf8, F02ParseBudget budget, byte[] expectedSha256)
        {
            Need(expectedSha256 is not null && expectedSha256.Length == 32);
            // The digest covers the re-encoded state, not the received bytes, so it binds to the
            // encoding of what was parsed.
            var state = ReadState(utf8, budget); var actual = F02ClientProjection.EncodeStateFormat(state, budget);
            using var sha = SHA256.Create(); Need(sha.ComputeHash(actual).SequenceEqual(expectedSha256)); return state;
        }
        internal F02Fact ReadFact(byte[] utf8, F02ParseBudget budget, F02State postState)
        {
            // The post state is checked first, so the fact is validated only against a state whose
            // units, positions and roots already hold.
            var fact = F02ClientProjection.ParseFactFormat(utf8, budget); CheckState(postState); CheckFactAgainstCheckedState(fact, postState); return fact;
        }
        internal void CheckFactAgainstCheckedState(F02Fact fact, F02State postState)
        {
            // The validator gets the bounds check, root check and ownership lookup as callbacks
            // tied to this encounter.
            F02ClientProjection.ValidateFact(fact, postState, Position, CheckRoot, OwnedAbility);
        }
        private void Position(int x,int z) => Need(x >= 0 && x < content.Grid.Width && z >= 0 && z < content.Grid.Depth);
        /// <summary>
        /// Player units take abilities from their kit in the map; all others take them from their
        /// encounter placement.
        /// </summary>
        private IReadOnlyList<string> AbilityIds(F02Binding binding) => binding.Team==CombatTeam.Player ? map.PlayerKit(binding.EntityId).AbilityIds : placements[binding.KernelUnitId].AbilityIds;
        private AbilitySpec? OwnedAbility(Guid actor, string abilityId)
        {
            // Returns null when the actor's list lacks the id or the catalog has no ability with
            // it.
            var binding = map.ByEntity(actor); return AbilityIds(binding).Contains(abilityId, StringComparer.Ordinal) ? content.AbilityCatalog.Abilities.FirstOrDefault(a=>a.Id==abilityId) : null;
        }
        private void CheckRoot(F02Root? root, Guid target)
        {
            if (root is null) return;
            // For example, two remaining activations pass under a source ability lasting three,
            // while four fail; zero always fails.
            Need(root.Id == "status.root" && root.TargetEntityId == target && root.RemainingOwnActivations > 0);
            var ability = OwnedAbility(root.SourceEntityId, root.SourceAbilityId); Need(ability?.Root is not null && root.RemainingOwnActivations <= ability.Root.DurationActivations);
        }
        internal void CheckState(F02State state)
        {
            // Periodic statuses must be on exactly when a kit snapshot is present, and elemental
            // affinity must be off.
            Need(state is not null && state.Units.Count == map.Bindings.Count && state.UsesDynamicInitiative && state.UsesPeriodicStatuses == (state.KitSnapshot is not null) && state.UsesElementalAffinity == false);
            var ids = new HashSet<Guid>(); var occupied=new HashSet<GridCoordinate>();
            foreach (F02Unit unit in state.Units)
            {
                var binding = map.ByEntity(unit.EntityId); var placement = placements[binding.KernelUnitId]; var kit = binding.Team==CombatTeam.Player ? map.PlayerKit(unit.EntityId) : null;
                // Max HP and MP come from the player kit, else placement stats; the equal count
                // plus set equality rejects lists like [a,a] against [a,b].
                Need(ids.Add(unit.EntityId) && unit.Team == binding.Team && unit.MaxHP == (kit?.MaxHP ?? placement.Stats.MaxHP) && unit.MaxMP == (kit?.MaxMP ?? placement.Stats.MaxMP) && unit.HP>=0 && unit.HP<=unit.MaxHP && unit.MP>=0 && unit.MP<=unit.MaxMP && unit.IsAlive==(unit.HP>0) && unit.AbilityIds.Count==AbilityIds(binding).Count && new HashSet<string>(unit.AbilityIds, StringComparer.Ordinal).SetEquals(AbilityIds(binding)));
                // Only living units claim a cell, so dead units may share a cell with each other
                // or the living.
                Position(unit.X,unit.Z); if (unit.IsAlive) Need(occupied.Add(new GridCoordinate(unit.X,unit.Z)));
                // A root may sit only on a living unit while the battle is not completed.
                Need(unit.Root is null || (unit.IsAlive && !state.Completed)); CheckRoot(unit.Root, unit.EntityId);
            }
            // The timeline check is told whether a kit snapshot is present.
            F02ClientProjection.ValidateTimeline(state, state.KitSnapshot is not null);
        }
    }
    internal static class CrossroadsD1CommandFrames
    {
        internal const string Schema = "DALVEREX/CROSSROADS-D1/COMMAND/1";
        internal static F02Intent PlayerIntent(F02JsonValue n, F02ParseBudget budget)
        {
            F02ClientWire.Validate(n, F02WireKind.ClientIntent);
            // Dispatches on the kind text; any other kind throws InvalidDataException.
            return n["kind"].Text switch { "Move"=>F02Intent.Move(F02ClientWire.Int(n["x"]),F02ClientWire.Int(n["z"]),budget),
                "BasicAttack"=>F02Intent.BasicAttack(F02ClientWire.Id(n["targetEntityId"]),budget),
                "UseAbility"=>F02Intent.UseAbility(n["abilityId"].Text,F02ClientWire.Id(n["targetEntityId"]),budget),
                "EndTurn"=>F02Intent.EndTurn(F02ClientWire.FacingValue(n["facing"]),budget),_=>throw new InvalidDataException("Unsupported command intent.")};
        }
        private static void WriteIntent(F02ClientProjection.P1Writer w, F02Intent? intent)
        {
            // A null intent is written as the NpcPolicy marker object instead of a player intent.
            w.Object(2); if (intent is null) { w.String("NpcPolicy",3); w.String("G4/f95/EnemyResponsePolicy",3); return; }
            w.String(intent.Kind,3); switch(intent.Kind){case "Move":w.Int(intent.X!.Value,3);w.Int(intent.Z!.Value,3);break;case "BasicAttack":w.Id(intent.TargetEntityId!.Value,3);break;case "UseAbility":w.String(intent.AbilityId!,3);w.Id(intent.TargetEntityId!.Value,3);break;case "EndTurn":w.String(intent.Facing!.Value.ToString(),3);break;default:throw new InvalidDataException("Unsupported command intent.");}
        }
        internal static byte[] Request(F02ParseBudget budget, Guid account, Guid battle, string context, Guid id, long version, long activation, Guid actor, F02Intent intent)
        {
            // Fields are written in this fixed order, so reordering them changes the encoded
            // bytes.
            using var w=new F02ClientProjection.P1Writer(budget); w.Object(1); w.String("DALVEREX/CROSSROADS-D1/COMMAND-REQUEST/1",2);w.String("QA",2);w.Id(account,2);w.Id(battle,2);w.Hash(context,2);w.Id(id,2);w.Long(version,2);w.Long(activation,2);w.Id(actor,2);WriteIntent(w,intent);return w.Finish();
        }
        internal static byte[] Link(F02ParseBudget budget, string previous, string context, Guid battle, Guid id, long version, int index, Guid actor, long? expectedVersion, long? expectedActivation, long? before, long? after, string pre, string post, F02Intent? intent, IReadOnlyList<F02Fact> facts)
        {
            // Index 0 is tagged PlayerCommand and any other index ServerNpcRoot; facts follow the
            // intent in list order.
            using var w=new F02ClientProjection.P1Writer(budget); w.Object(1); w.String("DALVEREX/CROSSROADS-D1/COMMAND-LINK/1",2);w.Hash(previous,2);w.Hash(context,2);w.Id(battle,2);w.Id(id,2);w.Long(version,2);w.Int(index,2);w.String(index==0?"PlayerCommand":"ServerNpcRoot",2);w.Id(actor,2);w.NullableLong(expectedVersion,2);w.NullableLong(expectedActivation,2);w.NullableLong(before,2);w.NullableLong(after,2);w.Hash(pre,2);w.Hash(post,2);WriteIntent(w,intent);w.Array(facts.Count,2);foreach(F02Fact f in facts)CrossroadsD1Frames.WriteFact(w,f);return w.Finish();
        }
    }
}
