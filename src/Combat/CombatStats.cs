/*
 * Holds a unit's eight fixed combat numbers and rejects out-of-range values in the constructor, so
 * every instance has passed these checks. Maximum HP, physical attack and AGI must be at least 1.
 * MP, magic attack, both defenses and movement may be zero but never negative. No property has a
 * setter, so a stat block never changes after construction, and holders take their own instance
 * through Copy.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public sealed class CombatStats
    {
        public int MaxHP { get; }
        public int MaxMP { get; }
        public int PhysicalAttack { get; }
        public int MagicAttack { get; }
        public int PhysicalDefense { get; }
        public int MagicDefense { get; }
        public int AGI { get; }
        public int Movement { get; }

        public CombatStats(
            int maxHP,
            int maxMP,
            int physicalAttack,
            int magicAttack,
            int physicalDefense,
            int magicDefense,
            int agi,
            int movement)
        {
            // Every check runs before any property is set, so a bad argument throws
            // ArgumentOutOfRangeException and no partly filled object escapes; for example maxHP 0
            // fails here while maxMP 0 passes.
            if (maxHP <= 0) throw new ArgumentOutOfRangeException(nameof(maxHP), "Maximum HP must be positive.");
            if (maxMP < 0) throw new ArgumentOutOfRangeException(nameof(maxMP), "Maximum MP cannot be negative.");
            if (physicalAttack <= 0) throw new ArgumentOutOfRangeException(nameof(physicalAttack), "Physical attack must be positive.");
            if (magicAttack < 0) throw new ArgumentOutOfRangeException(nameof(magicAttack), "Magic attack cannot be negative.");
            if (physicalDefense < 0) throw new ArgumentOutOfRangeException(nameof(physicalDefense), "Physical defense cannot be negative.");
            if (magicDefense < 0) throw new ArgumentOutOfRangeException(nameof(magicDefense), "Magic defense cannot be negative.");
            if (agi <= 0) throw new ArgumentOutOfRangeException(nameof(agi), "AGI must be positive.");
            if (movement < 0) throw new ArgumentOutOfRangeException(nameof(movement), "Movement cannot be negative.");

            MaxHP = maxHP;
            MaxMP = maxMP;
            PhysicalAttack = physicalAttack;
            MagicAttack = magicAttack;
            PhysicalDefense = physicalDefense;
            MagicDefense = magicDefense;
            AGI = agi;
            Movement = movement;
        }

        /// <summary>
        /// Copy goes through the public constructor, so the new instance is re-validated and is
        /// separate from this one.
        /// </summary>
        internal CombatStats Copy() => new CombatStats(
            MaxHP,
            MaxMP,
            PhysicalAttack,
            MagicAttack,
            PhysicalDefense,
            MagicDefense,
            AGI,
            Movement);
    }
}
