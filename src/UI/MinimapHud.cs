/*
 * Renders the explored part of the current floor as a texture. During exploration it appears as a
 * minimap in the top-right corner, centred on the hero; in the map state it is scaled to fit the
 * screen and shown with a legend. Each OnGUI pass first calls Refresh, which repaints the
 * one-pixel-per-cell texture only when the floor memory's grid or version has changed. One of the
 * two draw methods then lays the texture out and overlays markers on it. Both layouts place things
 * with the same pair of values, a map rectangle and a pixels-per-cell scale. World positions
 * become cells by dividing by TileSize and negating y.
 */
using LastReliquary.Core;
using LastReliquary.Rules;
using LastReliquary.World;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>
    /// The cartography layer. A minimap in the corner while you walk, the same map drawn large while
    /// you read it (<see cref="GameState.Map"/>). It shows only the cells the floor's memory has seen;
    /// walkable cells that are not open floor are drawn a shade darker. The seen/unseen record lives in
    /// <see cref="FloorMemory"/>; this is its viewport.
    /// </summary>
    public sealed class MinimapHud : MonoBehaviour
    {
        // Painted, not drawn: one flat pixel per cell, uploaded again whenever the memory's version
        // changes. Scaled with <see cref="FilterMode.Point"/>, so the map keeps its pixel-art edges
        // at either size.
        static readonly Color32 FloorColor = new Color32(86, 92, 112, 255);
        static readonly Color32 HiddenFloorColor = new Color32(70, 76, 96, 255);
        static readonly Color32 WallColor = new Color32(168, 190, 170, 255);
        /// <summary>
        /// Fully transparent, so unseen cells, and seen solid cells with no walkable neighbour, let
        /// the backdrop fill show through.
        /// </summary>
        static readonly Color32 Unknown = new Color32(0, 0, 0, 0);

        /// <summary>
        /// At MiniScale pixels per cell, this viewport shows about 113 by 80 cells around the hero
        /// (170 / 1.5 and 120 / 1.5).
        /// </summary>
        const float MiniWidth = 170f;
        const float MiniHeight = 120f;
        const float MiniScale = 1.5f;
        /// <summary>
        /// World units per grid cell: dividing a world coordinate by it gives a cell coordinate, so
        /// x = 3 becomes cell 6.
        /// </summary>
        const float TileSize = 0.5f;

        static readonly Color HeroColor = new Color(1f, 0.92f, 0.45f);
        static readonly Color EntryColor = new Color(0.45f, 0.9f, 0.5f);
        static readonly Color StairsColor = new Color(0.95f, 0.45f, 0.42f);
        static readonly Color PortalColor = new Color(0.45f, 0.85f, 1f);

        GameManager game;
        Texture2D texture;
        Color32[] pixels;
        /// <summary>
        /// Starts null, and OnGUI only gets this far with a non-null grid, so the first Refresh
        /// always paints.
        /// </summary>
        WalkGrid drawnGrid;
        int drawnVersion = -1;

        void Awake()
        {
            game = GetComponent<GameManager>();
        }

        void OnDestroy()
        {
            // The texture is created in code, so it is destroyed together with this component.
            if (texture != null) Destroy(texture);
        }

        void OnGUI()
        {
            if (game == null || game.Hero == null || game.Memory == null || game.Memory.Grid == null) return;

            var expanded = game.State == GameState.Map;
            if (!expanded && game.State != GameState.Explore) return;

            GuiKit.Begin();
            // Lower depth draws on top, so the full map covers depth-0 GUI, and the shrine, return
            // (-2) and settings (-3) panels draw over it.
            GUI.depth = expanded ? -1 : 0;

            Refresh();
            if (texture == null) return;

            if (expanded) DrawFullMap();
            else DrawMinimap();
        }

        void Refresh()
        {
            var memory = game.Memory;
            var grid = memory.Grid;
            // Repainting is keyed on both the grid instance and the memory version, so a new floor
            // repaints even if its version number matches the last one.
            if (grid == drawnGrid && memory.Version == drawnVersion) return;

            // The texture and buffer are reallocated only when the size changes; a floor of the
            // same size reuses both.
            if (texture == null || texture.width != grid.Width || texture.height != grid.Height)
            {
                if (texture != null) Destroy(texture);
                texture = new Texture2D(grid.Width, grid.Height, TextureFormat.RGBA32, mipChain: false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                pixels = new Color32[grid.Width * grid.Height];
            }

            drawnGrid = grid;
            drawnVersion = memory.Version;

            // Texture row 0 is the bottom edge, so grid row 0 is written to the top.
            var width = grid.Width;
            var height = grid.Height;
            for (var row = 0; row < height; row++)
            {
                for (var col = 0; col < width; col++)
                {
                    var color = Unknown;
                    if (memory.Seen(col, row))
                    {
                        // Exit cells count as open floor here, so they get the brighter shade even
                        // when the grid does not call them open floor.
                        if (grid.IsWalkable(col, row)) color = grid.IsOpenFloor(col, row) || grid.IsExit(col, row) ? FloorColor : HiddenFloorColor;
                        else if (NextToWalkable(grid, col, row)) color = WallColor;
                    }
                    // SetPixels32 fills from the bottom row up, so with height 40, grid row 0
                    // lands in buffer row 39 and grid row 39 in buffer row 0.
                    pixels[(height - 1 - row) * width + col] = color;
                }
            }

            texture.SetPixels32(pixels);
            // Keeping the texture readable lets the next change write into it again with
            // SetPixels32.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        /// <summary>
        /// Scans the 3×3 block around the cell, so only rock that borders walkable ground is
        /// painted as wall.
        /// </summary>
        static bool NextToWalkable(WalkGrid grid, int x, int y)
        {
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                if (grid.IsWalkable(x + dx, y + dy)) return true;
            return false;
        }

        // Top-right corner. A left click on the map opens the full map.
        void DrawMinimap()
        {
            var panel = new Rect(GuiKit.Width - MiniWidth - 18f, 10f, MiniWidth + 8f, MiniHeight + 22f);
            GuiKit.Panel(panel);

            var box = new Rect(panel.x + 4f, panel.y + 4f, MiniWidth, MiniHeight);
            GuiKit.Fill(box, new Color(0f, 0f, 0f, 0.55f));

            var grid = game.Memory.Grid;
            var hero = HeroCell(grid);

            var visibleW = MiniWidth / MiniScale;
            var visibleH = MiniHeight / MiniScale;
            // Centres the viewport on the hero: a hero at cell (60, 40) gives an origin near (3.3,
            // 13.3).
            var originX = hero.x - visibleW / 2f;
            var originY = hero.y - visibleH / 2f;

            GUI.BeginGroup(box);
            // Shifting the whole-floor rectangle by the negated origin puts the hero at the box
            // centre: (hero.x − originX) × 1.5 = 85 = MiniWidth / 2. BeginGroup clips the rest to
            // the box.
            var full = new Rect(
                -originX * MiniScale,
                -originY * MiniScale,
                grid.Width * MiniScale,
                grid.Height * MiniScale);
            GUI.DrawTexture(full, texture);

            DrawViewOutline(full, MiniScale);
            DrawMarkers(full, MiniScale, 4f);
            GUI.EndGroup();

            GuiKit.Shadowed(new Rect(panel.x, panel.yMax - 17f, panel.width - 6f, 14f), "M: map", GuiKit.LabelRight, GuiKit.Muted);

            var e = Event.current;
            // This test runs after EndGroup, so the mouse position and box are both in outer
            // coordinates.
            if (e.type == EventType.MouseDown && e.button == 0 && box.Contains(e.mousePosition))
            {
                // Consuming the event marks the click as used for any later GUI code this frame.
                e.Use();
                game.OpenMap();
            }
        }

        // The camera's current view, outlined on the map at the map's own scale.
        void DrawViewOutline(Rect mapRect, float scale)
        {
            var view = game.Cam.ViewRect;
            var left = mapRect.x + view.xMin / TileSize * scale;
            var right = mapRect.x + view.xMax / TileSize * scale;
            // World y grows upward while rows grow downward, so the view's top edge comes from
            // −yMax: yMax = −2 gives row 4, and yMin = −10 gives row 20.
            var top = mapRect.y + (-view.yMax) / TileSize * scale;
            var bottom = mapRect.y + (-view.yMin) / TileSize * scale;

            var edge = new Color(1f, 1f, 1f, 0.55f);
            GuiKit.Fill(new Rect(left, top, right - left, 1f), edge);
            GuiKit.Fill(new Rect(left, bottom - 1f, right - left, 1f), edge);
            GuiKit.Fill(new Rect(left, top, 1f, bottom - top), edge);
            GuiKit.Fill(new Rect(right - 1f, top, 1f, bottom - top), edge);
        }

        void DrawFullMap()
        {
            float sw = GuiKit.Width, sh = GuiKit.Height;
            GuiKit.Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.70f));

            var panel = new Rect(30, 24, sw - 60, sh - 48);
            GuiKit.Panel(panel);

            GUI.Label(new Rect(panel.x + 16, panel.y + 10, 600, 26), "Map - " + game.PlaceName, GuiKit.Heading);

            var grid = game.Memory.Grid;
            var area = new Rect(panel.x + 20, panel.y + 44, panel.width - 40, panel.height - 44 - 48);
            // Uses the largest half-pixel step that fits, never below 1. An 800×500 area and a
            // 120×80 grid give min(6.67, 6.25) = 6.25, doubled and floored to 12, halved to 6, for
            // a 720×480 map.
            var mapScale = Mathf.Max(1f, Mathf.Floor(Mathf.Min(area.width / grid.Width, area.height / grid.Height) * 2f) / 2f);
            var mapW = grid.Width * mapScale;
            var mapH = grid.Height * mapScale;
            var mapRect = new Rect(area.center.x - mapW / 2f, area.center.y - mapH / 2f, mapW, mapH);

            GuiKit.Fill(mapRect, new Color(0f, 0f, 0f, 0.50f));
            GUI.DrawTexture(mapRect, texture);

            // Markers grow with the scale within 5–9 pixels: scale 6 gives 18, clamped to 9; scale
            // 2 gives 6.
            DrawMarkers(mapRect, mapScale, Mathf.Clamp(mapScale * 3f, 5f, 9f));

            var legendY = panel.yMax - 40f;
            var lx = panel.x + 20f;
            lx = Legend(lx, legendY, HeroColor, "You");
            lx = Legend(lx, legendY, EntryColor, "Entrance");
            lx = Legend(lx, legendY, game.Map.HasPortal ? PortalColor : StairsColor,
                game.Map.HasPortal ? "Portal" : "Stairs down");

            if (GUI.Button(new Rect(panel.xMax - 130, panel.yMax - 40, 116, 28), "Close (M)", GuiKit.Button))
                game.CloseMap();
        }

        float Legend(float x, float y, Color color, string label)
        {
            Dot(new Vector2(x + 5f, y + 10f), 8f, color);
            GUI.Label(new Rect(x + 14f, y + 3f, 140f, 20f), label, GuiKit.Small);
            // Returns the x where the next legend entry starts: 30 pixels of dot and padding plus
            // the label's measured width.
            return x + 30f + GuiKit.Small.CalcSize(new GUIContent(label)).x;
        }

        // Everything on the map besides the floor: where you came in, where you can go down, and
        // where you are. The entrance and the exit appear only once they have been seen.
        void DrawMarkers(Rect mapRect, float scale, float size)
        {
            var grid = game.Memory.Grid;

            var start = grid.PlayerStart;
            // The +.5 centres the dot in the cell. The hero marker uses its exact fractional cell
            // instead.
            if (game.Memory.Seen(start.x, start.y)) Dot(CellToGui(mapRect, scale, start.x + .5f, start.y + .5f), size, EntryColor);

            // Seeing any single exit cell reveals one marker, placed at the cell holding the
            // exit's centre.
            if (grid.ExitCells.Count > 0)
            {
                var anySeen = false;
                foreach (var c in grid.ExitCells)
                    if (game.Memory.Seen(c.x, c.y)) { anySeen = true; break; }

                if (anySeen)
                {
                    var center = grid.WorldToCell(grid.ExitCenter());
                    Dot(CellToGui(mapRect, scale, center.x + .5f, center.y + .5f), size,
                        game.Map.HasPortal ? PortalColor : StairsColor);
                }
            }

            var hero = HeroCell(grid);
            // Alpha swings between 0.5 and 1.0 about once a second. It is driven by unscaled time,
            // so it keeps pulsing when game time is scaled.
            var pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f);
            Dot(CellToGui(mapRect, scale, hero.x, hero.y), size + 1f,
                new Color(HeroColor.r, HeroColor.g, HeroColor.b, pulse));
        }

        Vector2 HeroCell(WalkGrid grid)
        {
            var feet = game.Player.Feet;
            // Feet at world (3, −5) become cell (6, 10); y is negated to match the grid's downward
            // rows.
            return new Vector2(feet.x / TileSize, -feet.y / TileSize);
        }

        static Vector2 CellToGui(Rect mapRect, float scale, float cx, float cy)
        {
            return new Vector2(mapRect.x + cx * scale, mapRect.y + cy * scale);
        }

        static void Dot(Vector2 center, float size, Color color)
        {
            // Whole-pixel sizes only. A fractional size is a sub-pixel rect that Unity anti-aliases,
            // and the outline quad behind it bleeds out around that sliver as a translucent ring.
            var s = Mathf.Round(size);
            // One pixel wider on every side than the fill, which leaves a 1-pixel dark border;
            // size 4 gives a 6×6 outline.
            var outline = new Rect(center.x - s / 2f - 1f, center.y - s / 2f - 1f, s + 2f, s + 2f);
            var fill = new Rect(center.x - s / 2f, center.y - s / 2f, s, s);

            GuiKit.Fill(outline, new Color(0f, 0f, 0f, 0.85f));
            GuiKit.Fill(fill, color);
        }
    }
}
