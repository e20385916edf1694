using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// The hero's ground footprint, walked against the same grid the player sees. The collider
    /// is a foot box rather than a point, so a cell closed in the grid is closed to the whole body.
    /// </summary>
    public static class PlayerFootprint
    {
        public const float Width = 0.475f;
        public const float Height = 0.475f;

        /// <summary>World rect the footprint occupies at a feet position: centred horizontally
        /// on the feet and reaching up from them.</summary>
        public static Rect BoundsAt(Vector2 feet) =>
            new Rect(feet.x - Width / 2f, feet.y, Width, Height);

        public static bool CanStand(WalkGrid grid, Vector2 feet)
        {
            var box = BoundsAt(feet);
            // Each cell the foot box overlaps must be walkable. Ceil minus one leaves out a cell
            // the box edge only touches. At feet x 0.5 the box spans 0.2625 to 0.7375, which is
            // columns 0 to 1.
            int minX = Mathf.FloorToInt(box.xMin / WalkGrid.CellSize);
            int maxX = Mathf.CeilToInt(box.xMax / WalkGrid.CellSize) - 1;
            // Grid rows grow downward while world y grows upward, so the y edges are negated and
            // swap roles.
            int minY = Mathf.FloorToInt(-box.yMax / WalkGrid.CellSize);
            int maxY = Mathf.CeilToInt(-box.yMin / WalkGrid.CellSize) - 1;
            for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
                if (!grid.IsWalkable(x, y)) return false;
            return true;
        }
    }
}
