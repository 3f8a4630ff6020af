/*
 * Holds one route as a read-only copy of its ordered coordinates, together with the total movement
 * cost supplied by whoever builds it.
 */
using System.Collections.Generic;
namespace IxlaLix.Tactics.Combat;

/// <summary>One exact origin-to-destination path with its precomputed deterministic cost.</summary>
public sealed class MovementPath
{
    public IReadOnlyList<GridCoordinate> Coordinates { get; }
    public int TotalCost { get; }
    internal MovementPath(IEnumerable<GridCoordinate> coordinates, int totalCost)
    {
        Coordinates = new List<GridCoordinate>(coordinates).AsReadOnly();
        TotalCost = totalCost;
    }
}
