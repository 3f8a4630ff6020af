/*
 * Immutable render snapshots of a battle. BattleViewUnit holds one unit's id, team, grid cell,
 * facing, life state and an optional root count. BattleViewFrame groups the units with the grid
 * and the active unit id. Capture copies a CombatState into a frame. The constructors ensure that
 * a frame has unique ids free of whitespace, in-grid coordinates, and an active id that is null or
 * present.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat.Presentation
{
    /// <summary>Opaque ordinal identity inside the currently bound battle. It never implements IIdentity or an actor contract.</summary>
    public sealed class BattleViewUnit
    {
        public string Id { get; }
        public CombatTeam Team { get; }
        public GridCoordinate Coordinate { get; }
        public Facing Facing { get; }
        public bool IsAlive { get; }
        public int? RootRemainingOwnActivations { get; }

        public BattleViewUnit(string id, CombatTeam team, GridCoordinate coordinate, Facing facing, bool isAlive, int? rootRemainingOwnActivations)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("A render identity is required.", nameof(id));
            foreach (char character in id)
                if (char.IsWhiteSpace(character))
                    throw new ArgumentException("Render identities are opaque and cannot contain whitespace.", nameof(id));
            if (!Enum.IsDefined(typeof(CombatTeam), team)) throw new ArgumentOutOfRangeException(nameof(team));
            if (!Enum.IsDefined(typeof(Facing), facing)) throw new ArgumentOutOfRangeException(nameof(facing));
            // The pattern matches only non-null values of 0 or less, so null passes and any
            // present count must be at least 1.
            if (rootRemainingOwnActivations is <= 0) throw new ArgumentOutOfRangeException(nameof(rootRemainingOwnActivations));
            Id = id;
            Team = team;
            Coordinate = coordinate;
            Facing = facing;
            IsAlive = isAlive;
            RootRemainingOwnActivations = rootRemainingOwnActivations;
        }
    }

    public sealed class BattleViewFrame
    {
        public CombatGrid Grid { get; }
        public IReadOnlyList<BattleViewUnit> Units { get; }
        public string ActiveUnitId { get; }
        /// <summary>
        /// Ordinal lookup, so ids match by exact characters and case.
        /// </summary>
        private readonly Dictionary<string, BattleViewUnit> byId;

        public BattleViewFrame(CombatGrid grid, IEnumerable<BattleViewUnit> units, string activeUnitId)
        {
            Grid = grid ?? throw new ArgumentNullException(nameof(grid));
            if (units is null) throw new ArgumentNullException(nameof(units));
            // Units are copied during a single enumeration, so later changes to the caller's
            // sequence do not reach Units.
            var copy = new List<BattleViewUnit>();
            byId = new Dictionary<string, BattleViewUnit>(StringComparer.Ordinal);
            foreach (var unit in units)
            {
                if (unit is null) throw new ArgumentException("Render units cannot contain null.", nameof(units));
                if (!grid.Contains(unit.Coordinate)) throw new ArgumentException($"Render coordinate is outside the bound grid: {unit.Id}", nameof(units));
                if (!byId.TryAdd(unit.Id, unit)) throw new ArgumentException($"Duplicate ordinal render identity: {unit.Id}", nameof(units));
                copy.Add(unit);
            }
            // A null active id is allowed. Any other value must name a unit in this frame.
            if (activeUnitId is not null && !byId.ContainsKey(activeUnitId))
                throw new ArgumentException("The active render identity is absent.", nameof(activeUnitId));
            Units = copy.AsReadOnly();
            ActiveUnitId = activeUnitId;
        }

        public bool TryGetUnit(string id, out BattleViewUnit unit)
        {
            unit = null;
            // A null id returns false rather than reaching the dictionary, which would throw on a
            // null key.
            return id is not null && byId.TryGetValue(id, out unit);
        }

        internal static BattleViewFrame Capture(CombatState state)
        {
            if (state is null) throw new ArgumentNullException(nameof(state));
            var units = new List<BattleViewUnit>();
            foreach (CombatUnit unit in state.Units)
                units.Add(new BattleViewUnit(unit.Id, unit.Team, unit.Coordinate, unit.Facing, unit.IsAlive,
                    state.GetRootStatus(unit.Id)?.RemainingOwnActivations));
            return new BattleViewFrame(state.Grid, units, state.ActiveUnitId);
        }
    }
}
