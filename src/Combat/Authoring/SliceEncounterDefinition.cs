/*
 * Authored encounter made of a map reference and an array of unit placements. CreateSnapshot
 * checks the ID, map and placements, builds the grid, and asks each placement's UnitDefinition for
 * a unit snapshot plus its ability assets and specs. It merges those specs into one catalog keyed
 * by ability ID, sorted ordinally, and rejects two distinct assets that share an ID.
 * CreatePresentationData pairs each placement's instance ID with its unit's display name. It
 * checks only the placements, not the encounter ID or the map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Authoring
{
    /// <summary>
    /// Authored immutable encounter content that references a map and unit placements.
    /// </summary>
    public sealed class SliceEncounterDefinition : EncounterDefinition
    {
        /// <summary>One authored encounter instance placement.</summary>
        [Serializable]
        public struct PlacementData
        {
            /// <summary>Stable encounter instance ID.</summary>
            public string instanceId;

            /// <summary>Authored unit definition referenced by this instance.</summary>
            public UnitDefinition unit;

            /// <summary>Initial combat team.</summary>
            public CombatTeam team;

            /// <summary>Initial grid x coordinate.</summary>
            public int x;

            /// <summary>Initial grid z coordinate.</summary>
            public int z;

            /// <summary>Initial facing.</summary>
            public Facing facing;
        }

        [SerializeField]
        private string id = string.Empty;

        [SerializeField]
        private MapDefinition map;

        /// <summary>
        /// A null array reads as empty through Placements, but both creation methods throw on it.
        /// </summary>
        [SerializeField]
        private PlacementData[] placements = Array.Empty<PlacementData>();

        /// <summary>Gets the stable encounter gameplay ID.</summary>
        public string Id => id;

        /// <summary>Gets the referenced authored map.</summary>
        public MapDefinition Map => map;

        /// <summary>Gets the authored unit placements.</summary>
        public IReadOnlyList<PlacementData> Placements
            => Array.AsReadOnly(placements ?? Array.Empty<PlacementData>());

        /// <inheritdoc />
        public override EncounterSnapshot CreateSnapshot()
        {
            AuthoredGameplayId.Validate(id, nameof(SliceEncounterDefinition));
            if (map == null)
            {
                throw new InvalidOperationException("Slice encounter map reference is required.");
            }

            if (placements == null)
            {
                throw new InvalidOperationException(
                    "Slice encounter placements are required.");
            }
            // The grid is built before any unit, so map errors surface first.
            CombatGrid grid = map.CreateGrid();
            var units = new List<EncounterUnitSnapshot>(placements.Length);
            // Both dictionaries use the spec ID as key. One remembers the asset that first
            // produced an ID, and the other keeps that first spec for the catalog.
            var definitionsByAbilityId = new Dictionary<string, AbilityDefinition>(
                StringComparer.Ordinal);
            var specsByAbilityId = new Dictionary<string, AbilitySpec>(
                StringComparer.Ordinal);
            for (int index = 0; index < placements.Length; index++)
            {
                PlacementData placement = placements[index];
                if (placement.unit == null)
                {
                    throw new InvalidOperationException(
                        $"Slice encounter placement at index {index} requires a UnitDefinition reference.");
                }

                // The internal overload returns definitions and specs aligned by index with the
                // unit's ability list.
                EncounterUnitSnapshot snapshot = placement.unit.CreateUnitSnapshot(
                    placement.instanceId,
                    placement.team,
                    new GridCoordinate(placement.x, placement.z),
                    placement.facing,
                    out AbilityDefinition[] definitions,
                    out AbilitySpec[] specs);
                units.Add(snapshot);
                for (int abilityIndex = 0; abilityIndex < definitions.Length;
                    abilityIndex++)
                {
                    AbilityDefinition definition = definitions[abilityIndex];
                    AbilitySpec spec = specs[abilityIndex];
                    // The same asset on several units is accepted and its first spec kept. Two
                    // distinct assets with one ID throw, even if their contents match.
                    if (definitionsByAbilityId.TryGetValue(spec.Id,
                        out AbilityDefinition existingDefinition))
                    {
                        if (!ReferenceEquals(existingDefinition, definition))
                        {
                            throw new InvalidOperationException(
                                $"Conflicting AbilityDefinition assets use gameplay ID '{spec.Id}'.");
                        }
                    }
                    else
                    {
                        definitionsByAbilityId.Add(spec.Id, definition);
                        specsByAbilityId.Add(spec.Id, spec);
                    }
                }
            }

            // The ordinal sort makes the catalog independent of placement order. Example: "aura",
            // "BasicAttack", "Fire" become "BasicAttack", "Fire", "aura", since uppercase letters
            // sort before lowercase.
            var abilityIds = new List<string>(specsByAbilityId.Keys);
            abilityIds.Sort(StringComparer.Ordinal);
            var abilityCatalog = new AbilitySpec[abilityIds.Count];
            for (int index = 0; index < abilityIds.Count; index++)
            {
                abilityCatalog[index] = specsByAbilityId[abilityIds[index]];
            }

            return new EncounterSnapshot(grid, units, new AbilityCatalog(abilityCatalog));
        }

        /// <inheritdoc />
        public override EncounterPresentationData CreatePresentationData()
        {
            if (placements == null)
            {
                throw new InvalidOperationException(
                    "Slice encounter placements are required.");
            }

            // Identities keep placement order here; the EncounterPresentationData constructor
            // sorts them and rejects duplicate instance IDs.
            var units = new EncounterPresentationData.UnitIdentity[placements.Length];
            for (int index = 0; index < placements.Length; index++)
            {
                PlacementData placement = placements[index];
                if (placement.unit == null)
                {
                    throw new InvalidOperationException(
                        $"Slice encounter placement at index {index} requires a UnitDefinition reference.");
                }

                // The UnitIdentity constructor validates the instance ID and display name; no
                // visual key is set.
                units[index] = new EncounterPresentationData.UnitIdentity(
                    placement.instanceId,
                    placement.unit.DisplayName);
            }

            return new EncounterPresentationData(units);
        }
    }
}
