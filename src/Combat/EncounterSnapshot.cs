/*
 * Validates and freezes the starting setup of an encounter: the grid, an ability catalog and the
 * units. EncounterSnapshot copies the catalog and requires a BasicAttack entry of one exact shape.
 * It checks each unit against the grid, the catalog and the other units, requires both teams, and
 * orders units by ordinal ID. EncounterUnitSnapshot validates one unit's identity and copies its
 * stats and a sorted, duplicate-free ability list that must contain BasicAttack.
 * DynamicInitiativeOptions exposes one fixed set of initiative constants through a single shared
 * instance.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    public sealed class DynamicInitiativeOptions
    {
        /// <summary>
        /// Every value is a constant and the constructor is private, so QaV1 is the only instance
        /// and callers cannot supply other numbers.
        /// </summary>
        public int Threshold => 100;
        public int QuantaPerLogicalUnit => 1000;
        public int MaximumSpeedRatio => 8;
        public int MaximumEffectiveAgi => 1000;
        public static DynamicInitiativeOptions QaV1 { get; } = new DynamicInitiativeOptions();
        private DynamicInitiativeOptions() { }
    }

    public sealed class EncounterSnapshot
    {
        public CombatGrid Grid { get; }
        public AbilityCatalog AbilityCatalog { get; }
        public IReadOnlyList<EncounterUnitSnapshot> Units { get; }

        public EncounterSnapshot(
            CombatGrid grid,
            IEnumerable<EncounterUnitSnapshot> units)
            : this(grid, units, AbilityCatalog.CreateLegacy())
        {
        }

        public EncounterSnapshot(
            CombatGrid grid,
            IEnumerable<EncounterUnitSnapshot> units,
            AbilityCatalog abilityCatalog)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            if (units == null) throw new ArgumentNullException(nameof(units));
            if (abilityCatalog == null) throw new ArgumentNullException(nameof(abilityCatalog));

            // Validation and storage both use this copy, so later changes to the caller's catalog
            // do not affect the snapshot.
            AbilityCatalog catalog = abilityCatalog.Copy();
            ValidateBasicAttack(catalog, nameof(abilityCatalog));
            var copiedUnits = new List<EncounterUnitSnapshot>();
            var unitIds = new HashSet<string>(StringComparer.Ordinal);
            var occupiedCoordinates = new HashSet<GridCoordinate>();
            bool hasPlayer = false;
            bool hasEnemy = false;

            foreach (var unit in units)
            {
                if (unit == null) throw new ArgumentException("Unit definitions cannot contain null.", nameof(units));
                // Duplicates are found with ordinal comparison, so IDs that differ only in case
                // are both allowed.
                if (!unitIds.Add(unit.Id)) throw new ArgumentException("Unit IDs must be unique within the encounter.", nameof(units));

                GridCell cell;
                // A start fails if it lies outside the grid or on a cell whose Walkable is false.
                if (!grid.TryGetCell(unit.StartingCoordinate, out cell) || !cell.Walkable)
                {
                    throw new ArgumentException("Units must start on walkable cells inside the grid.", nameof(units));
                }
                if (!occupiedCoordinates.Add(unit.StartingCoordinate))
                {
                    throw new ArgumentException("Starting coordinates cannot overlap.", nameof(units));
                }
                foreach (string abilityId in unit.AbilityIds)
                {
                    AbilitySpec ignored;
                    // Ability IDs are checked against the copied catalog, which is the same one
                    // stored on the snapshot.
                    if (!catalog.TryGet(abilityId, out ignored))
                    {
                        throw new ArgumentException("Every unit ability ID must exist in the encounter catalog.", nameof(units));
                    }
                }

                hasPlayer |= unit.Team == CombatTeam.Player;
                hasEnemy |= unit.Team == CombatTeam.Enemy;
                // The unit object itself is stored rather than a copy; EncounterUnitSnapshot has
                // no setters.
                copiedUnits.Add(unit);
            }

            // This check runs after the loop, so an empty units sequence fails here.
            if (!hasPlayer || !hasEnemy)
            {
                throw new ArgumentException("An encounter requires at least one Player and one Enemy.", nameof(units));
            }

            // Sorting by ordinal ID makes Units independent of input order; IDs "b", "A", "a" come
            // out as "A", "a", "b".
            copiedUnits.Sort((left, right) => StringComparer.Ordinal.Compare(left.Id, right.Id));
            Grid = grid;
            AbilityCatalog = catalog;
            Units = copiedUnits.AsReadOnly();
        }

        private static void ValidateBasicAttack(AbilityCatalog catalog, string parameterName)
        {
            AbilitySpec ability;
            // The BasicAttack entry must cost no MP, have a range of exactly 1, target enemies and
            // have no height limit. It must deal physical damage at power 0 and carry none of the
            // listed status, initiative or casting options. Any difference throws.
            if (!catalog.TryGet("BasicAttack", out ability) ||
                ability.MPCost != 0 ||
                ability.MinimumRange != 1 ||
                ability.MaximumRange != 1 ||
                ability.TargetRelation != AbilityTargetRelation.Enemy ||
                ability.MaximumAbsoluteTargetHeightDifference.HasValue ||
                ability.Effect.Kind != AbilityEffectKind.PhysicalDamage ||
                ability.Effect.Power != 0 ||
                ability.HealingSuppression != null ||
                ability.RemovesHealingSuppression ||
                ability.InitiativeModifier != null ||
                ability.Root != null ||
                ability.PeriodicStatus != null ||
                ability.RequiresCasting ||
                ability.Silence != null ||
                ability.Sleep != null)
            {
                throw new ArgumentException("Encounter catalog must contain the canonical zero-cost BasicAttack definition.", parameterName);
            }
        }
    }

    public sealed class EncounterUnitSnapshot
    {
        public string Id { get; }
        public CombatTeam Team { get; }
        public GridCoordinate StartingCoordinate { get; }
        public Facing Facing { get; }
        public CombatStats Stats { get; }
        public IReadOnlyList<string> AbilityIds { get; }
        public int MaxHP => Stats.MaxHP;
        public int MovementAllowance => Stats.Movement;
        public int AGI => Stats.AGI;
        public int BasicAttackDamage => Stats.PhysicalAttack;

        /// <summary>
        /// This constructor builds stats with zero MP, zero magic attack and zero defenses, and
        /// gives the unit only BasicAttack.
        /// </summary>
        public EncounterUnitSnapshot(
            string id,
            CombatTeam team,
            GridCoordinate startingCoordinate,
            Facing facing,
            int maxHP,
            int movementAllowance,
            int agi,
            int basicAttackDamage)
        {
            ValidateIdentity(id, team, facing);
            // These checks report the caller's parameter names; otherwise CombatStats would reject
            // the same values under its own names.
            if (maxHP <= 0) throw new ArgumentOutOfRangeException(nameof(maxHP), "Maximum HP must be positive.");
            if (movementAllowance < 0) throw new ArgumentOutOfRangeException(nameof(movementAllowance), "Movement allowance cannot be negative.");
            if (agi <= 0) throw new ArgumentOutOfRangeException(nameof(agi), "AGI must be positive.");
            if (basicAttackDamage <= 0) throw new ArgumentOutOfRangeException(nameof(basicAttackDamage), "Basic attack damage must be positive.");

            Id = id;
            Team = team;
            StartingCoordinate = startingCoordinate;
            Facing = facing;
            Stats = new CombatStats(maxHP, 0, basicAttackDamage, 0, 0, 0, agi, movementAllowance);
            AbilityIds = CopyAbilityIds(new[] { "BasicAttack" });
        }

        /// <summary>
        /// Delegates with an ability list that holds only BasicAttack.
        /// </summary>
        public EncounterUnitSnapshot(
            string id,
            CombatTeam team,
            GridCoordinate startingCoordinate,
            Facing facing,
            CombatStats stats)
            : this(id, team, startingCoordinate, facing, stats, new[] { "BasicAttack" })
        {
        }

        public EncounterUnitSnapshot(
            string id,
            CombatTeam team,
            GridCoordinate startingCoordinate,
            Facing facing,
            CombatStats stats,
            IEnumerable<string> abilityIds)
        {
            ValidateIdentity(id, team, facing);
            if (stats == null) throw new ArgumentNullException(nameof(stats));
            Id = id;
            Team = team;
            StartingCoordinate = startingCoordinate;
            Facing = facing;
            // The caller's stats are copied into a fresh instance owned by this snapshot.
            Stats = stats.Copy();
            AbilityIds = CopyAbilityIds(abilityIds);
        }

        private static IReadOnlyList<string> CopyAbilityIds(IEnumerable<string> abilityIds)
        {
            if (abilityIds == null) throw new ArgumentNullException(nameof(abilityIds));
            var copied = new List<string>();
            var unique = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in abilityIds)
            {
                // Each ID is checked by AbilitySpec.ValidateId before the duplicate test.
                AbilitySpec.ValidateId(id, nameof(abilityIds));
                if (!unique.Add(id)) throw new ArgumentException("Unit ability IDs must be unique.", nameof(abilityIds));
                copied.Add(id);
            }
            // The BasicAttack requirement is checked after the loop, so an empty list throws here.
            if (!unique.Contains("BasicAttack"))
            {
                throw new ArgumentException("Every unit must include the BasicAttack ability ID.", nameof(abilityIds));
            }
            // Sorting ordinally fixes the stored order, so {"Fire", "BasicAttack"} is stored as
            // ["BasicAttack", "Fire"].
            copied.Sort(StringComparer.Ordinal);
            return copied.AsReadOnly();
        }

        private static void ValidateIdentity(string id, CombatTeam team, Facing facing)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Unit ID must be nonempty and contain no whitespace.", nameof(id));
            }
            foreach (char value in id)
            {
                if (char.IsWhiteSpace(value))
                {
                    throw new ArgumentException("Unit ID must contain no whitespace.", nameof(id));
                }
            }
            // Values outside Player and Enemy, such as a cast integer, are rejected.
            if (team != CombatTeam.Player && team != CombatTeam.Enemy)
            {
                throw new ArgumentOutOfRangeException(nameof(team));
            }
            if (facing != Facing.North && facing != Facing.East &&
                facing != Facing.South && facing != Facing.West)
            {
                throw new ArgumentOutOfRangeException(nameof(facing));
            }
        }
    }
}
