/*
 * Tracks one unit's live state during an encounter, starting from an EncounterUnitSnapshot whose
 * stats and ability list it copies. The unit begins with full HP and MP. Position, facing, HP and
 * MP change only through the internal Apply and Spend methods. These keep HP between 0 and MaxHP
 * and never let MP drop below zero. MaxHP, AGI and the other derived properties read through the
 * copied stats.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    public sealed class CombatUnit
    {
        public string Id { get; }
        public CombatTeam Team { get; }
        public GridCoordinate Coordinate { get; private set; }
        public Facing Facing { get; private set; }
        public CombatStats Stats { get; }
        public IReadOnlyList<string> AbilityIds { get; }
        public int MaxHP => Stats.MaxHP;
        public int CurrentHP { get; private set; }
        public int MaxMP => Stats.MaxMP;
        public int CurrentMP { get; private set; }
        public int MovementAllowance => Stats.Movement;
        public int AGI => Stats.AGI;
        public int BasicAttackDamage => Stats.PhysicalAttack;
        public bool IsAlive => CurrentHP > 0;

        internal void ApplyMove(GridCoordinate coordinate)
        {
            Coordinate = coordinate;
        }

        internal void ApplyFacing(Facing facing)
        {
            Facing = facing;
        }

        internal void ApplyDamage(int damage)
        {
            // Damage beyond the remaining HP stops at zero, so 30 damage on 20 HP leaves 0 and
            // IsAlive becomes false.
            CurrentHP = Math.Max(0, CurrentHP - damage);
        }

        internal void SpendMP(int amount)
        {
            // Spending more than is left throws rather than clamping, so callers must compare a
            // cost with CurrentMP first; spending 5 from 3 throws.
            if (amount < 0 || amount > CurrentMP) throw new ArgumentOutOfRangeException(nameof(amount));
            CurrentMP -= amount;
        }

        internal void ApplyHealing(int healing)
        {
            if (healing < 0) throw new ArgumentOutOfRangeException(nameof(healing));
            // The sum is taken in long so a huge heal cannot wrap around; 90 HP healed by
            // int.MaxValue with MaxHP 100 ends at 100.
            CurrentHP = (int)Math.Min(MaxHP, (long)CurrentHP + healing);
        }

        internal CombatUnit(EncounterUnitSnapshot definition)
        {
            Id = definition.Id;
            Team = definition.Team;
            Coordinate = definition.StartingCoordinate;
            Facing = definition.Facing;
            // The stats and ability IDs are copied, so this unit holds its own instances rather
            // than the snapshot's.
            Stats = definition.Stats.Copy();
            var abilities = new string[definition.AbilityIds.Count];
            for (int index = 0; index < abilities.Length; index++)
            {
                abilities[index] = definition.AbilityIds[index];
            }
            AbilityIds = Array.AsReadOnly(abilities);
            CurrentHP = Stats.MaxHP;
            CurrentMP = Stats.MaxMP;
        }
    }
}
