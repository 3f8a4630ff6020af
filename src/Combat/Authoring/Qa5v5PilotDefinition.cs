/*
 * Wraps a SliceEncounterDefinition and holds it to a fixed ten-unit, five-role mirror layout. Both
 * public methods run ValidateSource first. The source must carry one of seven known encounter IDs
 * and a map of the matching size. It must have ten placements whose instance IDs are exactly
 * prefix + team + role suffix, and both teams must use the same UnitDefinition asset in each role.
 * The snapshot comes straight from the source. The presentation data is rebuilt from the source's
 * identities, adding a visual key chosen by encounter ID and role index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Authoring
{
    /// <summary>Developer-only playable 5v5 descriptor with original pilot display identities.</summary>
    public sealed class Qa5v5PilotDefinition : ScriptableObject
    {
        /// <summary>Existing loader-owned Resources asset name.</summary>
        public const string ResourceName = "Qa5v5Pilot";

        /// <summary>Source descriptor ID that must remain unchanged.</summary>
        public const string SourceEncounterId = "encounter.qa.pilot5v5";

        /// <summary>Production candidate descriptor Resources asset name.</summary>
        public const string CrossroadsResourceName = "Qa5v5Crossroads";

        /// <summary>Production candidate descriptor ID.</summary>
        public const string CrossroadsEncounterId = "encounter.qa.crossroads5v5.v1";

        /// <summary>Fire-family production candidate descriptor Resources asset name.</summary>
        public const string FireResourceName = "Qa5v5Fire";

        /// <summary>Fire-family production candidate descriptor ID.</summary>
        public const string FireEncounterId = "encounter.qa.fire5v5.v1";

        /// <summary>Water-family production candidate descriptor Resources asset name.</summary>
        public const string WaterResourceName = "Qa5v5Water";

        /// <summary>Water-family production candidate descriptor ID.</summary>
        public const string WaterEncounterId = "encounter.qa.water5v5.v1";

        /// <summary>Wind-family production candidate descriptor Resources asset name.</summary>
        public const string WindResourceName = "Qa5v5Wind";

        /// <summary>Wind-family production candidate descriptor ID.</summary>
        public const string WindEncounterId = "encounter.qa.wind5v5.v1";

        /// <summary>Light-family production candidate descriptor Resources asset name.</summary>
        public const string LightResourceName = "Qa5v5Light";

        /// <summary>Light-family production candidate descriptor ID.</summary>
        public const string LightEncounterId = "encounter.qa.light5v5.v1";

        /// <summary>Dark-family production candidate descriptor Resources asset name.</summary>
        public const string DarkResourceName = "Qa5v5Dark";

        /// <summary>Dark-family production candidate descriptor ID.</summary>
        public const string DarkEncounterId = "encounter.qa.dark5v5.v1";

        /// <summary>
        /// The array index is the role number. FindRole matches it against instance IDs, and every
        /// visual key array is indexed by it, so all six arrays must keep five entries in this same
        /// role order.
        /// </summary>
        private static readonly string[] suffixes =
        {
            "01.knight", "02.archer", "03.mage", "04.priest", "05.wolf"
        };

        /// <summary>
        /// Fallback keys, used for the pilot, crossroads and fire encounters because the selection
        /// chain in CreatePresentationData ends here.
        /// </summary>
        private static readonly string[] visualKeys =
        {
            "character.alpha.knight.fire", "character.alpha.archer.fire",
            "character.alpha.mage.fire", "character.alpha.priest.fire",
            "character.alpha.wolf.fire"
        };

        /// <summary>
        /// Water uses different character names, but each entry still sits at the index of the role
        /// it replaces.
        /// </summary>
        private static readonly string[] waterVisualKeys =
        {
            "character.alpha.lancer.water", "character.alpha.hunter.water",
            "character.alpha.warlock.water", "character.alpha.high-priest.water",
            "character.alpha.fairy.water"
        };

        private static readonly string[] windVisualKeys =
        {
            "character.alpha.knight.wind", "character.alpha.archer.wind",
            "character.alpha.mage.wind", "character.alpha.priest.wind",
            "character.alpha.wolf.wind"
        };

        private static readonly string[] lightVisualKeys =
        {
            "character.alpha.knight.light", "character.alpha.archer.light",
            "character.alpha.mage.light", "character.alpha.priest.light",
            "character.alpha.wolf.light"
        };

        private static readonly string[] darkVisualKeys =
        {
            "character.alpha.knight.dark", "character.alpha.archer.dark",
            "character.alpha.mage.dark", "character.alpha.priest.dark",
            "character.alpha.wolf.dark"
        };

        /// <summary>
        /// Serialized reference checked on every call by ValidateSource, not when the asset loads.
        /// </summary>
        [SerializeField]
        private SliceEncounterDefinition source;

        /// <summary>Existing canonical slice descriptor whose known encounter object graph is reused.</summary>
        public SliceEncounterDefinition Source => source;

        /// <summary>Creates the defensive immutable pilot snapshot.</summary>
        public EncounterSnapshot CreateSnapshot()
        {
            // An invalid source throws here before the source builds anything.
            ValidateSource();
            // This wrapper adds nothing to the snapshot; grid, units and ability catalog all come
            // from the source.
            return source.CreateSnapshot();
        }

        /// <summary>Creates display-only identities paired by instance ID to snapshotted roles.</summary>
        public EncounterPresentationData CreatePresentationData()
        {
            ValidateSource();
            // The source yields one identity per placement, carrying the unit's display name and
            // no visual key.
            EncounterPresentationData presentation = source.CreatePresentationData();
            // ValidateSource already required ten placements with distinct IDs, so this ties the
            // presentation to that same set of ten.
            if (presentation.Units.Count != 10)
            {
                throw new InvalidOperationException(
                    "The pilot requires exactly ten original display identities.");
            }

            var pilotUnits = new List<EncounterPresentationData.UnitIdentity>(10);
            // Iteration order is irrelevant because the rebuilt EncounterPresentationData sorts
            // its units again.
            foreach (EncounterPresentationData.UnitIdentity unit in presentation.Units)
            {
                // The team is discarded; only the role picks the key. Example: under the water ID,
                // "qa5.water.enemy.03.mage" is role 2, which selects
                // "character.alpha.warlock.water".
                int role = FindRole(unit.InstanceId, source.Id, out _);
                // The UnitIdentity constructor checks the visual key with the same nonempty,
                // no-whitespace rule as instance IDs.
                pilotUnits.Add(new EncounterPresentationData.UnitIdentity(
                    unit.InstanceId,
                    unit.DisplayName,
                    (StringComparer.Ordinal.Equals(
                        source.Id, WaterEncounterId) ? waterVisualKeys
                        : StringComparer.Ordinal.Equals(
                            source.Id, WindEncounterId) ? windVisualKeys
                        : StringComparer.Ordinal.Equals(
                            source.Id, LightEncounterId) ? lightVisualKeys
                        : StringComparer.Ordinal.Equals(
                            source.Id, DarkEncounterId) ? darkVisualKeys
                        : visualKeys)[role]));
            }

            return new EncounterPresentationData(pilotUnits);
        }

        private void ValidateSource()
        {
            // The pilot and crossroads IDs expect a 12 by 12 map, and the five element encounters
            // expect 8 by 8. An ID in neither group is rejected below whatever value expected
            // gets.
            bool crossroads = source != null &&
                (StringComparer.Ordinal.Equals(source.Id, SourceEncounterId) ||
                    StringComparer.Ordinal.Equals(
                        source.Id, CrossroadsEncounterId));
            bool authoredMap = source != null &&
                (StringComparer.Ordinal.Equals(source.Id, FireEncounterId) ||
                    StringComparer.Ordinal.Equals(source.Id, WaterEncounterId) ||
                    StringComparer.Ordinal.Equals(source.Id, WindEncounterId) ||
                    StringComparer.Ordinal.Equals(source.Id, LightEncounterId) ||
                    StringComparer.Ordinal.Equals(source.Id, DarkEncounterId));
            int expected = crossroads ? 12 : 8;
            // The null test comes first in the chain, so the member reads after it are not reached
            // for a missing source. Placements is never null because its getter substitutes an
            // empty array.
            if (source == null || (!crossroads && !authoredMap) ||
                source.Map == null ||
                source.Map.Width != expected ||
                source.Map.Depth != expected ||
                source.Placements.Count != 10)
            {
                throw new InvalidOperationException(
                    "QA 5v5 requires an approved authored map and exactly ten placements. Repair the descriptor outside Play.");
            }

            // The set catches repeated instance IDs. The 2 by 5 array records the unit in each
            // team-and-role slot, with row 0 for Player and row 1 for Enemy.
            var instanceIds = new HashSet<string>(StringComparer.Ordinal);
            var unitsByRoleAndTeam = new UnitDefinition[2, 5];
            foreach (SliceEncounterDefinition.PlacementData placement in source.Placements)
            {
                // FindRole throws for any ID outside the ten exact names for this encounter, so a
                // stray placement fails here.
                int role = FindRole(placement.instanceId, source.Id, out CombatTeam team);
                // With ten placements, no duplicates and a team matching the ID, each of the ten
                // slots is filled exactly once.
                if (!instanceIds.Add(placement.instanceId) ||
                    placement.team != team ||
                    placement.unit == null)
                {
                    throw new InvalidOperationException(
                        "QA 5v5 contains a duplicate, missing unit or wrong-team identity.");
                }

                unitsByRoleAndTeam[team == CombatTeam.Player ? 0 : 1, role] =
                    placement.unit;
            }

            // Each role needs the very same asset on both sides, compared by reference; two
            // separate but identical assets are rejected.
            for (int role = 0; role < 5; role++)
            {
                if (unitsByRoleAndTeam[0, role] == null ||
                    unitsByRoleAndTeam[1, role] == null ||
                    unitsByRoleAndTeam[0, role] != unitsByRoleAndTeam[1, role])
                {
                    throw new InvalidOperationException(
                        "QA 5v5 requires the same original role definition on both teams.");
                }
            }
        }

        /// <summary>
        /// Maps an instance ID to its role index and team, or throws. Example: under the crossroads
        /// ID, "qa5.crossroads.player.05.wolf" gives Player and role 4.
        /// </summary>
        private static int FindRole(
            string instanceId,
            string encounterId,
            out CombatTeam team)
        {
            // An unrecognized encounter ID throws before any instance ID is examined.
            string prefix = StringComparer.Ordinal.Equals(encounterId, SourceEncounterId)
                ? "qa5."
                : StringComparer.Ordinal.Equals(encounterId, CrossroadsEncounterId)
                    ? "qa5.crossroads."
                    : StringComparer.Ordinal.Equals(encounterId, FireEncounterId)
                        ? "qa5.fire."
                        : StringComparer.Ordinal.Equals(
                            encounterId, WaterEncounterId) ? "qa5.water."
                        : StringComparer.Ordinal.Equals(
                            encounterId, WindEncounterId) ? "qa5.wind."
                        : StringComparer.Ordinal.Equals(
                            encounterId, LightEncounterId) ? "qa5.light."
                        : StringComparer.Ordinal.Equals(
                            encounterId, DarkEncounterId) ? "qa5.dark."
                        : throw new InvalidOperationException(
                            "Unknown QA encounter descriptor.");
            // Each suffix is tried for both teams in turn; the match must cover the whole string,
            // not just a prefix.
            for (int index = 0; index < suffixes.Length; index++)
            {
                if (StringComparer.Ordinal.Equals(instanceId, prefix + "player." + suffixes[index]))
                {
                    team = CombatTeam.Player;
                    return index;
                }

                if (StringComparer.Ordinal.Equals(instanceId, prefix + "enemy." + suffixes[index]))
                {
                    team = CombatTeam.Enemy;
                    return index;
                }
            }

            // Also reached when the ID carries another encounter's prefix.
            throw new InvalidOperationException(
                "QA 5v5 has an unknown encounter instance ID; visual substitution is forbidden.");
        }
    }
}
