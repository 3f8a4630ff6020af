/*
 * Wraps a movement query result. It copies the cost and predecessor tables and drops the origin
 * from the costs, so the start cell is never listed as a destination. It exposes destinations
 * sorted by Z then X, and rebuilds a path by walking predecessors back to the origin.
 */
using System;
namespace IxlaLix.Tactics.Combat;
using System.Collections.Generic;

/// <summary>Immutable deterministic query result for one unit's legal MP destinations.</summary>
public sealed class MovementRange
{
    private readonly Dictionary<GridCoordinate,int> costs;
    private readonly Dictionary<GridCoordinate,GridCoordinate> predecessors;
    public GridCoordinate Origin { get; }
    public IReadOnlyList<GridCoordinate> ReachableCoordinates { get; }

    internal MovementRange(GridCoordinate origin,
        Dictionary<GridCoordinate,int> costs,
        Dictionary<GridCoordinate,GridCoordinate> predecessors)
    {
        Origin = origin;
        this.costs = new Dictionary<GridCoordinate,int>(costs);
        this.predecessors = new Dictionary<GridCoordinate,GridCoordinate>(predecessors);
        // After this, IsReachable and TryGetPath both report false for the origin itself.
        this.costs.Remove(origin);

        var ordered = new List<GridCoordinate>(this.costs.Keys);
        ordered.Sort((left, right) => left.Z != right.Z ? left.Z.CompareTo(right.Z) : left.X.CompareTo(right.X));
        ReachableCoordinates = ordered.AsReadOnly();
    }

    public bool IsReachable(GridCoordinate destination) => costs.ContainsKey(destination);
    public bool TryGetCost(GridCoordinate destination, out int totalCost) => costs.TryGetValue(destination, out totalCost);
    public bool TryGetPath(GridCoordinate destination, out MovementPath path)
    {
        path = null;
        if (!costs.TryGetValue(destination, out var total)) return false;
        var reversed = new List<GridCoordinate>();
        var current = destination;
        reversed.Add(current);
        // Relies on every recorded cell having a predecessor chain that ends at the origin. For
        // example, the chain (2,0) to (1,0) to origin (0,0) yields the path [(0,0), (1,0), (2,0)]
        // with the destination's total cost.
        while (current != Origin)
        {
            current = predecessors[current];
            reversed.Add(current);
        }
        reversed.Reverse();
        path = new MovementPath(reversed, total);
        return true;
    }
}
