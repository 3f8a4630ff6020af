/*
 * An integer X/Z grid position with value equality, so it can serve as a key in sets and
 * dictionaries.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    public readonly struct GridCoordinate : IEquatable<GridCoordinate>
    {
        public int X { get; }
        public int Z { get; }

        public GridCoordinate(int x, int z)
        {
            X = x;
            Z = z;
        }

        public IEnumerable<GridCoordinate> GetCardinalNeighbours()
        {
            // The four neighbours come in the order Z+1, X+1, Z-1, X-1. Because of checked, a step
            // past the int range throws OverflowException instead of wrapping.
            return checked(new[]
            {
                new GridCoordinate(X, Z + 1),
                new GridCoordinate(X + 1, Z),
                new GridCoordinate(X, Z - 1),
                new GridCoordinate(X - 1, Z),
            });
        }

        public bool Equals(GridCoordinate other) => X == other.X && Z == other.Z;
        public override bool Equals(object obj) => obj is GridCoordinate other && Equals(other);
        /// <summary>
        /// The hash is computed unchecked so large X values wrap silently; equal coordinates always
        /// get equal hashes.
        /// </summary>
        public override int GetHashCode() => unchecked((X * 397) ^ Z);
        public static bool operator ==(GridCoordinate left, GridCoordinate right) => left.Equals(right);
        public static bool operator !=(GridCoordinate left, GridCoordinate right) => !left.Equals(right);
    }
}
