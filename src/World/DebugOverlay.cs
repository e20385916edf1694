/*
 * Provides developer tools toggled by F1, F2 and F3: a coloured walk-grid sprite laid over the
 * world, a flag that lifts the fog, and a dump of the current floor to a timestamped folder.
 * Update reads the keys and rebuilds the grid texture only when the grid object or the secret's
 * open state changes. OnGUI draws the status text and, while exploring, labels the grid with
 * column letters and row numbers, outlines the cell under the mouse and copies a clicked cell or
 * dragged range to the clipboard. DepthSorter sets each sprite's sorting order from its world
 * height.
 */
using System.IO;
using System.Text;
using LastReliquary.Core;
using LastReliquary.Rules;
using LastReliquary.UI;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// Development aid: F1 lays the walk grid over the floor as coloured cells,
    /// F2 lifts the fog, F3 dumps the level to disk. Off until asked for, so it
    /// costs nothing in play.
    ///
    /// The grid image is a sprite in the world, so it sits on the cells it
    /// describes wherever the camera goes.
    /// </summary>
    public sealed class DebugOverlay : MonoBehaviour
    {
        /// <summary>Draws above the rest of the level.</summary>
        private const int SortingOrder = 32001;
        /// <summary>Texture pixels per grid cell.</summary>
        private const int PixelsPerCell = 4;

        /// <summary>
        /// Static, so any code can read the F1 state; here it decides whether the sprite is enabled
        /// and whether the cell labels are drawn.
        /// </summary>
        public static bool GridVisible { get; private set; }

        /// <summary>Lets the debug menu take the fog off to see a level whole.</summary>
        public static bool FogHidden { get; private set; }

        /// <summary>
        /// Fills chosen by CellColor, all translucent so the level art shows through; the two line
        /// colours below are blended over cell edges by Blend.
        /// </summary>
        private static readonly Color32 Walkable = new Color32(60, 220, 90, 70);
        private static readonly Color32 BehindWall = new Color32(60, 160, 255, 90);
        private static readonly Color32 Blocked = new Color32(235, 60, 60, 110);
        private static readonly Color32 Sealed = new Color32(230, 70, 230, 120);
        private static readonly Color32 Exit = new Color32(255, 230, 40, 170);
        private static readonly Color32 Start = new Color32(255, 255, 255, 200);
        private static readonly Color32 CellLine = new Color32(0, 0, 0, 70);
        private static readonly Color32 TileLine = new Color32(0, 0, 0, 150);

        /// <summary>
        /// Assigned only in Create, and Update uses it with no null check, so the component must be
        /// made through Create.
        /// </summary>
        private SpriteRenderer sr;
        private Texture2D texture;
        /// <summary>
        /// The grid and shrine state the texture was last built from; Update compares against them
        /// so Rebuild runs only when one changes.
        /// </summary>
        private WalkGrid drawnGrid;
        private bool drawnOpen;
        private string lastDump;
        private string copied;
        /// <summary>
        /// Starts at -10 so that unscaledTime minus it is at least 10 at launch, which keeps the
        /// two-second "Copied" line hidden until a real copy happens.
        /// </summary>
        private float copiedAt = -10f;
        /// <summary>
        /// The drag spans many OnGUI calls, so its state lives in fields rather than locals.
        /// </summary>
        private bool dragging;
        private Vector2Int dragStart;

        private static readonly Color PlayerFill = new Color(1f, 0.6f, 0.1f, 0.45f);
        private static readonly Color PlayerEdge = new Color(1f, 0.75f, 0.2f, 1f);

        public static DebugOverlay Create(Transform parent)
        {
            GameObject go = new GameObject("DebugOverlay");
            go.transform.SetParent(parent, false);
            DebugOverlay overlay = go.AddComponent<DebugOverlay>();
            overlay.sr = go.AddComponent<SpriteRenderer>();
            overlay.sr.sortingOrder = SortingOrder;
            // Hidden until Update finds the grid switched on and a map loaded.
            overlay.sr.enabled = false;
            return overlay;
        }

        private void OnDestroy()
        {
            // Textures made at runtime are not freed with the GameObject, so the grid texture is
            // destroyed here.
            if (texture != null) Destroy(texture);
        }

        private void Update()
        {
            if (InputReader.Pressed(KeyCode.F1)) GridVisible = !GridVisible;
            if (InputReader.Pressed(KeyCode.F2)) FogHidden = !FogHidden;
            if (InputReader.Pressed(KeyCode.F3)) Dump();

            GameManager game = GameManager.Instance;
            WalkGrid grid = game != null ? game.Map.Grid : null;
            // Turning the grid off or losing the map hides the sprite and skips the rebuild check.
            sr.enabled = GridVisible && grid != null;
            if (!sr.enabled) return;

            // With no secret on the floor only a new grid triggers a rebuild; with one, opening it
            // redraws the sealed cells.
            if (grid != drawnGrid || (game.Secret != null && game.Secret.Opened != drawnOpen))
                Rebuild(grid, game.Secret != null && game.Secret.Opened);
        }

        /// <summary>
        /// Writes the current floor to its own folder: the walk text, a tile
        /// layout, a CSV of the source tile behind each tile, where the hero
        /// stands, and a PNG of the level with props over walls over floor.
        /// Pixels that nothing covers are written black.
        /// </summary>
        private void Dump()
        {
            GameManager game = GameManager.Instance;
            CryptLevel level = game != null ? game.Map.Level : null;
            // Without a level or a player nothing is written and lastDump keeps its old value.
            if (level == null || game.Player == null) return;

            // The stamp has second resolution, so two dumps of the same zone within one second
            // write into the same folder and the second replaces the files.
            string stamp = $"floor{game.Zone}-{System.DateTime.Now:HHmmss}";
            // One folder above Application.dataPath, then DebugDumps, then the stamp.
            string dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "DebugDumps", stamp));
            Directory.CreateDirectory(dir);

            File.WriteAllText(Path.Combine(dir, "walk.txt"), level.WalkText);

            StringBuilder layout = new StringBuilder();
            StringBuilder sources = new StringBuilder("tx,ty,open,locked,srcX,srcY,level\n");
            // The level's own art bank, falling back to ZoneArt.Crypt when it has none; the second
            // load is the crypt bank used for offset references.
            CryptSource art = CryptSource.Load(level.Art ?? ZoneArt.Crypt);
            CryptSource crypt = CryptSource.Load();
            // Source values at or above this point into the crypt bank after subtracting it;
            // negative values mean the tile has no source.
            const int cryptTileRef = 16777216;
            for (int y = 0; y < level.TilesH; y++)
            {
                for (int x = 0; x < level.TilesW; x++)
                {
                    int i = y * level.TilesW + x;
                    bool locked = level.LockedTiles.Contains(i);
                    // Legend: locked tiles are 'o' when open and 'L' when shut; other tiles are
                    // '.' when open, '#' when closed with a source tile, and a space when closed
                    // with none.
                    layout.Append(locked ? (level.Open[i] ? 'o' : 'L')
                        : level.Open[i] ? '.' : level.SourceTiles[i] >= 0 ? '#' : ' ');
                    int src = level.SourceTiles[i];
                    CryptSource bank = src >= cryptTileRef ? crypt : art;
                    if (src >= cryptTileRef) src -= cryptTileRef;
                    // Tiles with no source or no bank are left out of the CSV; the index is split
                    // by bank width, so in a bank 10 tiles wide a source of 23 gives srcX 3 and
                    // srcY 2.
                    if (src >= 0 && bank != null)
                        sources.Append(x).Append(',').Append(y).Append(',').Append(level.Open[i] ? 1 : 0)
                            .Append(',').Append(locked ? 1 : 0).Append(',').Append(src % bank.TilesW)
                            .Append(',').Append(src / bank.TilesW).Append(',').Append(level.MatchLevels[i]).Append('\n');
                }
                layout.Append('\n');
            }

            File.WriteAllText(Path.Combine(dir, "layout.txt"), layout.ToString());
            File.WriteAllText(Path.Combine(dir, "sources.csv"), sources.ToString());

            // The tile line halves the cell by integer division, as two cells make one tile, so
            // cell (5,7) is on tile (2,3).
            Vector2Int heroCell = game.Map.Grid.WorldToCell(game.Player.Feet);
            File.WriteAllText(Path.Combine(dir, "hero.txt"),
                $"cell {CellName(heroCell.x, heroCell.y)} ({heroCell.x},{heroCell.y})\n" +
                $"tile {heroCell.x / 2},{heroCell.y / 2}\n" +
                $"zone {game.Zone}\n");

            int w = level.Width;
            int h = level.Height;
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    Color32 c = level.Floor[i];
                    // Each layer replaces the one below wherever its alpha is above zero, giving
                    // props over walls over floor.
                    if (level.Walls[i].a > 0) c = level.Walls[i];
                    if (level.Props[i].a > 0) c = level.Props[i];
                    if (c.a == 0) c = new Color32(0, 0, 0, 255);
                    // Texture2D rows run bottom-up, so level row y goes to row h-1-y and the PNG
                    // keeps level row 0 at the top.
                    px[(h - 1 - y) * w + x] = c;
                }
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            tex.Apply();
            File.WriteAllBytes(Path.Combine(dir, "floor.png"), tex.EncodeToPNG());
            // The temporary texture is only needed to encode the PNG.
            Destroy(tex);

            lastDump = dir;
            Debug.Log($"[Last Reliquary] Floor dumped to {dir}");
        }

        /// <summary>
        /// Column letters plus a one-based row, so (0,0) is A1 and (27,13) is AB14.
        /// </summary>
        public static string CellName(int x, int y) => $"{ColumnName(x)}{y + 1}";

        /// <summary>Spreadsheet lettering: A to Z, then AA, AB and on.</summary>
        public static string ColumnName(int x)
        {
            // A negative x leaves the loop unrun and returns an empty string.
            string name = "";
            // Counting from one makes the lettering have no zero digit: x=27 becomes 28, giving
            // 'B' with 28/26... (27)/26=1 left, which gives 'A', so "AB"; x=25 becomes 26, giving
            // 'Z' and then 0, so "Z".
            for (x += 1; x > 0; x = (x - 1) / 26)
            {
                int letter = (x - 1) % 26;
                name = $"{(char)('A' + letter)}{name}";
            }
            return name;
        }

        private void OnGUI()
        {
            GameManager game = GameManager.Instance;
            // Nothing is drawn while the game is still booting.
            if (game == null || game.State == GameState.Boot) return;
            GuiKit.Begin();
            GUI.depth = 5;

            WalkGrid grid = game.Map.Grid;
            string text = "DEBUG  F1 grid " + (GridVisible ? "on" : "off")
                                              + "  F2 fog " + (FogHidden ? "off" : "on") + "  F3 dump floor";
            if (lastDump != null) text += "\nDumped to " + lastDump;
            if (GridVisible && game.Player != null && grid != null)
            {
                Vector2Int hero = grid.WorldToCell(game.Player.Feet);
                text += $"\nHero on {CellName(hero.x, hero.y)}   click a cell or drag over a zone to copy its name"
                      + "\n<color=#3cdc5a>walkable</color>  <color=#3ca0ff>behind wall</color>  <color=#eb3c3c>blocked</color>"
                      + "  <color=#e646e6>sealed</color>  <color=#ffe628>exit</color>  <color=#ffffff>start</color>  <color=#ff9a1a>hero</color>";
                // Unscaled time keeps the two-second notice running while the game is paused.
                if (Time.unscaledTime - copiedAt < 2f) text += "\nCopied " + copied;
            }
            GuiKit.Shadowed(new Rect(12, 128, 900, 80), text, GuiKit.Small, Color.white);

            // Labels and cell picking appear only during exploration, while the status text shows
            // in every state past Boot.
            if (GridVisible && grid != null && game.State == GameState.Explore) DrawCellNames(game, grid);
        }

        /// <summary>
        /// Spreadsheet lettering along the bottom edge and numbers down the side;
        /// the cell under the cursor is traced and named beside it, which is
        /// what makes a report like "missing a wall at B14" checkable.
        /// </summary>
        private void DrawCellNames(GameManager game, WalkGrid grid)
        {
            Camera cam = game.Cam.Camera;
            float width = GuiKit.Width;
            float height = GuiKit.Height;
            Rect view = game.Cam.ViewRect;
            // World y grows upward while rows grow downward, so the row range comes from the
            // negated view edges; both ranges are clamped to the grid.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(view.xMin / WalkGrid.CellSize));
            int x1 = Mathf.Min(grid.Width - 1, Mathf.CeilToInt(view.xMax / WalkGrid.CellSize));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(-view.yMax / WalkGrid.CellSize));
            int y1 = Mathf.Min(grid.Height - 1, Mathf.CeilToInt(-view.yMin / WalkGrid.CellSize));

            float rowY = height - 46f;
            GuiKit.Fill(new Rect(0, rowY - 2, width, 16), new Color(0, 0, 0, 0.55f));
            for (int x = x0; x <= x1; x++)
            {
                // Only the x of this point is used: each letter sits under its column's centre,
                // while the strip stays fixed near the bottom of the screen.
                Vector2 p = GuiKit.WorldToGui(cam, grid.CellCenter(new Vector2Int(x, y0)));
                GUI.Label(new Rect(p.x - 12, rowY, 24, 14), ColumnName(x), GuiKit.LabelCenter);
            }

            float colX = width - 30;
            GuiKit.Fill(new Rect(colX - 2, 0, 32, height), new Color(0, 0, 0, 0.55f));
            for (int y = y0; y <= y1; y++)
            {
                // Likewise only the y is used, placing each number beside its row in the fixed
                // strip at the right edge.
                Vector2 p = GuiKit.WorldToGui(cam, grid.CellCenter(new Vector2Int(x0, y)));
                GUI.Label(new Rect(colX, p.y - 7, 28, 14), (y + 1).ToString(), GuiKit.LabelCenter);
            }

            DrawPlayerCells(game, cam);

            Vector2 mouse = Event.current.mousePosition;
            // GUI coordinates start at the top-left and are scaled by GuiKit.Scale; screen
            // coordinates start at the bottom-left in real pixels.
            Vector3 screen = new Vector3(mouse.x * GuiKit.Scale, Screen.height - mouse.y * GuiKit.Scale, 0f);
            Vector2 world = cam.ScreenToWorldPoint(screen);
            Vector2Int under = grid.WorldToCell(world);
            // A drag holds to the grid's edge, so its release off the grid still ends it.
            if (dragging) under = new Vector2Int(Mathf.Clamp(under.x, 0, grid.Width - 1), Mathf.Clamp(under.y, 0, grid.Height - 1));
            // Off the grid and not dragging: no outline is drawn and no drag can start.
            if (under.x < 0 || under.y < 0 || under.x >= grid.Width || under.y >= grid.Height) return;

            // A cell's top-left corner in world units is (x*CellSize, -y*CellSize), and the next
            // cell's corner gives the opposite side.
            Vector2 lo = GuiKit.WorldToGui(cam, new Vector2(under.x * WalkGrid.CellSize, -under.y * WalkGrid.CellSize));
            Vector2 hi = GuiKit.WorldToGui(cam, new Vector2((under.x + 1) * WalkGrid.CellSize, -(under.y + 1) * WalkGrid.CellSize));
            Rect box = new Rect(lo.x, lo.y, hi.x - lo.x, hi.y - lo.y);
            Color ring = new Color(1f, 1f, 1f, 0.9f);
            GuiKit.Fill(new Rect(box.x, box.y, box.width, 1), ring);
            GuiKit.Fill(new Rect(box.x, box.yMax - 1, box.width, 1), ring);
            GuiKit.Fill(new Rect(box.x, box.y, 1, box.height), ring);
            GuiKit.Fill(new Rect(box.xMax - 1, box.y, 1, box.height), ring);
            string name = CellName(under.x, under.y);
            GuiKit.Shadowed(new Rect(mouse.x + 12, mouse.y - 4, 80, 16), name, GuiKit.Small, Color.white);

            // A click names one cell; a drag names the rectangle it swept.
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                dragStart = under;
                dragging = true;
                // Using the event stops other GUI from acting on the same click.
                e.Use();
            }
            if (dragging)
            {
                // Sorting the corners lets a drag go in any direction and still give a top-left to
                // bottom-right range.
                int lx = Mathf.Min(dragStart.x, under.x), hx = Mathf.Max(dragStart.x, under.x);
                int ly = Mathf.Min(dragStart.y, under.y), hy = Mathf.Max(dragStart.y, under.y);
                Vector2 a = GuiKit.WorldToGui(cam, new Vector2(lx * WalkGrid.CellSize, -ly * WalkGrid.CellSize));
                Vector2 b = GuiKit.WorldToGui(cam, new Vector2((hx + 1) * WalkGrid.CellSize, -(hy + 1) * WalkGrid.CellSize));
                GuiKit.Fill(new Rect(a.x, a.y, b.x - a.x, b.y - a.y), new Color(1f, 1f, 1f, 0.25f));
                // A single cell gives its own name; a range gives both corners, such as "B3:D5".
                string named = lx == hx && ly == hy ? CellName(lx, ly) : $"{CellName(lx, ly)}:{CellName(hx, hy)}";
                GuiKit.Shadowed(new Rect(mouse.x + 12, mouse.y + 10, 120, 16), named, GuiKit.Small, new Color(1f, 0.9f, 0.4f));
                if (e.type == EventType.MouseDrag) e.Use();
                // rawType still reports MouseUp after the event is used elsewhere, so the drag
                // ends wherever the button is released.
                if (e.rawType == EventType.MouseUp)
                {
                    dragging = false;
                    // Copies to the system clipboard and starts the two-second notice.
                    GUIUtility.systemCopyBuffer = named;
                    copied = named;
                    copiedAt = Time.unscaledTime;
                    if (e.type == EventType.MouseUp) e.Use();
                }
            }
        }

        /// <summary>
        /// The cells the hero's footprint covers, filled and outlined in orange.
        /// </summary>
        private static void DrawPlayerCells(GameManager game, Camera cam)
        {
            if (game.Player == null) return;
            Rect box = PlayerFootprint.BoundsAt(game.Player.Feet);
            const float cell = WalkGrid.CellSize;
            int lo = Mathf.FloorToInt(box.xMin / cell);
            // Subtracting one from the ceiling keeps an edge that falls exactly on a cell boundary
            // from claiming the next cell: with cells 0.5 wide, a box from 0.2 to 1.0 covers cells
            // 0 and 1.
            int hi = Mathf.CeilToInt(box.xMax / cell) - 1;
            int bot = Mathf.FloorToInt(-box.yMax / cell);
            int top = Mathf.CeilToInt(-box.yMin / cell) - 1;
            for (int y = bot; y <= top; y++)
                for (int x = lo; x <= hi; x++)
                {
                    Vector2 tl = GuiKit.WorldToGui(cam, new Vector2(x * cell, -y * cell));
                    Vector2 br = GuiKit.WorldToGui(cam, new Vector2((x + 1) * cell, -(y + 1) * cell));
                    Rect r = new Rect(tl.x, tl.y, br.x - tl.x, br.y - tl.y);
                    GuiKit.Fill(r, PlayerFill);
                    GuiKit.Fill(new Rect(r.x, r.y, r.width, 1), PlayerEdge);
                    GuiKit.Fill(new Rect(r.x, r.yMax - 1, r.width, 1), PlayerEdge);
                    GuiKit.Fill(new Rect(r.x, r.y, 1, r.height), PlayerEdge);
                    GuiKit.Fill(new Rect(r.xMax - 1, r.y, 1, r.height), PlayerEdge);
                }
        }

        private void Rebuild(WalkGrid grid, bool shrineOpen)
        {
            drawnGrid = grid;
            drawnOpen = shrineOpen;

            int w = grid.Width * PixelsPerCell;
            int h = grid.Height * PixelsPerCell;
            // The texture is reused when the size matches and reallocated only when the grid size
            // changes.
            if (texture == null || texture.width != w || texture.height != h)
            {
                if (texture != null) Destroy(texture);
                texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;

                // Pivot at its corner with the world origin as that corner, so
                // cell (x,y) lands at (x,y) in world units with no offset maths.
                sr.sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0, 1),
                                          PixelsPerCell / WalkGrid.CellSize);
                transform.position = Vector3.zero;
            }

            Color32[] pixels = new Color32[w * h];
            Vector2Int start = grid.PlayerStart;

            for (int y = 0; y < grid.Height; y++)
                for (int x = 0; x < grid.Width; x++)
                {
                    Color32 cell = CellColor(grid, x, y, start);
                    for (int py = 0; py < PixelsPerCell; py++)
                        for (int px = 0; px < PixelsPerCell; px++)
                        {
                            Color32 p = cell;
                            // Only the first pixel column and row of each cell are drawn as lines;
                            // after the vertical flip these are its left and top edges.
                            bool edge = px == 0 || py == 0;
                            if (edge)
                            {
                                // Every second line is darker: two cells make one tile.
                                bool tile = (px == 0 && x % 2 == 0) || (py == 0 && y % 2 == 0);
                                p = Blend(cell, tile ? TileLine : CellLine);
                            }
                            int gx = x * PixelsPerCell + px;
                            int gy = y * PixelsPerCell + py;
                            pixels[(h - 1 - gy) * w + gx] = p;
                        }
                }

            texture.SetPixels32(pixels);
            // Leaving the texture readable allows later rebuilds to rewrite the pixels in place.
            texture.Apply(false, false);
        }

        /// <summary>
        /// Checks run in priority order: start, then exit, then sealed (a walkable sealed cell
        /// shows as walkable), then blocked, then open floor against behind-wall.
        /// </summary>
        private static Color32 CellColor(WalkGrid grid, int x, int y, Vector2Int start)
        {
            if (x == start.x && y == start.y) return Start;
            if (grid.IsExit(x, y)) return Exit;
            if (grid.IsSealed(x, y)) return grid.IsWalkable(x, y) ? Walkable : Sealed;
            if (!grid.IsWalkable(x, y)) return Blocked;
            return grid.IsOpenFloor(x, y) ? Walkable : BehindWall;
        }

        /// <summary>
        /// Colour is mixed by the upper colour's alpha and the result keeps the higher alpha:
        /// TileLine over Walkable gives a ≈ 0.59, red ≈ 24 and alpha 150.
        /// </summary>
        private static Color32 Blend(Color32 under, Color32 over)
        {
            float a = over.a / 255f;
            return new Color32(
                (byte)(over.r * a + under.r * (1 - a)),
                (byte)(over.g * a + under.g * (1 - a)),
                (byte)(over.b * a + under.b * (1 - a)),
                (byte)Mathf.Max(under.a, over.a));
        }
    }

    /// <summary>
    /// Puts the owner's sprite in front of or behind whatever shares its
    /// ground point. The camera is orthographic with no tilt, so depth has to
    /// be faked: an object lower on screen draws in front.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class DepthSorter : MonoBehaviour
    {
        /// <summary>
        /// Sets every frame, after movement, from the object's own height.
        /// </summary>
        private SpriteRenderer spriteRenderer;

        /// <summary>Sorting order for a foot at the given world height: two
        /// orders per art pixel, higher up sorting further back.</summary>
        public static int OrderForWorldY(float worldY) =>
            1000 - Mathf.RoundToInt(worldY * 8f * 2f);

        /// <summary>As <see cref="OrderForWorldY"/> for a row of level pixels,
        /// one order further back.</summary>
        public static int OrderForGroundRow(int pixelRow) => OrderForWorldY(-pixelRow / 8f) - 1;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so the order matches where the object ended up
            // this frame.
            spriteRenderer.sortingOrder = OrderForWorldY(transform.position.y);
        }
    }
}
