/*
 * Computes a unit's stats for a level and Ascension rank from its two stat anchors. Each of the
 * seven scaled stats is first linearly interpolated between the Level 1 and Level 50 values using
 * truncating integer division. It is then raised by the rank's percentage with a second truncating
 * division, while Movement skips both steps. Arithmetic runs in long inside checked contexts, so
 * an out-of-range result throws OverflowException instead of wrapping.
 */
using System;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Exact integer stat projection from native level anchors through Ascension.
    /// Element, rarity, and Movement are not modified by progression.
    /// </summary>
    public static class CombatStatProjection
    {
        /// <summary>
        /// Projects level anchors to exact per-stat integer-floor results, then
        /// applies the native-value percentage for the supplied Ascension rank.
        /// Movement is copied from the authored anchors without modification.
        /// </summary>
        public static CombatStats Project(
            CombatStatGrowth growth,
            int level,
            AscensionRank ascensionRank,
            AscensionModifierTable ascensionModifiers)
        {
            if (growth == null)
            {
                throw new ArgumentNullException(nameof(growth));
            }

            if (ascensionModifiers == null)
            {
                throw new ArgumentNullException(nameof(ascensionModifiers));
            }

            // The level range comes from LevelProgressionTable's constants, matching the levels an
            // owned unit can report.
            if (level < LevelProgressionTable.MinimumLevel ||
                level > LevelProgressionTable.MaximumLevel)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(level),
                    $"Level must be between {LevelProgressionTable.MinimumLevel} and " +
                    $"{LevelProgressionTable.MaximumLevel}.");
            }

            long percentage = ascensionModifiers.GetPercentage(ascensionRank);
            CombatStats one = growth.LevelOne;
            CombatStats fifty = growth.LevelFifty;

            long maxHp = ApplyAscension(Interpolate(one.MaxHP, fifty.MaxHP, level), percentage);
            long maxMp = ApplyAscension(Interpolate(one.MaxMP, fifty.MaxMP, level), percentage);
            long attack = ApplyAscension(Interpolate(one.PhysicalAttack, fifty.PhysicalAttack, level), percentage);
            long magicAttack = ApplyAscension(Interpolate(one.MagicAttack, fifty.MagicAttack, level), percentage);
            long defense = ApplyAscension(Interpolate(one.PhysicalDefense, fifty.PhysicalDefense, level), percentage);
            long magicDefense = ApplyAscension(Interpolate(one.MagicDefense, fifty.MagicDefense, level), percentage);
            long agi = ApplyAscension(Interpolate(one.AGI, fifty.AGI, level), percentage);

            return checked(new CombatStats(
                (int)maxHp,
                (int)maxMp,
                (int)attack,
                (int)magicAttack,
                (int)defense,
                (int)magicDefense,
                (int)agi,
                one.Movement));
        }

        /// <summary>
        /// Dividing by 49 spans the 49 steps from Level 1 to 50, so Level 1 gives the Level 1 value
        /// and Level 50 gives the Level 50 value exactly. For example, 100 and 590 at Level 25 give
        /// 490 × 24 = 11760, then / 49 = 240, for a result of 340.
        /// </summary>
        private static long Interpolate(int levelOne, int levelFifty, int level)
        {
            long levelDifference = (long)levelFifty - levelOne;
            long numerator = checked(levelDifference * (level - 1));
            return checked(levelOne + numerator / 49);
        }

        /// <summary>
        /// The percentage is added on top of the value, so 20 yields 120%: 340 + 340 × 20 / 100 =
        /// 408. With 4, the result is 340 + 13 = 353 after truncation.
        /// </summary>
        private static long ApplyAscension(long value, long percentage)
        {
            return checked(value + value * percentage / 100);
        }
    }
}
