using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// Builds a floor from a seed: rooms and corridors planned on the 8-pixel tile grid, then each
    /// tile dressed with a bank tile whose shape key matches the plan around it.
    /// </summary>
    public static class CryptGenerator
    {
        /// <summary>Added to a source index taken from the crypt's bank while dressing another zone.</summary>
        private const int CryptTileRef = 16777216;

        /// <summary>Returns null when the art's layers are missing, so the caller builds its fallback map.</summary>
        public static CryptLevel Generate(int seed, int floorInTier, bool withShrine, bool portal, ZoneArt art)
        {
            art = art ?? ZoneArt.Crypt;
            var bank = CryptSource.Load(art);
            if (bank == null) return null;
            return new Builder(bank, CryptSource.Load(), new System.Random(seed)).Build(floorInTier, withShrine, portal, art);
        }

        private sealed class Room
        {
            public int X, Y, W, H;
            public int CX { get { return X + W / 2; } }
            public int CY { get { return Y + H / 2; } }
        }

        private sealed class Builder
        {
            private readonly CryptSource bank;
            private readonly CryptSource crypt;
            private readonly System.Random rng;
            private readonly int tw, th, cw;
            private readonly bool[] open;
            private readonly bool[] sealedTile;
            private readonly char[] plan;
            private readonly List<Room> rooms = new List<Room>();
            private CryptLevel level;

            public Builder(CryptSource bank, CryptSource crypt, System.Random rng)
            {
                this.bank = bank;
                this.crypt = crypt;
                this.rng = rng;
                tw = bank.TilesW;
                th = bank.TilesH;
                cw = tw * 2;
                open = new bool[tw * th];
                sealedTile = new bool[tw * th];
                plan = new char[tw * th * 4];
            }

            public CryptLevel Build(int floorInTier, bool withShrine, bool portal, ZoneArt art)
            {
                level = new CryptLevel
                {
                    Width = bank.Width, Height = bank.Height, TilesW = tw, TilesH = th, Art = art,
                    Floor = new Color32[bank.Width * bank.Height],
                    Walls = new Color32[bank.Width * bank.Height],
                    Props = new Color32[bank.Width * bank.Height],
                    Open = open, SourceTiles = new int[tw * th], MatchLevels = new int[tw * th],
                };
                for (int i = 0; i < tw * th; i++) level.SourceTiles[i] = level.MatchLevels[i] = -1;

                // Five rooms on a tier's first floor, nine on its tenth.
                PlaceRooms(4 + (floorInTier + 1) / 2);
                JoinRooms();
                level.RoomCount = rooms.Count;
                var exit = FarthestRoom();
                if (withShrine) PlaceShrine();

                for (int cy = 0; cy < th * 2; cy++)
                    for (int cx = 0; cx < cw; cx++)
                    {
                        int tile = cy / 2 * tw + cx / 2;
                        plan[cy * cw + cx] = !open[tile] ? '#' : sealedTile[tile] ? 'S' : '.';
                    }
                if (portal)
                {
                    level.HasPortal = true;
                    level.PortalCenterPixels = new Vector2(exit.CX * 8, exit.CY * 8);
                    for (int cy = exit.CY * 2 - 2; cy < exit.CY * 2 + 2; cy++)
                        for (int cx = exit.CX * 2 - 2; cx < exit.CX * 2 + 2; cx++) plan[cy * cw + cx] = 'E';
                }
                else SetStairs(exit);
                plan[rooms[0].CY * 2 * cw + rooms[0].CX * 2] = 'P';

                Dress();
                foreach (var zone in bank.Zones)
                    if (StillStands(zone)) level.Zones.Add(zone);
                return level;
            }

            private bool OpenAt(int tx, int ty)
            {
                return tx >= 0 && ty >= 0 && tx < tw && ty < th && open[ty * tw + tx];
            }

            private void Carve(int x, int y, int w, int h)
            {
                for (int ty = y; ty < y + h; ty++)
                    for (int tx = x; tx < x + w; tx++) open[ty * tw + tx] = true;
            }

            private bool AnyOpen(int x, int y, int w, int h)
            {
                for (int ty = y; ty < y + h; ty++)
                    for (int tx = x; tx < x + w; tx++)
                        if (OpenAt(tx, ty)) return true;
                return false;
            }

            /// <summary>Rooms of 8 to 13 by 7 to 10 tiles, three tiles apart and two from the edge.</summary>
            private void PlaceRooms(int count)
            {
                for (int attempt = 0; attempt < 1000 && rooms.Count < count; attempt++)
                {
                    var room = new Room { W = rng.Next(8, 14), H = rng.Next(7, 11) };
                    room.X = rng.Next(2, tw - room.W - 2);
                    room.Y = rng.Next(2, th - room.H - 2);
                    bool clear = true;
                    foreach (var r in rooms)
                        if (room.X < r.X + r.W + 3 && r.X < room.X + room.W + 3 && room.Y < r.Y + r.H + 3 && r.Y < room.Y + room.H + 3)
                            clear = false;
                    if (!clear) continue;
                    rooms.Add(room);
                    Carve(room.X, room.Y, room.W, room.H);
                }
            }

            /// <summary>Joins each room to the nearest earlier one by a two-tile L-shaped corridor.</summary>
            private void JoinRooms()
            {
                for (int i = 1; i < rooms.Count; i++)
                {
                    Room a = rooms[i], b = rooms[0];
                    for (int j = 1; j < i; j++)
                        if (Mathf.Abs(rooms[j].CX - a.CX) + Mathf.Abs(rooms[j].CY - a.CY) < Mathf.Abs(b.CX - a.CX) + Mathf.Abs(b.CY - a.CY))
                            b = rooms[j];
                    // Across then down from a, or down then across: the corner takes one room's
                    // centre column and the other's centre row.
                    bool acrossFirst = rng.Next(2) == 0;
                    int cornerX = acrossFirst ? b.CX : a.CX, cornerY = acrossFirst ? a.CY : b.CY;
                    Carve(Mathf.Min(a.CX, b.CX), cornerY, Mathf.Abs(a.CX - b.CX) + 2, 2);
                    Carve(cornerX, Mathf.Min(a.CY, b.CY), 2, Mathf.Abs(a.CY - b.CY) + 2);
                }
            }

            /// <summary>The room whose centre is the most steps from the first room's centre.</summary>
            private Room FarthestRoom()
            {
                var steps = new int[tw * th];
                for (int i = 0; i < steps.Length; i++) steps[i] = -1;
                var queue = new Queue<int>();
                int first = rooms[0].CY * tw + rooms[0].CX;
                steps[first] = 0;
                queue.Enqueue(first);
                while (queue.Count > 0)
                {
                    int t = queue.Dequeue();
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = t % tw + (d == 0 ? -1 : d == 1 ? 1 : 0), ny = t / tw + (d == 2 ? -1 : d == 3 ? 1 : 0);
                        if (!OpenAt(nx, ny) || steps[ny * tw + nx] >= 0) continue;
                        steps[ny * tw + nx] = steps[t] + 1;
                        queue.Enqueue(ny * tw + nx);
                    }
                }
                Room far = rooms[0];
                foreach (var room in rooms)
                    if (steps[room.CY * tw + room.CX] > steps[far.CY * tw + far.CX]) far = room;
                return far;
            }

            /// <summary>
            /// A dead-end room two tiles clear of everything, entered from below through a door in
            /// its bottom wall. The door and the whole room are sealed cells, so nothing spawns and
            /// no switch lands inside, and they open together when the secret is found.
            /// </summary>
            private void PlaceShrine()
            {
                for (int attempt = 0; attempt < 2000; attempt++)
                {
                    int w = rng.Next(6, 9), h = rng.Next(4, 7);
                    int x = rng.Next(3, tw - w - 3), y = rng.Next(3, th - h - 3);
                    if (AnyOpen(x - 2, y - 2, w + 4, h + 4)) continue;
                    int door = x + w / 2 - 1, row = y + h;
                    // The corridor runs down from the door to the first open tile, at most 16 tiles.
                    int end = row + 1;
                    while (end < th - 2 && end - row < 16 && !OpenAt(door, end) && !OpenAt(door + 1, end)) end++;
                    if (!OpenAt(door, end) && !OpenAt(door + 1, end)) continue;

                    Carve(x, y, w, h);
                    Carve(door, row, 2, end - row);
                    for (int ty = y; ty < row; ty++)
                        for (int tx = x; tx < x + w; tx++) sealedTile[ty * tw + tx] = true;
                    sealedTile[row * tw + door] = sealedTile[row * tw + door + 1] = true;

                    level.HasShrine = true;
                    level.ShrineAltarPixels = new Vector2((x + w / 2f) * 8f, (y + h / 2f) * 8f);
                    SetDoor(door, row);
                    return;
                }
            }

            /// <summary>
            /// The crypt's door art (its Doors layer's opaque box, or two blank tiles) stands over the
            /// door gap, its bottom tile row on <paramref name="row"/>; the tiles under it are set down
            /// whole from the crypt's bank.
            /// </summary>
            private void SetDoor(int door, int row)
            {
                var source = new RectInt(0, 0, 16, 8);
                if (crypt != null)
                {
                    int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
                    for (int i = 0; i < crypt.Doors.Length; i++)
                    {
                        if (crypt.Doors[i].a == 0) continue;
                        int px = i % crypt.Width, py = i / crypt.Width;
                        x0 = Mathf.Min(x0, px); x1 = Mathf.Max(x1, px);
                        y0 = Mathf.Min(y0, py); y1 = Mathf.Max(y1, py);
                    }
                    if (x1 >= 0) source = new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
                }
                int sx = source.xMin / 8, sy = source.yMin / 8;
                int bw = (source.xMax - 1) / 8 - sx + 1, bh = (source.yMax - 1) / 8 - sy + 1;
                int lx = door + 1 - bw / 2, ly = row - bh + 1;
                SetDownBlock(sx, sy, lx, ly, bw, bh, false);
                level.ShrineDoorSource = source;
                level.ShrineDoor = new RectInt(source.x + (lx - sx) * 8, source.y + (ly - sy) * 8, source.width, source.height);
                level.ShrineDoorGroundRow = level.ShrineDoor.yMax - 1;
            }

            /// <summary>
            /// The crypt's stairs (the tiles under its walk map's 'E' cells, or a blank 2 by 2 block)
            /// set down whole in the middle of the room, with their 'E' cells.
            /// </summary>
            private void SetStairs(Room room)
            {
                int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
                for (int cy = 0; crypt != null && cy < crypt.TilesH * 2; cy++)
                    for (int cx = 0; cx < crypt.TilesW * 2; cx++)
                    {
                        if (crypt.WalkAt(cx, cy) != 'E') continue;
                        x0 = Mathf.Min(x0, cx / 2); x1 = Mathf.Max(x1, cx / 2);
                        y0 = Mathf.Min(y0, cy / 2); y1 = Mathf.Max(y1, cy / 2);
                    }
                bool found = x1 >= 0;
                if (!found) { x0 = y0 = 0; x1 = y1 = 1; }
                int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
                int lx = room.CX - bw / 2, ly = room.CY - bh / 2;
                SetDownBlock(x0, y0, lx, ly, bw, bh, true);
                for (int cy = 0; cy < bh * 2; cy++)
                    for (int cx = 0; cx < bw * 2; cx++)
                    {
                        int x = lx * 2 + cx, y = ly * 2 + cy;
                        if (!OpenAt(x / 2, y / 2)) continue;
                        if (!found || crypt.WalkAt(x0 * 2 + cx, y0 * 2 + cy) == 'E') plan[y * cw + x] = 'E';
                    }
            }

            /// <summary>Copies a block of the crypt's tiles to the level and locks them against dressing.</summary>
            private void SetDownBlock(int sx, int sy, int lx, int ly, int bw, int bh, bool stairs)
            {
                for (int by = 0; by < bh; by++)
                    for (int bx = 0; bx < bw; bx++)
                    {
                        if (!(lx + bx >= 0 && ly + by >= 0 && lx + bx < tw && ly + by < th)) continue;
                        int dst = (ly + by) * tw + lx + bx;
                        level.LockedTiles.Add(dst);
                        if (crypt == null || sx + bx >= crypt.TilesW || sy + by >= crypt.TilesH) continue;
                        int src = (sy + by) * crypt.TilesW + sx + bx;
                        CopyTile(crypt, src, dst, stairs);
                        level.SourceTiles[dst] = src + (crypt == bank ? 0 : CryptTileRef);
                    }
            }

            private void CopyTile(CryptSource from, int src, int dst, bool stairs)
            {
                int sx = src % from.TilesW * 8, sy = src / from.TilesW * 8;
                int dx = dst % tw * 8, dy = dst / tw * 8;
                for (int row = 0; row < 8; row++)
                    for (int col = 0; col < 8; col++)
                    {
                        int s = (sy + row) * from.Width + sx + col;
                        int d = (dy + row) * level.Width + dx + col;
                        level.Floor[d] = stairs && from.Stairs[s].a > 0 ? from.Stairs[s] : from.Floor[s];
                        level.Walls[d] = from.Walls[s];
                        level.Props[d] = from.Props[s];
                    }
            }

            /// <summary>
            /// Each unlocked tile takes a bank tile from the largest window whose key has entries,
            /// with its pixels and its walk cells; the plan's P, E and S cells stay. Tiles with no
            /// match keep clear pixels and the plan's cells.
            /// </summary>
            private void Dress()
            {
                var walk = (char[])plan.Clone();
                for (int ty = 0; ty < th; ty++)
                    for (int tx = 0; tx < tw; tx++)
                    {
                        int tile = ty * tw + tx;
                        if (level.LockedTiles.Contains(tile)) continue;
                        for (int l = 0; l < CryptSource.Levels.Length; l++)
                        {
                            List<int> list;
                            int key = CryptSource.ShapeKey(OpenAt, tx, ty, CryptSource.Levels[l]);
                            if (!bank.Tables[l].TryGetValue(key, out list) || list.Count == 0) continue;
                            int src = list[rng.Next(list.Count)];
                            level.SourceTiles[tile] = src;
                            level.MatchLevels[tile] = l;
                            CopyTile(bank, src, tile, false);
                            for (int dy = 0; dy < 2; dy++)
                                for (int dx = 0; dx < 2; dx++)
                                {
                                    int cell = (ty * 2 + dy) * cw + tx * 2 + dx;
                                    if (plan[cell] == 'P' || plan[cell] == 'E' || plan[cell] == 'S') continue;
                                    char ch = bank.WalkAt(src % bank.TilesW * 2 + dx, src / bank.TilesW * 2 + dy);
                                    // The bank's own start is plain floor here.
                                    walk[cell] = ch == 'P' ? '.' : ch;
                                }
                            break;
                        }
                    }

                var text = new StringBuilder();
                for (int cy = 0; cy < th * 2; cy++)
                {
                    if (cy > 0) text.Append('\n');
                    text.Append(walk, cy * cw, cw);
                }
                level.WalkText = text.ToString();
            }

            /// <summary>An overhead zone stands when every tile under it is its own bank tile, in place.</summary>
            private bool StillStands(OccluderBuilder.OverheadZone zone)
            {
                for (int ty = zone.Pixels.yMin / 8; ty <= (zone.Pixels.yMax - 1) / 8; ty++)
                    for (int tx = zone.Pixels.xMin / 8; tx <= (zone.Pixels.xMax - 1) / 8; tx++)
                        if (tx < 0 || ty < 0 || tx >= tw || ty >= th || level.SourceTiles[ty * tw + tx] != ty * tw + tx) return false;
                return true;
            }
        }
    }
}
