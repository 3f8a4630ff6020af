/*
 * Pairs a composed EncounterSnapshot with its owned-unit map and rejects the pair unless every
 * Player unit's ID resolves in the map and the map's entry count equals the Player unit count, so
 * a map with extra entries is also rejected.
 */
using System;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Characters.Composition
{
    public sealed class OwnedEncounterComposition
    {
        public EncounterSnapshot Snapshot { get; }
        public EncounterOwnedUnitMap OwnedUnitMap { get; }

        public OwnedEncounterComposition(
            EncounterSnapshot snapshot,
            EncounterOwnedUnitMap ownedUnitMap)
        {
            Snapshot = snapshot ?? throw new ArgumentNullException("snapshot");
            OwnedUnitMap = ownedUnitMap ?? throw new ArgumentNullException("ownedUnitMap");

            int playerCount = 0;
            foreach (EncounterUnitSnapshot unit in Snapshot.Units)
            {
                if (unit.Team != CombatTeam.Player)
                {
                    continue;
                }

                playerCount += 1;
                Progression.OwnedUnitId ownedUnitId;
                // TryGet also validates the ID, so a Player unit whose ID is empty or contains
                // whitespace throws from the map rather than reaching this message.
                if (!OwnedUnitMap.TryGet(unit.Id, out ownedUnitId))
                {
                    throw new ArgumentException(
                        "Owned-unit map is missing Player encounter ID '" + unit.Id + "'.",
                        "ownedUnitMap");
                }
            }

            if (OwnedUnitMap.Count != playerCount)
            {
                throw new ArgumentException(
                    "Owned-unit map must contain exactly one entry for every Player unit.",
                    "ownedUnitMap");
            }
        }
    }
}
