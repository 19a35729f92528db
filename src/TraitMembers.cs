/*
 * Lays out trait member icons as a row-major grid of square cells that fits a given width, and
 * gives each icon's center from its index.
 */
using System;

namespace TabsTeamfightTactics.Next
{
    public struct TraitMemberGrid
    {
        public int Columns, Rows;
        public float Cell, Gap, Height;
        public float CenterX(int index) { return index % Columns * (Cell + Gap) + Cell / 2f; }
        public float CenterY(int index) { return index / Columns * (Cell + Gap) + Cell / 2f; }
    }

    public static class TraitMembers
    {
        public static TraitMemberGrid Layout(int count, float availableWidth)
        {
            float width = Math.Max(1f, availableWidth), cell = Math.Min(36f, width), gap = 6f;
            // A gap follows every cell except the last, so width 200 gives floor(206 / 42) = 4
            // columns, and there is never fewer than one.
            int columns = Math.Max(1, (int)Math.Floor((width + gap) / (cell + gap)));
            int rows = count <= 0 ? 0 : 1 + (count - 1) / columns;
            return new TraitMemberGrid { Columns = columns, Rows = rows, Cell = cell, Gap = gap,
                Height = rows == 0 ? 0 : rows * (cell + gap) - gap };
        }
    }
}
