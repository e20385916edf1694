using System;
using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>What the hero has seen, cell by cell, and what she sees right now. Saved as
    /// packed bits.</summary>
    public sealed class FloorMemory
    {
        /// <summary>
        /// Revealed upward from each seen wall, stopping early at a walkable cell or the top row.
        /// </summary>
        const int WallFaceCells = 8; // cells of vertical wall face revealed behind a seen wall
        WalkGrid grid;
        bool[] seen;
        // Cells inside the hero's sight right now. Independent of `seen`: stepping away has to
        // put everything behind her back in the fog.
        bool[] visible;
        /// <summary>
        /// Indices of the cells currently set in `visible`, so clearing the last sight touches only
        /// those cells rather than the whole floor.
        /// </summary>
        readonly List<int> visibleCells = new List<int>();
        // Recomputing sight from the same cell with the same view could only repeat itself.
        Vector2Int lastCell = new Vector2Int(int.MinValue, int.MinValue);
        // The view, in cells, that the last sight was computed for.
        RectInt lastView;
        /// <summary>
        /// The flood's queue and reached set are kept between calls and cleared on each use, so a
        /// new stop allocates nothing.
        /// </summary>
        readonly Queue<Vector2Int> queue = new Queue<Vector2Int>();
        readonly HashSet<int> reached = new HashSet<int>();
        // Set once the whole floor has been revealed; sight stops being computed.
        bool everything;

        /// <summary>
        /// Version changes only when `seen` gains cells; SightVersion changes whenever the lit set
        /// may have changed, which is what the fog redraws on.
        /// </summary>
        public int Version { get; private set; }
        public int SightVersion { get; private set; }
        public WalkGrid Grid { get { return grid; } }

        /// <summary>
        /// Must run before anything else: until it does, `seen` is null, Seen and Visible answer
        /// false, and Export returns an empty string.
        /// </summary>
        public void Reset(WalkGrid walkGrid)
        {
            everything = false;
            grid = walkGrid;
            seen = new bool[grid.Width * grid.Height];
            visible = new bool[grid.Width * grid.Height];
            visibleCells.Clear();
            Invalidate();
            Version++;
            SightVersion++;
        }

        /// <summary>
        /// After this, Reveal returns at once until the next Reset clears `everything`.
        /// </summary>
        public void RevealAll()
        {
            if (grid == null)
            {
                return;
            }
            everything = true;
            visibleCells.Clear();
            for (int i = 0; i < seen.Length; i++)
            {
                seen[i] = true;
                visible[i] = true;
                visibleCells.Add(i);
            }
            Version++;
            SightVersion++;
        }

        /// <summary>Forget the hero's last position, so the next stop recomputes sight even at
        /// a cell she has stood on before.</summary>
        public void Invalidate()
        {
            lastCell = new Vector2Int(int.MinValue, int.MinValue);
        }

        public bool Seen(int x, int y)
        {
            return seen != null && x >= 0 && y >= 0 && x < grid.Width && y < grid.Height
                && seen[y * grid.Width + x];
        }

        public bool Visible(int x, int y)
        {
            return visible != null && x >= 0 && y >= 0 && x < grid.Width && y < grid.Height
                && visible[y * grid.Width + x];
        }

        /// <summary>
        /// With no floor loaded, every point counts as visible, so nothing gets hidden.
        /// </summary>
        public bool VisibleWorld(Vector2 world)
        {
            if (grid == null)
            {
                return true;
            }
            Vector2Int cell = grid.WorldToCell(world);
            return Visible(cell.x, cell.y);
        }

        /// <summary>Reveals what the hero can see: every walkable cell within the view that is
        /// reachable and in line of sight, the walls around those cells, and the wall face
        /// above each revealed wall.</summary>
        public void Reveal(Vector2 feet, Rect view)
        {
            if (grid == null || everything)
            {
                return;
            }
            Vector2Int cell = grid.WorldToCell(feet);
            // The view in cells; the flood never leaves it.
            RectInt bounds = new RectInt(
                Mathf.FloorToInt(view.xMin / WalkGrid.CellSize), Mathf.FloorToInt(-view.yMax / WalkGrid.CellSize), 0, 0);
            bounds.xMax = Mathf.CeilToInt(view.xMax / WalkGrid.CellSize);
            bounds.yMax = Mathf.CeilToInt(-view.yMin / WalkGrid.CellSize);
            if (cell == lastCell && bounds.Equals(lastView))
            {
                return;
            }
            // Recorded before the walkable test, so a hero standing on an unwalkable cell is not
            // re-tested until she moves or the view changes.
            lastCell = cell;
            lastView = bounds;
            // On an unwalkable cell the previous sight is kept as it was.
            if (!grid.IsWalkable(cell.x, cell.y))
            {
                return;
            }

            foreach (int i in visibleCells)
            {
                visible[i] = false;
            }
            visibleCells.Clear();
            bool changed = false;

            // Flood from the hero rather than casting a circle around her: a wall hides what
            // is directly behind it, which a radius cannot say.
            queue.Clear();
            reached.Clear();
            queue.Enqueue(cell);
            reached.Add(Key(cell));
            while (queue.Count > 0)
            {
                Vector2Int current = queue.Dequeue();
                // An out-of-sight cell is not lit but still spreads the flood, so cells beyond a
                // corner that do have a clear line can still be reached.
                if (InSight(cell, current))
                {
                    changed |= Show(current.x, current.y);
                    // The walls around a lit cell are revealed with it.
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (!grid.IsWalkable(current.x + dx, current.y + dy))
                            {
                                changed |= Show(current.x + dx, current.y + dy);
                            }
                        }
                    }
                }
                foreach (Vector2Int next in new[]
                {
                    current + Vector2Int.right, current + Vector2Int.left,
                    current + Vector2Int.up, current + Vector2Int.down
                })
                {
                    // Only walkable cells inside the view enter the flood; walls are never queued
                    // and are lit only through the ring around a lit cell.
                    if (grid.IsWalkable(next.x, next.y) && !reached.Contains(Key(next))
                        && next.x >= bounds.xMin && next.x < bounds.xMax
                        && next.y >= bounds.yMin && next.y < bounds.yMax)
                    {
                        reached.Add(Key(next));
                        queue.Enqueue(next);
                    }
                }
            }

            // A revealed wall also reveals the wall face standing above it.
            int beforeFace = visibleCells.Count;
            for (int i = 0; i < beforeFace; i++)
            {
                int index = visibleCells[i];
                int x = index % grid.Width;
                int y = index / grid.Width;
                if (!grid.IsWalkable(x, y))
                {
                    for (int up = 1; up <= WallFaceCells; up++)
                    {
                        if (y - up < 0 || grid.IsWalkable(x, y - up))
                        {
                            break;
                        }
                        changed |= Show(x, y - up);
                    }
                }
            }
            // The lit cells change with every stop; the memory only when something new was found.
            SightVersion++;
            if (changed)
            {
                Version++;
            }
        }

        /// <summary>
        /// Lights the cell for this stop and returns true only when it was not seen before; cells
        /// off the grid are ignored.
        /// </summary>
        bool Show(int x, int y)
        {
            if (x < 0 || y < 0 || x >= grid.Width || y >= grid.Height)
            {
                return false;
            }
            int index = y * grid.Width + x;
            if (!visible[index])
            {
                visible[index] = true;
                visibleCells.Add(index);
            }
            if (seen[index])
            {
                return false;
            }
            seen[index] = true;
            return true;
        }

        /// <summary>
        /// Row-major, the same layout as `seen` and `visible`.
        /// </summary>
        int Key(Vector2Int c) { return c.y * grid.Width + c.x; }

        /// <summary>Bresenham from one cell to another; a wall in between hides what is behind
        /// it.</summary>
        bool InSight(Vector2Int from, Vector2Int to)
        {
            int x = from.x, y = from.y;
            int dx = Mathf.Abs(to.x - x), sx = x < to.x ? 1 : -1;
            int dy = -Mathf.Abs(to.y - y), sy = y < to.y ? 1 : -1;
            int error = dx + dy;
            while (x != to.x || y != to.y)
            {
                int twice = 2 * error;
                if (twice >= dy) { error += dy; x += sx; }
                if (twice <= dx) { error += dx; y += sy; }
                if (x != to.x || y != to.y)
                {
                    if (!grid.IsWalkable(x, y))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// One bit per cell, lowest bit first, in row-major order. Example: a 10-cell floor packs
        /// into 2 bytes.
        /// </summary>
        public string Export()
        {
            if (seen == null)
            {
                return "";
            }
            byte[] bits = new byte[(seen.Length + 7) / 8];
            for (int i = 0; i < seen.Length; i++)
            {
                if (seen[i])
                {
                    bits[i >> 3] |= (byte)(1 << (i & 7));
                }
            }
            return Convert.ToBase64String(bits);
        }

        /// <summary>
        /// Must follow Reset for the same floor: the byte count has to equal (cells + 7) / 8. Bad
        /// base64 or a wrong size throws, and empty data leaves the memory untouched.
        /// </summary>
        public void Import(string data)
        {
            if (string.IsNullOrEmpty(data) || seen == null)
            {
                return;
            }
            byte[] bits;
            try
            {
                bits = Convert.FromBase64String(data);
            }
            catch (FormatException error)
            {
                throw new InvalidOperationException("Saved discovery is invalid.", error);
            }
            if (bits.Length != (seen.Length + 7) / 8)
            {
                throw new InvalidOperationException("Saved discovery does not fit this floor.");
            }
            for (int i = 0; i < seen.Length; i++)
            {
                seen[i] = (bits[i >> 3] & (1 << (i & 7))) != 0;
            }
            // Only `seen` is restored; clearing the last cell makes the next Reveal relight the
            // current sight.
            Invalidate();
            Version++;
        }
    }
}
