/*
 * Turns five captured player units into frozen witnesses and a combat opening, checked against
 * pinned content. An instance exists only when the caller's content pin, and the optional balance
 * pin, match the expected values. Its constructor builds one ability catalog from the legacy
 * abilities plus every kit active. ResolveFive validates the captures, matches each to a
 * definition by id and revision, derives level from total XP, projects stats, applies equipment
 * and then the kit passive, and records one witness per slot. CreateOpening places those witnesses
 * beside the NPCs in a new combat state, and ReopenFrozen rebuilds from stored captures and
 * rejects any witness whose recomputed values differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Characters.CombatKits
{
    public sealed class AlphaKitCapturedUnit
    {
        /// <summary>
        /// Position 0 to 4; ResolveFive requires it to equal the capture's index in the list it is
        /// given.
        /// </summary>
        public int Slot { get; }
        public Guid InstanceId { get; }
        public string DefinitionId { get; }
        public int DefinitionRevision { get; }
        public int TotalXp { get; }
        public AlphaEquipmentLoadout Equipment { get; }

        /// <summary>
        /// Overload for a capture without equipment; it delegates with a null loadout.
        /// </summary>
        public AlphaKitCapturedUnit(int slot, Guid instanceId, string definitionId, int revision, int totalXp)
            : this(slot, instanceId, definitionId, revision, totalXp, null)
        {
        }

        public AlphaKitCapturedUnit(
            int slot,
            Guid instanceId,
            string definitionId,
            int revision,
            int totalXp,
            AlphaEquipmentLoadout equipment)
        {
            // Rejects a slot outside 0..4, an empty Guid, a null or empty definition id, a
            // revision of zero or less, and total XP below 0 or above 240100; for example slot 5
            // or totalXp -1 throws.
            if (slot < 0 || slot >= 5 || instanceId == Guid.Empty || string.IsNullOrEmpty(definitionId) ||
                revision <= 0 || totalXp < 0 || totalXp > 240100)
            {
                throw new ArgumentException("Invalid original unit capture.");
            }
            // A loadout given here must carry this unit's instance id, so one unit's equipment
            // cannot be attached to another unit's capture.
            if (equipment != null && equipment.UnitId != instanceId)
            {
                throw new ArgumentException("Equipment must bind the same captured unit.");
            }
            Slot = slot;
            InstanceId = instanceId;
            DefinitionId = definitionId;
            DefinitionRevision = revision;
            TotalXp = totalXp;
            Equipment = equipment;
        }
    }

    /// <summary>Frozen migration evidence: read once, never decide live authority later.</summary>
    public sealed class AlphaKitWitness
    {
        /// <summary>
        /// The input record is kept so that ReopenFrozen can feed the same captures back through
        /// CreateOpening.
        /// </summary>
        public AlphaKitCapturedUnit Capture { get; }
        public string ActorId { get; }
        public string SourceSha256 { get; }
        public string KitId { get; }
        /// <summary>
        /// Null for units that have no kit entry; it is the only string the constructor does not
        /// require.
        /// </summary>
        public string PassiveId { get; }
        public int Level { get; }
        /// <summary>
        /// Always 0, matching the A0 rank that ResolveFive passes to stat projection.
        /// </summary>
        public int AscensionRank => 0;
        public CombatStats Stats { get; }

        public AlphaKitWitness(
            AlphaKitCapturedUnit capture,
            string actorId,
            string sourceSha256,
            string kitId,
            string passiveId,
            int level,
            CombatStats stats)
        {
            Capture = capture ?? throw new ArgumentNullException(nameof(capture));
            // Level must lie in 1..50 and stats must be present; passiveId is not checked here.
            if (string.IsNullOrEmpty(actorId) || string.IsNullOrEmpty(sourceSha256) ||
                string.IsNullOrEmpty(kitId) || level < 1 ||
                level > 50 || stats == null)
            {
                throw new ArgumentException("Incomplete frozen kit witness.");
            }
            ActorId = actorId;
            SourceSha256 = sourceSha256;
            KitId = kitId;
            PassiveId = passiveId;
            Level = level;
            Stats = stats;
        }
    }

    /// <summary>Exactly resolves five live units before and after an independently supplied pin.</summary>
    public sealed class AlphaKitProfileLibrary
    {
        /// <summary>
        /// The one content pin the constructor accepts; any other value, including null, throws.
        /// </summary>
        public static string ContentSha256 => "EA33BF4408844206F71C2E5F9E6A226A2AE02BF1C0BAED8779596125B0C9D8A6";
        public const string ArenaSha256 = "70A5B4249973E709369566408F9E1C0EB1440D30B809D954CF5E00D39BADEE1D";
        public const string BaseLibrarySha256 = "20B3AF223548E1AF04AC1B1E50806BD0A7118E3E4F2F18CD9C1B3307873B6CDA";

        /// <summary>
        /// These members read through to the static profile data on each access rather than holding
        /// copies.
        /// </summary>
        public IReadOnlyList<AlphaKitBaseDefinition> Definitions => AlphaKitProfileData.Definitions;
        public bool UsesBalance { get; }
        public AbilityCatalog Abilities { get; }
        public CombatGrid Grid => AlphaKitProfileData.Grid;
        public IReadOnlyList<string> PlayerActors => AlphaKitProfileData.PlayerActors;
        public IReadOnlyList<EncounterUnitSnapshot> Npcs => AlphaKitProfileData.Npcs;

        /// <summary>
        /// Built per instance; ResolveFive uses the level table to map XP to level and the modifier
        /// table during stat projection.
        /// </summary>
        readonly LevelProgressionTable levels = M3InitialLevelProgression.Create();
        readonly AscensionModifierTable modifiers = M3InitialAscensionModifiers.Create();

        /// <summary>
        /// Content pin only, so UsesBalance ends up false and unbalanced growth and equipment rules
        /// apply.
        /// </summary>
        public AlphaKitProfileLibrary(string independentlySelectedContentSha256) : this(independentlySelectedContentSha256, null)
        {
        }

        public AlphaKitProfileLibrary(string independentlySelectedContentSha256, string independentlySelectedBalanceSha256)
        {
            // A non-null balance pin must equal the single expected value; null is the way to opt
            // out of balance.
            if (independentlySelectedBalanceSha256 != null &&
                independentlySelectedBalanceSha256 != "ADBB23EFD43898DE41F3B8FCC59F3AFDE0F6F9925944F9131E56CEA7A215B266")
            {
                throw new ArgumentException("The independently selected balance pin does not match this bundle.");
            }
            // Set before the content check, but a content mismatch still throws, so no instance is
            // produced.
            UsesBalance = independentlySelectedBalanceSha256 != null;
            if (independentlySelectedContentSha256 != ContentSha256)
            {
                throw new ArgumentException("The independently selected profile pin does not match this bundle.");
            }
            // Catalog order is the legacy abilities first, then each kit's actives in catalog
            // order.
            var all = new List<AbilitySpec>(AlphaKitProfileData.LegacyAbilities);
            foreach (AlphaCharacterKitDefinition kit in AlphaCharacterKitCatalog.All)
            {
                foreach (AlphaKitActive active in kit.Actives)
                {
                    all.Add(active.Ability);
                }
            }
            Abilities = new AbilityCatalog(all);
        }

        public IReadOnlyList<AlphaKitWitness> ResolveFive(IReadOnlyList<AlphaKitCapturedUnit> captured)
        {
            if (captured == null || captured.Count != 5)
            {
                throw new ArgumentException("Exactly five original captures required.");
            }
            // Loadouts are validated together only when at least one capture has equipment; null
            // captures map to null entries here and are rejected in the loop below.
            if (captured.Any(c => c?.Equipment != null))
            {
                AlphaEquipmentLoadout.ValidateFive(captured.Select(c => c?.Equipment).ToArray());
            }
            var witnesses = new AlphaKitWitness[5];
            var instances = new HashSet<Guid>();
            for (int slot = 0; slot < 5; slot++)
            {
                AlphaKitCapturedUnit input = captured[slot];
                // HashSet.Add returns false on a repeat, so a second capture with an already seen
                // instance id fails here, as does a slot number that differs from its index.
                if (input == null || input.Slot != slot || !instances.Add(input.InstanceId))
                {
                    throw new ArgumentException("Captures must retain slot order and distinct instance identities.");
                }
                // SingleOrDefault also throws if more than one definition shares this id and
                // revision.
                AlphaKitBaseDefinition definition = Definitions.SingleOrDefault(
                    d => d.Id == input.DefinitionId && d.Revision == input.DefinitionRevision);
                if (definition == null)
                {
                    throw new ArgumentException("Definition/revision is outside this exact profile.");
                }
                int level = levels.GetLevelForTotalExperience(input.TotalXp);
                // Projection always uses AscensionRank.A0, which is why AscensionRank on the
                // witness is fixed at 0.
                CombatStats stats = CombatStatProjection.Project(
                    UsesBalance ? AlphaBattleBalance.GrowthFor(definition.Id, definition.Revision, definition.SourceSha256) : definition.Growth,
                    level,
                    AscensionRank.A0,
                    modifiers);
                // Order matters: projected base stats, then equipment, then the kit passive
                // applied to the equipped result.
                if (input.Equipment != null)
                {
                    stats = UsesBalance
                        ? AlphaBattleBalance.ResolveEquipment(stats, input.Equipment.Items)
                        : AlphaEquipmentRules.Resolve(stats, input.Equipment.Items);
                }
                // The kit is found by definition id alone, so the next check requires its revision
                // and source hash to match the definition before its passive is used.
                AlphaCharacterKitDefinition kit = AlphaCharacterKitCatalog.All.SingleOrDefault(
                    k => k.DefinitionId == definition.Id);
                if (kit != null)
                {
                    if (kit.DefinitionRevision != definition.Revision || kit.SourceSha256 != definition.SourceSha256)
                    {
                        throw new InvalidOperationException("Original source binding diverged.");
                    }
                    stats = kit.Passive.ProjectBase(stats);
                }
                // Actor ids are taken by slot from PlayerActors; without a kit, the kit id falls
                // back to the definition's legacy kit id and the passive id is null.
                witnesses[slot] = new AlphaKitWitness(
                    input, PlayerActors[slot], definition.SourceSha256, kit?.KitId ?? definition.LegacyKitId,
                    kit?.Passive.Id, level, stats);
            }
            return Array.AsReadOnly(witnesses);
        }

        public Opening CreateOpening(IReadOnlyList<AlphaKitCapturedUnit> captured)
        {
            // All validation happens in ResolveFive before any combat state is built.
            IReadOnlyList<AlphaKitWitness> resolved = ResolveFive(captured);
            // Units list holds the NPCs first, then the five players in slot order.
            var units = new List<EncounterUnitSnapshot>(Npcs);
            for (int slot = 0; slot < 5; slot++)
            {
                AlphaKitWitness witness = resolved[slot];
                EncounterUnitSnapshot placement = AlphaKitProfileData.PlayerPlacements[slot];
                AlphaCharacterKitDefinition kit = AlphaCharacterKitCatalog.All.SingleOrDefault(
                    k => k.DefinitionId == witness.Capture.DefinitionId);
                // Without a kit, the unit's ability ids come from this definition's legacy list.
                AlphaKitBaseDefinition definition = Definitions.Single(d => d.Id == witness.Capture.DefinitionId);
                units.Add(new EncounterUnitSnapshot(
                    witness.ActorId,
                    CombatTeam.Player,
                    placement.StartingCoordinate,
                    placement.Facing,
                    witness.Stats,
                    kit?.AbilityIds ?? definition.LegacyAbilityIds));
            }
            // The opening pairs the new state, built with QaV1 initiative and periodic status
            // options given an empty list, with the witnesses it was built from.
            return new Opening(new CombatState(
                new EncounterSnapshot(Grid, units, Abilities),
                DynamicInitiativeOptions.QaV1,
                new PeriodicStatusOptions(Array.Empty<string>())),
                resolved);
        }

        /// <summary>
        /// Rebuilds an opening from stored witnesses and proves that current data still yields the
        /// same results.
        /// </summary>
        public Opening ReopenFrozen(IReadOnlyList<AlphaKitWitness> original)
        {
            if (original == null || original.Count != 5 || original.Any(w => w == null))
            {
                throw new ArgumentException("Frozen original witness required.");
            }
            // Only the captures are reused; every other witness field is recomputed and compared
            // against the stored one.
            Opening reopened = CreateOpening(original.Select(w => w.Capture).ToArray());
            for (int i = 0; i < 5; i++)
            {
                AlphaKitWitness a = original[i];
                AlphaKitWitness b = reopened.Witnesses[i];
                // Stats are compared through Vector, so only those eight values count; any
                // difference in them or in the string and level fields throws.
                if (a.ActorId != b.ActorId || a.SourceSha256 != b.SourceSha256 || a.KitId != b.KitId ||
                    a.PassiveId != b.PassiveId || a.Level != b.Level ||
                    !Vector(a.Stats).SequenceEqual(Vector(b.Stats)))
                {
                    throw new ArgumentException("Frozen witness was changed.");
                }
            }
            return reopened;
        }

        /// <summary>
        /// Fixed order of eight stats so that two stat sets can be compared element by element.
        /// </summary>
        static int[] Vector(CombatStats s)
        {
            return new[]
            {
                s.MaxHP, s.MaxMP, s.PhysicalAttack, s.MagicAttack,
                s.PhysicalDefense, s.MagicDefense, s.AGI, s.Movement
            };
        }

        /// <summary>
        /// Result of CreateOpening: the combat state together with the five witnesses it was built
        /// from.
        /// </summary>
        public sealed class Opening
        {
            public CombatState State { get; }
            public IReadOnlyList<AlphaKitWitness> Witnesses { get; }

            /// <summary>
            /// Internal, so openings are only created inside this assembly, here by CreateOpening.
            /// </summary>
            internal Opening(CombatState state, IReadOnlyList<AlphaKitWitness> witnesses)
            {
                State = state;
                Witnesses = witnesses;
            }
        }
    }

    /// <summary>
    /// One unit definition: identity, source hash, legacy kit and abilities, and stat growth.
    /// </summary>
    public sealed class AlphaKitBaseDefinition
    {
        public string Id { get; }
        public int Revision { get; }
        public string SourceSha256 { get; }
        public string LegacyKitId { get; }
        public CombatStatGrowth Growth { get; }
        public IReadOnlyList<string> LegacyAbilityIds { get; }

        public AlphaKitBaseDefinition(
            string id,
            int revision,
            string sourceSha256,
            string legacyKitId,
            CombatStats levelOne,
            CombatStats levelFifty,
            string[] legacyAbilities)
        {
            Id = id;
            Revision = revision;
            SourceSha256 = sourceSha256;
            LegacyKitId = legacyKitId;
            // Growth is built from the level 1 and level 50 stat sets that ResolveFive projects
            // from.
            Growth = new CombatStatGrowth(levelOne, levelFifty);
            // The array is cloned, so later changes to the caller's array do not alter this list.
            LegacyAbilityIds = Array.AsReadOnly((string[])legacyAbilities.Clone());
        }
    }
}
