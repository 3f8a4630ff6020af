/*
 * Pairs the Level 1 and Level 50 raw stats of one character and rejects pairs that
 * CombatStatProjection could not interpolate upward. Both anchors must be non-null, and none of
 * the seven scaled stats may fall from Level 1 to Level 50. Movement must match exactly, since
 * projection copies Movement from the Level 1 anchor.
 */
using System;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Native-rarity Level 1 and Level 50 raw-stat anchors for one Character Definition.
    /// </summary>
    public sealed class CombatStatGrowth
    {
        /// <summary>
        /// Raw combat stats at Level 1.
        /// </summary>
        public CombatStats LevelOne { get; }

        /// <summary>
        /// Raw combat stats at Level 50.
        /// </summary>
        public CombatStats LevelFifty { get; }

        /// <summary>
        /// Creates a validated Level 1/Level 50 stat anchor pair.
        /// </summary>
        public CombatStatGrowth(CombatStats levelOne, CombatStats levelFifty)
        {
            // Both null checks run before any stat is read, so a null anchor surfaces as
            // ArgumentNullException rather than as a null dereference in the comparisons below.
            LevelOne = levelOne ?? throw new ArgumentNullException(nameof(levelOne));
            LevelFifty = levelFifty ?? throw new ArgumentNullException(nameof(levelFifty));

            RequireNondecreasing(levelOne.MaxHP, levelFifty.MaxHP, nameof(levelOne.MaxHP));
            RequireNondecreasing(levelOne.MaxMP, levelFifty.MaxMP, nameof(levelOne.MaxMP));
            RequireNondecreasing(
                levelOne.PhysicalAttack,
                levelFifty.PhysicalAttack,
                nameof(levelOne.PhysicalAttack));
            RequireNondecreasing(
                levelOne.MagicAttack,
                levelFifty.MagicAttack,
                nameof(levelOne.MagicAttack));
            RequireNondecreasing(
                levelOne.PhysicalDefense,
                levelFifty.PhysicalDefense,
                nameof(levelOne.PhysicalDefense));
            RequireNondecreasing(
                levelOne.MagicDefense,
                levelFifty.MagicDefense,
                nameof(levelOne.MagicDefense));
            RequireNondecreasing(levelOne.AGI, levelFifty.AGI, nameof(levelOne.AGI));

            if (levelOne.Movement != levelFifty.Movement)
            {
                throw new ArgumentException(
                    "Movement must be identical at Level 1 and Level 50.",
                    nameof(levelFifty));
            }
        }

        /// <summary>
        /// Equal values pass and only a drop throws, e.g. MaxHP 120 at Level 1 and 110 at Level 50.
        /// The message names the stat, while the reported parameter name is always LevelFifty.
        /// </summary>
        private static void RequireNondecreasing(int levelOne, int levelFifty, string fieldName)
        {
            if (levelFifty < levelOne)
            {
                throw new ArgumentException(
                    $"Level 50 {fieldName} cannot be lower than Level 1.",
                    nameof(LevelFifty));
            }
        }
    }
}
