/*
 * Finds every cell a living unit can reach within its movement allowance using Dijkstra over
 * cardinal neighbours, where each step costs the destination cell's movement cost. It records the
 * best cost and the predecessor of each reached cell and returns them as a MovementRange, without
 * changing the state. A rooted or sleeping unit gets a range with no destinations.
 */
namespace IxlaLix.Tactics.Combat;
using System;
using System.Collections.Generic;

/// <summary>Deterministic elevation-aware MP Dijkstra query. It never mutates combat state.</summary>
public static class MovementQuery
{
    public const int MaximumStepHeight = 1;
    public static MovementRange Calculate(CombatState state, string unitId)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        var mover = state.GetUnit(unitId);
        // Unknown ids are handled by GetUnit; a dead unit throws InvalidOperationException.
        if (!mover.IsAlive) throw new InvalidOperationException("Movement queries require a living unit.");
        if (state.GetRootStatus(unitId) is not null || state.GetSleepStatus(unitId) is not null)
            return new MovementRange(mover.Coordinate,
                new Dictionary<GridCoordinate,int>(),
                new Dictionary<GridCoordinate,GridCoordinate>());

        var costs = new Dictionary<GridCoordinate,int>();
        var predecessors = new Dictionary<GridCoordinate,GridCoordinate>();
        var frontier = new List<FrontierEntry>();
        costs[mover.Coordinate] = 0;
        frontier.Add(new FrontierEntry(mover.Coordinate, 0, 0));
        long sequence = 1;
        while (frontier.Count > 0)
        {
            // A linear scan takes the lowest cost, with ties going to the earliest inserted entry.
            // Exploration order, and so the recorded predecessors, is therefore identical on every
            // run.
            int selected = 0;
            for (var index = 1; index < frontier.Count; index++)
            {
                if (frontier[index].Cost < frontier[selected].Cost ||
                    (frontier[index].Cost == frontier[selected].Cost &&
                     frontier[index].Sequence < frontier[selected].Sequence)) selected = index;
            }
            var current = frontier[selected];
            frontier.RemoveAt(selected);
            // Skips stale entries left behind when a cheaper cost was recorded for the same cell
            // later.
            if (costs[current.Coordinate] != current.Cost) continue;

            var fromCell = state.Grid.GetCell(current.Coordinate);
            foreach (var neighbour in current.Coordinate.GetCardinalNeighbours())
            {
                if (!state.Grid.TryGetCell(neighbour, out var toCell) || !toCell.Walkable) continue;
                // Living units other than the mover block passage; dead occupants do not.
                if (state.TryGetOccupant(neighbour, out var occupant) &&
                    !ReferenceEquals(occupant, mover) && occupant.IsAlive) continue;
                // Climbs or drops of more than one elevation step are blocked. The long cast keeps
                // the subtraction from overflowing.
                if (Math.Abs((long)toCell.Elevation - fromCell.Elevation) > MaximumStepHeight) continue;

                // Summed as long so the allowance check happens before narrowing back to int.
                var nextCost = (long)current.Cost + toCell.MovementCost;
                if (nextCost > mover.MovementAllowance) continue;
                // Only a strictly cheaper route replaces a recorded one, so the first-found
                // predecessor survives ties.
                if (!costs.TryGetValue(neighbour, out var known) || known > nextCost)
                {
                    costs[neighbour] = (int)nextCost;
                    predecessors[neighbour] = current.Coordinate;
                    frontier.Add(new FrontierEntry(neighbour, (int)nextCost, sequence++));
                }
            }
        }
        return new MovementRange(mover.Coordinate, costs, predecessors);
    }

    private readonly struct FrontierEntry
    {
        public GridCoordinate Coordinate { get; }
        public int Cost { get; }
        public long Sequence { get; }
        public FrontierEntry(GridCoordinate coordinate, int cost, long sequence)
        { Coordinate = coordinate; Cost = cost; Sequence = sequence; }
    }
}
