/*
 * Immutable rectangular grid that requires exactly one cell for every coordinate, stored in a flat
 * array indexed row by row on Z. The constructor rejects null, out-of-bounds and duplicate cells
 * and then checks completeness, so after construction every lookup inside the bounds finds a cell.
 * GetCell throws outside the bounds, while TryGetCell returns false instead.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    /// <summary>Immutable complete rectangular tactical grid.</summary>
    public sealed class CombatGrid
    {
        private readonly GridCell[] cells;

        public int Width { get; }
        public int Depth { get; }
        public IReadOnlyList<GridCell> Cells { get; }

        public CombatGrid(int width, int depth, IEnumerable<GridCell> cells)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Width must be positive.");
            // The product is taken in long so that oversized grids are rejected rather than
            // overflowing. For example, 50000 by 50000 is 2.5 billion, which exceeds int.MaxValue.
            if (depth <= 0 || ((long)width) * depth > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(depth), "Depth must be positive and cell count must fit an integer.");
            if (cells == null) throw new ArgumentNullException(nameof(cells));

            Width = width;
            Depth = depth;
            // Width and Depth must already be set here, because Contains and IndexOf read them
            // inside the loop below.
            this.cells = new GridCell[width * depth];
            int count = 0;

            foreach (GridCell cell in cells)
            {
                if (cell == null) throw new ArgumentException("Cell definitions cannot contain null.", nameof(cells));
                if (!Contains(cell.Coordinate)) throw new ArgumentException("Cell coordinate is outside grid bounds.", nameof(cells));
                int index = IndexOf(cell.Coordinate);
                // A slot that is already filled means the same coordinate appeared twice.
                if (this.cells[index] != null) throw new ArgumentException("Duplicate cell coordinate.", nameof(cells));
                this.cells[index] = cell;
                count++;
            }

            // Since out-of-bounds and duplicate cells were rejected, a count equal to the array
            // length means every slot is filled.
            if (count != this.cells.Length) throw new ArgumentException("Every grid coordinate must have exactly one cell.", nameof(cells));
            // The wrapper exposes the cells in index order, Z-major, without allowing writes.
            Cells = Array.AsReadOnly(this.cells);
        }

        public bool Contains(GridCoordinate coordinate)
        {
            return coordinate.X >= 0 && coordinate.X < Width && coordinate.Z >= 0 && coordinate.Z < Depth;
        }

        public GridCell GetCell(GridCoordinate coordinate)
        {
            if (!Contains(coordinate))
                throw new ArgumentOutOfRangeException(nameof(coordinate), "Coordinate is outside grid bounds.");
            return cells[IndexOf(coordinate)];
        }

        /// <summary>
        /// Returns false for off-grid coordinates instead of throwing. Inside the bounds it always
        /// finds a cell.
        /// </summary>
        public bool TryGetCell(GridCoordinate coordinate, out GridCell cell)
        {
            cell = Contains(coordinate) ? cells[IndexOf(coordinate)] : null;
            return cell != null;
        }

        /// <summary>
        /// For example, with Width 4 the coordinate X=1, Z=2 maps to index 2*4+1 = 9.
        /// </summary>
        private int IndexOf(GridCoordinate coordinate)
        {
            // Z is the row-major primary axis; X is the secondary column.
            return (coordinate.Z * Width) + coordinate.X;
        }
    }
}
