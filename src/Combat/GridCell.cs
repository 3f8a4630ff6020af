/*
 * Describes one grid cell: its coordinate, an unrestricted elevation, whether units may stand on
 * it, and a movement cost.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public sealed class GridCell
    {
        public GridCoordinate Coordinate { get; }
        public int Elevation { get; }
        public bool Walkable { get; }
        public int MovementCost { get; }

        public GridCell(
            GridCoordinate coordinate,
            int elevation,
            bool walkable,
            int movementCost)
        {
            // A cost of zero or less throws, so every step onto a cell costs at least 1.
            if (movementCost <= 0) throw new ArgumentOutOfRangeException(nameof(movementCost), "Movement cost must be positive.");
            Coordinate = coordinate;
            Elevation = elevation;
            Walkable = walkable;
            MovementCost = movementCost;
        }
    }
}
