/*
 * Records the winning team and splits the given units into survivors and defeated by IsAlive at
 * construction time, each list sorted ordinally.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    /// <summary>Completed skirmish outcome.</summary>
    public sealed class BattleResult
    {
        public CombatTeam WinningTeam { get; }
        public IReadOnlyList<string> SurvivingUnitIds { get; }
        public IReadOnlyList<string> DefeatedUnitIds { get; }

        internal BattleResult(CombatTeam winningTeam, IReadOnlyList<CombatUnit> units)
        {
            WinningTeam = winningTeam;
            var survivors = new List<string>();
            var defeated = new List<string>();
            foreach (CombatUnit unit in units)
                (unit.IsAlive ? survivors : defeated).Add(unit.Id);
            survivors.Sort(StringComparer.Ordinal);
            defeated.Sort(StringComparer.Ordinal);
            SurvivingUnitIds = survivors.AsReadOnly();
            DefeatedUnitIds = defeated.AsReadOnly();
        }
    }
}
