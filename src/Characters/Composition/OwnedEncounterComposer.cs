/*
 * Builds a playable encounter from an authored template by filling its Player slots with units
 * from the owned roster. Non-Player units are copied unchanged; Player slots are sorted by ordinal
 * ID and paired in order with the selected owned IDs, and each filled slot gets stats projected
 * from the unit's character definition, level and ascension rank, plus the ability IDs of the
 * definition's combat kit. Abilities from the template catalog and every used kit are merged into
 * one catalog, where a shared ID must carry identical specs. The result pairs the new snapshot
 * with an EncounterOwnedUnitMap from slot ID to owned ID.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Characters.Composition
{
    public static class OwnedEncounterComposer
    {
        public static OwnedEncounterComposition Compose(
            EncounterSnapshot template,
            IReadOnlyList<OwnedUnitId> selectedOwnedUnitIds,
            OwnedRoster roster,
            IEnumerable<CharacterDefinition> characterDefinitions,
            IEnumerable<CombatKitBinding> combatKitBindings,
            AscensionModifierTable ascensionModifierTable)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (selectedOwnedUnitIds == null)
            {
                throw new ArgumentNullException("selectedOwnedUnitIds");
            }

            if (roster == null)
            {
                throw new ArgumentNullException("roster");
            }

            if (characterDefinitions == null)
            {
                throw new ArgumentNullException("characterDefinitions");
            }

            if (combatKitBindings == null)
            {
                throw new ArgumentNullException("combatKitBindings");
            }

            if (ascensionModifierTable == null)
            {
                throw new ArgumentNullException("ascensionModifierTable");
            }

            // Both indexes reject null and duplicate IDs up front, so a bad entry fails
            // composition even if no selected unit would use it.
            Dictionary<CharacterDefinitionId, CharacterDefinition> definitions =
                IndexDefinitions(characterDefinitions);
            Dictionary<string, CombatKitBinding> bindingsByKitId = IndexBindings(combatKitBindings);

            var playerSlots = new List<EncounterUnitSnapshot>();
            var retainedUnits = new List<EncounterUnitSnapshot>();
            // Only Player-team slots are replaced; units on every other team are kept, with their
            // stats rebuilt into new CombatStats objects.
            foreach (EncounterUnitSnapshot unit in template.Units)
            {
                if (unit.Team == CombatTeam.Player)
                {
                    playerSlots.Add(unit);
                }
                else
                {
                    retainedUnits.Add(CopyUnit(unit));
                }
            }

            // This sets the pairing rule: selection i fills the i-th slot in ordinal ID order, not
            // template order. With slots authored as "p2", "p1" and selections [A, B], "p1"
            // receives A and "p2" receives B.
            playerSlots.Sort(delegate(
                EncounterUnitSnapshot left,
                EncounterUnitSnapshot right)
            {
                return StringComparer.Ordinal.Compare(left.Id, right.Id);
            });

            // Every slot must be filled and no extra units may be brought; three slots with two
            // selections throws.
            if (selectedOwnedUnitIds.Count != playerSlots.Count)
            {
                throw new ArgumentException(
                    "Selected owned-unit count must exactly match the authored Player-slot count.",
                    "selectedOwnedUnitIds");
            }

            var orderedSelections = new OwnedUnitId[selectedOwnedUnitIds.Count];
            var usedSelections = new HashSet<OwnedUnitId>();
            // Each selection must be valid, unique within the list and present in the roster; all
            // are checked before any unit is built.
            for (int index = 0; index < orderedSelections.Length; index += 1)
            {
                OwnedUnitId ownedUnitId = selectedOwnedUnitIds[index];
                if (!ownedUnitId.IsValid)
                {
                    throw new ArgumentException(
                        "Selected owned-unit IDs must be valid.",
                        "selectedOwnedUnitIds");
                }

                if (!usedSelections.Add(ownedUnitId))
                {
                    throw new ArgumentException(
                        "Owned unit ID '" + ownedUnitId.Value +
                        "' cannot be selected more than once.",
                        "selectedOwnedUnitIds");
                }

                OwnedUnit unused;
                if (!roster.TryGet(ownedUnitId, out unused))
                {
                    throw new ArgumentException(
                        "Selected owned unit '" + ownedUnitId.Value +
                        "' does not exist in the roster.",
                        "selectedOwnedUnitIds");
                }

                orderedSelections[index] = ownedUnitId;
            }

            // Template abilities enter first; a kit ability with the same ID must then match the
            // template spec field for field or composition throws.
            var mergedAbilities = new Dictionary<string, AbilitySpec>(StringComparer.Ordinal);
            foreach (AbilitySpec ability in template.AbilityCatalog.Abilities)
            {
                MergeAbility(mergedAbilities, ability);
            }

            // Output order: retained non-Player units in template order, then the filled Player
            // units in sorted slot order.
            var encounterUnits = new List<EncounterUnitSnapshot>(template.Units.Count);
            encounterUnits.AddRange(retainedUnits);
            var encounterMap = new List<KeyValuePair<string, OwnedUnitId>>(playerSlots.Count);

            for (int index = 0; index < playerSlots.Count; index += 1)
            {
                EncounterUnitSnapshot slot = playerSlots[index];
                OwnedUnitId ownedUnitId = orderedSelections[index];
                OwnedUnit owned;
                // The unit's presence was already confirmed in the selection loop, so the return
                // value is not checked again.
                roster.TryGet(ownedUnitId, out owned);

                CharacterDefinition definition;
                // The definition is reached through the owned unit, and the kit through the
                // definition's CombatKitId; a missing link at either step throws naming the
                // missing ID.
                if (!definitions.TryGetValue(owned.CharacterDefinitionId, out definition))
                {
                    throw new ArgumentException(
                        "Character definition '" + owned.CharacterDefinitionId.Value +
                        "' is missing.",
                        "characterDefinitions");
                }

                CombatKitBinding binding;
                if (!bindingsByKitId.TryGetValue(definition.CombatKitId, out binding))
                {
                    throw new ArgumentException(
                        "Combat-kit binding '" + definition.CombatKitId + "' is missing.",
                        "combatKitBindings");
                }

                // A kit shared by several selected units is merged once per unit; identical
                // repeats are dropped by MergeAbility after a comparison.
                foreach (AbilitySpec ability in binding.Abilities)
                {
                    MergeAbility(mergedAbilities, ability);
                }

                // Stats come solely from growth, level, ascension rank and the table; the slot's
                // authored stats and ability IDs are discarded, while its Id, coordinate and
                // facing are kept.
                CombatStats projectedStats = CombatStatProjection.Project(
                    definition.Growth,
                    owned.Level,
                    owned.AscensionRank,
                    ascensionModifierTable);

                encounterUnits.Add(new EncounterUnitSnapshot(
                    slot.Id,
                    CombatTeam.Player,
                    slot.StartingCoordinate,
                    slot.Facing,
                    projectedStats,
                    binding.AbilityIds));

                encounterMap.Add(new KeyValuePair<string, OwnedUnitId>(
                    slot.Id,
                    ownedUnitId));
            }

            // The grid is rebuilt cell by cell, so the snapshot does not share GridCell objects
            // with the template.
            AbilityCatalog catalog = CreateCatalog(mergedAbilities);
            EncounterSnapshot snapshot = new EncounterSnapshot(
                CopyGrid(template.Grid),
                encounterUnits,
                catalog);

            // The composition constructor re-checks that every Player unit in the snapshot has an
            // entry in this map.
            var map = new EncounterOwnedUnitMap(encounterMap);
            return new OwnedEncounterComposition(snapshot, map);
        }

        private static Dictionary<CharacterDefinitionId, CharacterDefinition> IndexDefinitions(
            IEnumerable<CharacterDefinition> definitions)
        {
            var output = new Dictionary<CharacterDefinitionId, CharacterDefinition>();
            foreach (CharacterDefinition definition in definitions)
            {
                if (definition == null)
                {
                    throw new ArgumentException(
                        "Character definitions cannot contain null.",
                        "definitions");
                }

                if (!output.TryAdd(definition.Id, definition))
                {
                    throw new ArgumentException(
                        "Character definition IDs must be unique; duplicate ID '" +
                        definition.Id.Value + "'.",
                        "definitions");
                }
            }

            return output;
        }

        private static Dictionary<string, CombatKitBinding> IndexBindings(
            IEnumerable<CombatKitBinding> bindings)
        {
            var output = new Dictionary<string, CombatKitBinding>(StringComparer.Ordinal);
            foreach (CombatKitBinding binding in bindings)
            {
                if (binding == null)
                {
                    throw new ArgumentException(
                        "Combat-kit bindings cannot contain null.",
                        "bindings");
                }

                if (!output.TryAdd(binding.CombatKitId, binding))
                {
                    throw new ArgumentException(
                        "Combat-kit binding IDs must be unique; duplicate ID '" +
                        binding.CombatKitId + "'.",
                        "bindings");
                }
            }

            return output;
        }

        /// <summary>
        /// Stores a copy keyed by Id, first seen wins; a later spec with the same Id is dropped if
        /// AreSemanticallyEqual accepts it and otherwise throws an ArgumentException with no
        /// parameter name.
        /// </summary>
        private static void MergeAbility(
            Dictionary<string, AbilitySpec> abilitiesById,
            AbilitySpec ability)
        {
            AbilitySpec copy = CombatKitBinding.CopyAbility(ability);
            AbilitySpec existing;
            if (abilitiesById.TryGetValue(copy.Id, out existing))
            {
                if (!CombatKitBinding.AreSemanticallyEqual(existing, copy))
                {
                    throw new ArgumentException(
                        "Conflicting ability specifications use ID '" + copy.Id + "'.");
                }

                return;
            }

            abilitiesById.Add(copy.Id, copy);
        }

        /// <summary>
        /// Catalog order is ordinal by ID, so it is the same whatever order the template and kits
        /// supplied abilities; "BasicAttack" precedes "Heal".
        /// </summary>
        private static AbilityCatalog CreateCatalog(
            Dictionary<string, AbilitySpec> abilitiesById)
        {
            var ids = new List<string>(abilitiesById.Keys);
            ids.Sort(StringComparer.Ordinal);
            var abilities = new AbilitySpec[ids.Count];
            for (int index = 0; index < ids.Count; index += 1)
            {
                abilities[index] = abilitiesById[ids[index]];
            }

            return new AbilityCatalog(abilities);
        }

        /// <summary>
        /// Stats are rebuilt into a new CombatStats; the AbilityIds list is passed on as the same
        /// reference.
        /// </summary>
        private static EncounterUnitSnapshot CopyUnit(EncounterUnitSnapshot unit)
        {
            CombatStats stats = CopyStats(unit.Stats);
            return new EncounterUnitSnapshot(
                unit.Id,
                unit.Team,
                unit.StartingCoordinate,
                unit.Facing,
                stats,
                unit.AbilityIds);
        }

        /// <summary>
        /// Copies each cell's coordinate, elevation, walkability and movement cost into new
        /// GridCell objects and keeps width and depth.
        /// </summary>
        private static CombatGrid CopyGrid(CombatGrid grid)
        {
            var cells = new GridCell[grid.Cells.Count];
            for (int index = 0; index < cells.Length; index += 1)
            {
                GridCell cell = grid.Cells[index];
                cells[index] = new GridCell(
                    cell.Coordinate,
                    cell.Elevation,
                    cell.Walkable,
                    cell.MovementCost);
            }

            return new CombatGrid(grid.Width, grid.Depth, cells);
        }

        private static CombatStats CopyStats(CombatStats stats)
        {
            return new CombatStats(
                stats.MaxHP,
                stats.MaxMP,
                stats.PhysicalAttack,
                stats.MagicAttack,
                stats.PhysicalDefense,
                stats.MagicDefense,
                stats.AGI,
                stats.Movement);
        }
    }
}
