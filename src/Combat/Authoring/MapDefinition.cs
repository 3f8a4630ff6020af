using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Authoring
{
    /// <summary>
    /// Authored immutable map content that produces a complete combat grid.
    /// </summary>
    public sealed class MapDefinition : ScriptableObject
    {
        /// <summary>One serializable authored grid cell.</summary>
        [Serializable]
        public struct CellData
        {
            /// <summary>Zero-based x coordinate.</summary>
            public int x;

            /// <summary>Zero-based z coordinate.</summary>
            public int z;

            /// <summary>Cell elevation.</summary>
            public int elevation;

            /// <summary>True when the cell can be traversed or occupied.</summary>
            public bool walkable;

            /// <summary>Positive movement cost for entering the cell.</summary>
            public int movementCost;
        }

        [SerializeField]
        private string id = string.Empty;

        [SerializeField]
        private int width = 1;

        [SerializeField]
        private int depth = 1;

        [SerializeField]
        private CellData[] cells = Array.Empty<CellData>();

        /// <summary>Gets the stable map gameplay ID.</summary>
        public string Id => id;

        /// <summary>Gets the authored grid width.</summary>
        public int Width => width;

        /// <summary>Gets the authored grid depth.</summary>
        public int Depth => depth;

        /// <summary>Gets all authored cell data in canonical index order.</summary>
        public IReadOnlyList<CellData> Cells => Array.AsReadOnly(cells ?? Array.Empty<CellData>());

        /// <summary>Creates a complete immutable combat grid from authored content.</summary>
        public CombatGrid CreateGrid()
        {
            AuthoredGameplayId.Validate(id, nameof(MapDefinition));
            // A null serialized array throws here instead of producing an empty grid.
            if (cells == null)
            {
                throw new InvalidOperationException("Map cell data is required.");
            }
            // Cells are copied one-to-one in authored order. Coordinates, elevation, walkability
            // and movement cost are not range-checked here; they pass to GridCell unchanged.
            var gridCells = new GridCell[cells.Length];
            for (int index = 0; index < cells.Length; index++)
            {
                CellData cell = cells[index];
                gridCells[index] = new GridCell(
                    new GridCoordinate(cell.x, cell.z),
                    cell.elevation,
                    cell.walkable,
                    cell.movementCost);
            }

            // Width and depth are passed as authored, defaulting to 1. Whether they agree with the
            // cell count is left to CombatGrid.
            return new CombatGrid(width, depth, gridCells);
        }
    }
}
