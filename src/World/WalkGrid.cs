/*
 * Parses a character map into per-cell flags and answers walkability, exit, line-of-sight and
 * random-placement queries in cell or world coordinates. Apart from the constructor, SetSealedOpen
 * is the only writer; it toggles the walkable flag of every sealed cell together. The floor and
 * exit lists are built once during parsing, and the random picks draw from them. Cell rows grow
 * downward while world y grows upward.
 */
using System.Collections.Generic;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// The authoritative ground map, parsed from a block of text with one character per cell.
    /// World x is the column times the cell size and world y is the negative of the row times
    /// the cell size.
    /// </summary>
    public sealed class WalkGrid
    {
        public const float CellSize = 0.5f;
        readonly bool[,] walkable;
        readonly bool[,] exit;
        readonly bool[,] behindWall;
        readonly bool[,] sealedCell;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Vector2Int PlayerStart { get; private set; }
        public IReadOnlyList<Vector2Int> ExitCells => exitCells;
        readonly List<Vector2Int> sealedCells = new List<Vector2Int>();

        readonly List<Vector2Int> floorCells = new List<Vector2Int>();
        readonly List<Vector2Int> exitCells = new List<Vector2Int>();

        public WalkGrid(string text)
        {
            // Blank lines are dropped before counting, so a trailing newline adds no row; a blank
            // line between rows shifts every later row up by one.
            var rows = text.Replace("\r", "").Split('\n');
            var lines = new List<string>();
            foreach (var row in rows) if (row.Length > 0) lines.Add(row);
            Height = lines.Count;
            Width = 0;
            // Width is the longest row. Cells past the end of a shorter row stay false in every
            // array, so they act like walls.
            foreach (var l in lines) Width = Mathf.Max(Width, l.Length);
            walkable = new bool[Width, Height];
            exit = new bool[Width, Height];
            behindWall = new bool[Width, Height];
            sealedCell = new bool[Width, Height];
            for (int y = 0; y < Height; y++)
            {
                var line = lines[y];
                for (int x = 0; x < line.Length; x++)
                {
                    char ch = line[x];
                    // Any character other than 'S' and '#' is walkable. 'E' marks an exit and 'w'
                    // marks behind-wall ground. Every other walkable character, 'P' included,
                    // becomes a floor cell and a random-placement candidate. Sealed cells start
                    // unwalkable.
                    if (ch == 'S') { sealedCell[x, y] = true; sealedCells.Add(new Vector2Int(x, y)); }
                    else if (ch != '#')
                    {
                        walkable[x, y] = true;
                        if (ch == 'E') { exit[x, y] = true; exitCells.Add(new Vector2Int(x, y)); }
                        else if (ch == 'w') behindWall[x, y] = true;
                        else floorCells.Add(new Vector2Int(x, y));
                        // If several 'P' appear, the last one in reading order wins; with none,
                        // PlayerStart stays at (0, 0).
                        if (ch == 'P') PlayerStart = new Vector2Int(x, y);
                    }
                }
            }
        }

        public bool IsWalkable(int x, int y) =>
            x >= 0 && y >= 0 && x < Width && y < Height && walkable[x, y];

        public bool IsExit(int x, int y) =>
            x >= 0 && y >= 0 && x < Width && y < Height && exit[x, y];

        public bool IsBehindWall(int x, int y) =>
            x >= 0 && y >= 0 && x < Width && y < Height && behindWall[x, y];

        /// <summary>
        /// True when the pivot and all four corners of the box lie on walkable ground that is
        /// not behind a wall.
        /// </summary>
        public bool BoxOpen(Vector2 feet, float halfWidth, float halfHeight) =>
            OpenAtWorld(feet + new Vector2(-halfWidth, -halfHeight)) &&
            OpenAtWorld(feet + new Vector2(halfWidth, -halfHeight)) &&
            OpenAtWorld(feet + new Vector2(-halfWidth, halfHeight)) &&
            OpenAtWorld(feet + new Vector2(halfWidth, halfHeight)) &&
            OpenAtWorld(feet);

        bool OpenAtWorld(Vector2 world)
        {
            var cell = WorldToCell(world);
            return IsWalkable(cell.x, cell.y) && !behindWall[cell.x, cell.y];
        }

        /// <summary>
        /// True when the straight line between two world-space points crosses only walkable cells.
        /// Bresenham over the cell grid; the end cells themselves are not tested.
        /// </summary>
        public bool HasLineOfSight(Vector2 fromWorld, Vector2 toWorld)
        {
            var from = WorldToCell(fromWorld);
            var to = WorldToCell(toWorld);
            int x = from.x, y = from.y;
            // Integer Bresenham: dy is stored negative so that one error term tracks both axes,
            // and a diagonal step moves x and y in the same iteration.
            int dx = Mathf.Abs(to.x - x), dy = -Mathf.Abs(to.y - y);
            int sx = x < to.x ? 1 : -1, sy = y < to.y ? 1 : -1;
            int err = dx + dy;
            while (x != to.x || y != to.y)
            {
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
                // The destination cell is not tested, so a target standing in a wall can still be
                // seen; from (0,0) to (3,0) only (1,0) and (2,0) are checked.
                if (x != to.x || y != to.y)
                    if (!IsWalkable(x, y)) return false;
            }
            return true;
        }

        public bool IsSealed(int x, int y) =>
            x >= 0 && y >= 0 && x < Width && y < Height && sealedCell[x, y];

        /// <summary>
        /// Exit and behind-wall cells are walkable, so they are excluded explicitly; sealed cells
        /// stay excluded even after they are opened.
        /// </summary>
        public bool IsOpenFloor(int x, int y) =>
            IsWalkable(x, y) && !exit[x, y] && !behindWall[x, y] && !sealedCell[x, y];

        public void SetSealedOpen(bool open)
        {
            // Only the walkable flag flips; sealedCell stays set, so IsSealed and IsOpenFloor
            // still treat these cells as sealed.
            foreach (var cell in sealedCells) walkable[cell.x, cell.y] = open;
        }

        public Vector2Int WorldToCell(Vector2 world) =>
            new Vector2Int(Mathf.FloorToInt(world.x / CellSize), Mathf.FloorToInt(-world.y / CellSize));

        public Vector2 CellCenter(Vector2Int cell) =>
            new Vector2((cell.x + 0.5f) * CellSize, -(cell.y + 0.5f) * CellSize);

        public bool IsWalkableWorld(Vector2 world)
        {
            var cell = WorldToCell(world);
            return IsWalkable(cell.x, cell.y);
        }

        public bool IsExitWorld(Vector2 world)
        {
            var cell = WorldToCell(world);
            return IsExit(cell.x, cell.y);
        }

        /// <summary>
        /// True when the pivot and all four corners of an object of this extent lie on walkable
        /// cells.
        /// </summary>
        public bool BoxWalkable(Vector2 feet, float halfWidth, float halfHeight) =>
            IsWalkableWorld(feet + new Vector2(-halfWidth, -halfHeight)) &&
            IsWalkableWorld(feet + new Vector2(halfWidth, -halfHeight)) &&
            IsWalkableWorld(feet + new Vector2(-halfWidth, halfHeight)) &&
            IsWalkableWorld(feet + new Vector2(halfWidth, halfHeight)) &&
            IsWalkableWorld(feet);

        public bool TryRandomFloorCell(Vector2 awayFrom, float minDistance, out Vector2Int cell)
        {
            // Draws may repeat a cell. The method gives up after 200 draws that fail to find a
            // cell with four walkable neighbours at least minDistance from awayFrom.
            for (int i = 0; i < 200; i++)
            {
                var c = floorCells[GameRandom.Range(0, floorCells.Count)];
                if (!HasRoomAround(c)) continue;
                if (Vector2.Distance(CellCenter(c), awayFrom) < minDistance) continue;
                cell = c; return true;
            }
            cell = default; return false;
        }

        /// <summary>
        /// Seeded variant: draws from the caller's generator, so the chosen cell depends only on
        /// that generator's seed.
        /// </summary>
        public bool TryRandomFloorCell(System.Random rng, Vector2 awayFrom, float minDistance, out Vector2Int cell)
        {
            // It makes 400 attempts and draws only from rng, so the same generator state and map
            // give the same cell.
            for (int i = 0; i < 400; i++)
            {
                var c = floorCells[rng.Next(floorCells.Count)];
                if (!HasRoomAround(c)) continue;
                if (Vector2.Distance(CellCenter(c), awayFrom) < minDistance) continue;
                cell = c; return true;
            }
            cell = default; return false;
        }

        public bool TryRandomFloorNear(Vector2Int center, int radius, out Vector2Int cell)
        {
            for (int i = 0; i < 30; i++)
            {
                var c = new Vector2Int(
                    center.x + GameRandom.Range(-radius, radius + 1),
                    center.y + GameRandom.Range(-radius, radius + 1));
                // Candidates come from the square around center and must be open floor with four
                // walkable neighbours; after 30 misses, cell is set to center and the method
                // returns false.
                if (!IsOpenFloor(c.x, c.y) || !HasRoomAround(c)) continue;
                cell = c; return true;
            }
            cell = center; return false;
        }

        public Vector2 ExitCenter()
        {
            // With no exits this returns the world origin. Otherwise it returns the mean of the
            // exit cell centres: exits (2,0) and (3,0) give (1.5, -0.25).
            if (exitCells.Count == 0) return Vector2.zero;
            Vector2 sum = Vector2.zero;
            foreach (var ex in exitCells) sum += CellCenter(ex);
            return sum / exitCells.Count;
        }

        /// <summary>
        /// Only the four edge neighbours are checked, not the diagonals, and any of them may be an
        /// exit or behind-wall cell.
        /// </summary>
        bool HasRoomAround(Vector2Int c) =>
            IsWalkable(c.x - 1, c.y) && IsWalkable(c.x + 1, c.y) &&
            IsWalkable(c.x, c.y - 1) && IsWalkable(c.x, c.y + 1);
    }
}
