/*
 * Turns a generated level, the town, or a premade picture into scene objects, and reads layered
 * floor art into tile data. CryptMap.Create makes the component, then Generate or GenerateTown
 * runs Clear and builds from a CryptLevel: black background, floor sprite, occluder slices cut
 * from the walls and props pictures, and an optional shrine door and animated portal. A null level
 * switches it to the premade fallback. CryptSource, cached per art folder, blends each layer group
 * into top-down pixel arrays, derives a walk map when no walk text exists for non-crypt art, then
 * classifies 8-pixel tiles into open flags, shape keys per offset window, exclusions and key
 * tables. World units are pixels divided by 8, with y negated because the arrays run top row
 * first.
 */
using System;
using System.Collections.Generic;
using LastReliquary.Art;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// One generated floor or the town: flat floor layers, the walls and props cut into occluder
    /// slices by <see cref="OccluderBuilder"/>, the walk grid, the shrine door and the portal.
    /// </summary>
    public sealed partial class CryptMap : MonoBehaviour
    {
        private const string ArtPath = "Art/Maps/Crypt/";
        /// <summary>
        /// The portal sheet holds 8 frames of 40 by 40 pixels along its top row, shown 0.2 s each,
        /// so one loop lasts 1.6 s.
        /// </summary>
        private const int PortalFrameSize = 40;
        private const int PortalFrames = 8;
        private const float PortalFrameSeconds = 0.2f;

        /// <summary>
        /// Parent of everything built for the current floor; Clear destroys it and makes a fresh
        /// one.
        /// </summary>
        private Transform content;
        private GameObject shrineDoor;
        private GameObject shrineDoorOpen;
        /// <summary>
        /// Remembered so Generate and GenerateTown can re-track the hero against the new occluder
        /// list after a rebuild.
        /// </summary>
        private Transform hero;
        /// <summary>
        /// Textures this map created or took over from occluder slices; Clear destroys them before
        /// building again.
        /// </summary>
        private readonly List<Texture2D> ownedTextures = new List<Texture2D>();

        private static readonly RectInt OpenLeafLeft = new RectInt(187, 122, 5, 15);
        private static readonly RectInt OpenLeafRight = new RectInt(248, 122, 5, 15);

        public WalkGrid Grid { get; private set; }
        public Texture2D Texture { get; private set; }
        /// <summary>
        /// World units: a 640 by 480 pixel level gives 80 by 60.
        /// </summary>
        public Vector2 Size { get; private set; }
        public List<OccluderSlice> Occluders { get; private set; }
        public bool HasShrine { get; private set; }
        public CryptLevel Level { get; private set; }

        /// <summary>Number of rooms on this floor.</summary>
        public int RoomCount { get; private set; }
        public bool HasPortal { get; private set; }
        /// <summary>
        /// Altar position in world units, y negated from the pixel row.
        /// </summary>
        public Vector2 ShrineAltar { get; private set; }

        /// <summary>
        /// Creates the map object under <paramref name="parent"/> and loads the flat premade picture
        /// used when the generated layers are missing.
        /// </summary>
        public static CryptMap Create(Transform parent)
        {
            var go = new GameObject("CryptMap");
            go.transform.SetParent(parent, false);
            var map = go.AddComponent<CryptMap>();
            // Kept for the map's lifetime and used only when BuildFallback runs.
            map.Texture = Resources.Load<Texture2D>(ArtPath + "Premade");
            // Starts as an empty list so KeepVisible can run before any floor has been generated.
            map.Occluders = new List<OccluderSlice>();
            return map;
        }

        /// <summary>Shows the shrine door closed or open.</summary>
        public void SetShrineDoorOpen(bool open)
        {
            // The door objects stay null when no shrine was built or the door art is missing.
            if (shrineDoor != null) shrineDoor.SetActive(!open);
            if (shrineDoorOpen != null) shrineDoorOpen.SetActive(open);
        }

        /// <summary>Has the occlusion fader track the hero against this floor's occluders.</summary>
        public void KeepVisible(Transform heroTransform)
        {
            hero = heroTransform;
            // Reuses the fader already on this object; Track receives the current Occluders list,
            // which Clear replaces, so callers must re-track after every rebuild.
            var fader = GetComponent<OcclusionFader>();
            if (fader == null) fader = gameObject.AddComponent<OcclusionFader>();
            fader.Track(hero, Occluders);
        }

        public void Generate(int seed, int floorInTier, bool withShrine, bool portal, ZoneArt art = null)
        {
            // Clear runs first, so the previous floor's objects and textures go before new ones
            // are made.
            Clear();
            var built = CryptGenerator.Generate(seed, floorInTier, withShrine, portal, art);
            // Level is stored even when null, so after a fallback it reads null.
            Level = built;
            if (built == null) BuildFallback(); else Build(built);
            // A freshly built door always starts closed.
            SetShrineDoorOpen(false);
            if (hero != null) KeepVisible(hero);
        }

        /// <summary>Builds the town; false when its art is missing and the fallback map was used.</summary>
        public bool GenerateTown()
        {
            Clear();
            // The town leaves Level null even though it is built from a level object.
            Level = null;
            var town = Town.Build();
            if (town == null)
            {
                Debug.LogWarning("[Last Reliquary] Town art missing; re-run `bash scripts/sync-unity-art.sh`.");
                BuildFallback();
            }
            else Build(town);
            SetShrineDoorOpen(false);
            if (hero != null) KeepVisible(hero);
            return town != null;
        }

        private void Clear()
        {
            // Object.Destroy takes effect at the end of the frame, so the old floor stays visible
            // until then.
            if (content != null) Destroy(content.gameObject);
            // Textures already destroyed count as null to Unity, so this test skips the wall and
            // props pictures Build destroyed early.
            foreach (var tex in ownedTextures) if (tex != null) Destroy(tex);
            ownedTextures.Clear();
            content = new GameObject("Floor").transform;
            content.SetParent(transform, false);
            shrineDoor = null;
            shrineDoorOpen = null;
            // Grid, Size and RoomCount are not reset here; Build or BuildFallback always
            // overwrites them.
            Occluders = new List<OccluderSlice>();
            HasShrine = false;
            HasPortal = false;
        }

        private void Build(CryptLevel level)
        {
            Grid = new WalkGrid(level.WalkText);
            Size = new Vector2(level.Width, level.Height) / 8f;
            RoomCount = level.RoomCount;

            // Sorting orders stack background, then floor, each below the premade layer (-100) and
            // the portal (-98).
            AddLayer("Background", SolidTexture(level.Width, level.Height, new Color32(0, 0, 0, 255)), -102);
            AddLayer("Floor", MakeTexture(level.Floor, level.Width, level.Height), -101);

            // Walls and props are passed together; OccluderBuilder cuts them into slices inside
            // the overhead zones.
            var pictures = new List<Texture2D>
            {
                MakeTexture(level.Walls, level.Width, level.Height),
                MakeTexture(level.Props, level.Width, level.Height),
            };
            var occludersParent = new GameObject("Occluders").transform;
            occludersParent.SetParent(content, false);
            Occluders = OccluderBuilder.Build(occludersParent, pictures, level.Zones);
            // The source pictures are only needed while slicing; the slices' own textures are kept
            // in ownedTextures so Clear frees them.
            foreach (var tex in pictures) Destroy(tex);
            foreach (var slice in Occluders) ownedTextures.Add(slice.Renderer.sprite.texture);

            if (level.HasShrine) BuildShrineDoor(level);
            // Portal centre is given in pixels from the top-left of the level.
            if (level.HasPortal) BuildPortal(level.PortalCenterPixels);
        }

        /// <summary>Generated layers are missing: the walk grid from the text file and the flat premade picture.</summary>
        private void BuildFallback()
        {
            var walk = Resources.Load<TextAsset>("Maps/crypt_walk");
            // Without the text asset the grid is one cell holding "P".
            Grid = new WalkGrid(walk != null ? walk.text : "P");
            // Provisional size from the grid; replaced by the picture's pixel size over 8 when the
            // premade texture exists.
            Size = new Vector2(Grid.Width, Grid.Height) * WalkGrid.CellSize;
            // The fallback always reports six rooms.
            RoomCount = 6;
            if (Texture != null)
            {
                Debug.LogWarning("[Last Reliquary] Crypt layers missing, using the fixed premade map. " +
                                 "Re-run `bash scripts/sync-unity-art.sh`.");
                AddLayer("Flat", Texture, -100);
                Size = new Vector2(Texture.width, Texture.height) / 8f;
            }
            else Debug.LogError("[Last Reliquary] Crypt map art missing. Run `bash scripts/sync-unity-art.sh` from the repo root.");
        }

        private void BuildShrineDoor(CryptLevel level)
        {
            var tiles = Resources.Load<Texture2D>(ArtPath + "Layers/Doors");
            // Missing door art leaves HasShrine false and both door objects null.
            if (tiles == null) return;
            HasShrine = true;
            ShrineAltar = new Vector2(level.ShrineAltarPixels.x, -level.ShrineAltarPixels.y) / 8f;

            var source = level.ShrineDoorSource;
            var place = level.ShrineDoor;
            shrineDoor = new GameObject("ShrineDoor");
            shrineDoor.transform.SetParent(content, false);
            // The sprite pivot is top-left, so placing the rectangle's top-left corner puts the
            // door where the pixel layout has it.
            shrineDoor.transform.localPosition = new Vector3(place.xMin / 8f,
                -place.yMin / 8f, 0f);
            var renderer = shrineDoor.AddComponent<SpriteRenderer>();
            renderer.sprite = TopLeftSprite(tiles, source);
            // Sorted by the door's ground row through DepthSorter, the same way each leaf is.
            renderer.sortingOrder = DepthSorter.OrderForGroundRow(level.ShrineDoorGroundRow);
            shrineDoorOpen = BuildOpenLeaves(place, level.ShrineDoorGroundRow);
        }

        /// <summary>
        /// Places one sprite from the door sheet with its top-left corner at the given pixel, y
        /// counted from the top.
        /// </summary>
        private static void AddLeaf(Transform parent, Texture2D tiles, RectInt source, int x, int yFromTop, int groundRow)
        {
            var leaf = new GameObject("Leaf");
            leaf.transform.SetParent(parent, false);
            leaf.transform.localPosition = new Vector3(x / 8f,
                -yFromTop / 8f, 0f);
            var renderer = leaf.AddComponent<SpriteRenderer>();
            renderer.sprite = TopLeftSprite(tiles, source);
            renderer.sortingOrder = DepthSorter.OrderForGroundRow(groundRow);
        }

        private void BuildPortal(Vector2 centerPixels)
        {
            // Set before the art check, so the placeholder portal still counts as a portal.
            HasPortal = true;
            var sheet = Resources.Load<Texture2D>(ArtPath + "Portal");
            var portal = new GameObject("Portal");
            portal.transform.SetParent(content, false);
            portal.transform.localPosition = new Vector3(centerPixels.x, -centerPixels.y, 0f) / 8f;
            var renderer = portal.AddComponent<SpriteRenderer>();
            renderer.sortingOrder = -98;

            if (sheet == null)
            {
                Debug.LogWarning("[Last Reliquary] Portal art missing; re-run `bash scripts/sync-unity-art.sh`.");
                // Placeholder is a 16 by 16 translucent square, moved one unit (8 pixels) left and
                // up.
                renderer.sprite = SpriteSheet.Whole(SolidTexture(16, 16, new Color32(120, 220, 255, 200)));
                portal.transform.localPosition += new Vector3(-1f, 1f, 0f);
                return;
            }

            var frames = new Sprite[PortalFrames];
            for (int i = 0; i < PortalFrames; i++)
            {
                // Texture rectangles count y from the bottom, so the top row starts at height
                // minus 40; frame 3 begins at x = 120.
                var frame = new Rect(i * PortalFrameSize, sheet.height - PortalFrameSize,
                    PortalFrameSize, PortalFrameSize);
                // Centre pivot at 8 pixels per unit makes each frame 5 units across.
                frames[i] = Sprite.Create(sheet, frame, new Vector2(0.5f, 0.5f), 8f);
            }
            portal.AddComponent<PortalAnimator>().Init(renderer, frames, PortalFrameSeconds);
        }

        private static Sprite TopLeftSprite(Texture2D tex, RectInt source)
        {
            // Turns a top-down source rectangle into Unity's bottom-up one: in a 256-pixel-high
            // sheet, y 122 with height 15 becomes 256 - 122 - 15 = 119.
            var rect = new Rect(source.x, tex.height - source.y - source.height, source.width, source.height);
            return Sprite.Create(tex, rect, new Vector2(0f, 1f), 8f);
        }

        private void AddLayer(string layerName, Texture2D tex, int order)
        {
            // A null texture adds no layer.
            if (tex == null) return;
            var go = new GameObject(layerName);
            go.transform.SetParent(content, false);
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = SpriteSheet.Whole(tex);
            renderer.sortingOrder = order;
        }

        private Texture2D MakeTexture(Color32[] topDown, int w, int h)
        {
            // Flips rows: top-down row 0 becomes texture row h - 1, since SetPixels32 fills from
            // the bottom row; topDown must hold at least w times h pixels.
            var bottomUp = new Color32[w * h];
            for (int row = 0; row < h; row++)
                Array.Copy(topDown, row * w, bottomUp, (h - 1 - row) * w, w);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(bottomUp);
            // The texture stays readable, which slicing the walls and props pictures may require.
            tex.Apply(false, false);
            ownedTextures.Add(tex);
            return tex;
        }

        private Texture2D SolidTexture(int w, int h, Color32 color)
        {
            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels32(pixels);
            // The last argument drops the CPU copy, so this texture can no longer be read back.
            tex.Apply(false, true);
            ownedTextures.Add(tex);
            return tex;
        }
    }

    /// <summary>
    /// The layered floor art read into top-down pixel arrays: floor, walls with their overlays,
    /// engravings, stairs, doors and props, the walk map and the overhead zones, plus each tile's
    /// open state, its shape keys and the tables of tiles grouped by key.
    /// </summary>
    public sealed class CryptSource
    {
        /// <summary>
        /// Tile edge in pixels; walk cells are 4 pixels, so one tile spans 2 by 2 walk cells.
        /// </summary>
        public const int Tile = 8;

        /// <summary>
        /// Offset windows around a tile, largest first; a tile's key in a window records which of
        /// those neighbours are open.
        /// </summary>
        public static readonly Vector2Int[][] Levels = BuildLevels();

        /// <summary>
        /// Keyed by art folder; a failed read is not cached, so the next Load tries again.
        /// </summary>
        private static readonly Dictionary<string, CryptSource> cached = new Dictionary<string, CryptSource>();

        public Color32[] Floor;
        public Color32[] Walls;
        public Color32[] Engravings;
        public Color32[] Stairs;
        public Color32[] Doors;
        public Color32[] Props;
        public string[] Walk;
        public List<OccluderBuilder.OverheadZone> Zones;
        /// <summary>Each tile's shape key, one array per <see cref="Levels"/> window.</summary>
        public int[][] Keys;
        /// <summary>Tiles with floor and no wall, or walkable under an overhead arch.</summary>
        public bool[] Open;
        /// <summary>Tiles kept out of the key tables.</summary>
        public bool[] Excluded;
        /// <summary>
        /// One table per window: shape key to tile indices (ty * TilesW + tx), excluded tiles left
        /// out.
        /// </summary>
        public Dictionary<int, List<int>>[] Tables;

        private string LayerPath { get { return "Art/Maps/" + Art.Folder + "/Layers/"; } }

        /// <summary>Reads the crypt floor.</summary>
        public static CryptSource Load()
        {
            return Load(ZoneArt.Crypt);
        }

        /// <summary>
        /// Reads the floor one <paramref name="art"/> describes, its layers laid one over another
        /// (later ones over earlier ones), and caches it by folder.
        /// </summary>
        public static CryptSource Load(ZoneArt art)
        {
            CryptSource map;
            // Cached data is shared by every caller of the same folder.
            if (cached.TryGetValue(art.Folder, out map)) return map;
            map = new CryptSource { Art = art };
            if (!map.Read()) return null;
            map.Analyse();
            cached[art.Folder] = map;
            return map;
        }

        /// <summary>Which floor, and the wall art inside it.</summary>
        public ZoneArt Art { get; private set; }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int TilesW { get; private set; }
        public int TilesH { get; private set; }

        public char WalkAt(int cx, int cy)
        {
            // Anything outside the walk map, including past the end of a shorter row, reads as
            // wall.
            if (cy < 0 || cy >= Walk.Length || cx < 0 || cx >= Walk[cy].Length) return '#';
            return Walk[cy][cx];
        }

        public bool OpenAt(int tx, int ty)
        {
            // Tiles outside the grid count as closed.
            return tx >= 0 && ty >= 0 && tx < TilesW && ty < TilesH && Open[ty * TilesW + tx];
        }

        /// <returns>Do the pictures and the walk map stand there.</returns>
        private bool Read()
        {
            var floorLayer = Resources.Load<Texture2D>(LayerPath + Art.FloorLayers[0]);
            var wallLayer = Resources.Load<Texture2D>(LayerPath + Art.WallLayers[0]);
            // Size comes from the first floor layer; every other layer of a different size is read
            // as fully transparent.
            if (floorLayer == null || wallLayer == null || !floorLayer.isReadable || !wallLayer.isReadable) return false;

            Width = floorLayer.width;
            Height = floorLayer.height;
            // Integer division drops any partial tile at the right or bottom edge.
            TilesW = Width / Tile;
            TilesH = Height / Tile;
            Floor = Blend(Art.FloorLayers);
            Walls = Blend(Art.WallLayers);
            foreach (var path in Art.WallOverlayLayers)
            {
                var overlay = TopDown(Resources.Load<Texture2D>(LayerPath + path));
                for (int i = 0; i < Walls.Length; i++)
                    if (Walls[i].a > 0 && overlay[i].a > 0) Walls[i] = Over(overlay[i], Walls[i]);
            }
            if (Art.IsCrypt)
            {
                Engravings = TopDown(Resources.Load<Texture2D>(LayerPath + "Engravings"));
                Stairs = TopDown(Resources.Load<Texture2D>(LayerPath + "Stairs"));
                Doors = TopDown(Resources.Load<Texture2D>(LayerPath + "Doors"));
                Props = TopDown(Resources.Load<Texture2D>(LayerPath + "Props"));
            }
            else Engravings = Stairs = Doors = Props = new Color32[Width * Height];

            var walk = Art.WalkResource != null ? Resources.Load<TextAsset>(Art.WalkResource) : null;
            if (walk != null)
            {
                // Carriage returns are removed and blank lines skipped, so row indices count only
                // non-empty lines.
                var stripped = walk.text.Replace("\r", "").Split('\n');
                var lines = new List<string>();
                foreach (var line in stripped) if (line.Length > 0) lines.Add(line);
                Walk = lines.ToArray();
            }
            else
            {
                // Crypt art needs its walk text; other art derives one from its walls.
                if (Art.IsCrypt) return false;
                Walk = WalkFromArt();
            }

            var overhead = Art.IsCrypt ? Resources.Load<TextAsset>("Maps/crypt_overhead") : null;
            // Only the crypt reads overhead zones; other art passes null to ParseZones.
            Zones = OccluderBuilder.ParseZones(overhead != null ? overhead.text : null);
            return true;
        }

        /// <summary>Lays several pictures one over another, later ones over earlier ones.</summary>
        private Color32[] Blend(string[] layers)
        {
            // Starts fully transparent, so the first layer is copied through Over unchanged.
            var topDown = new Color32[Width * Height];
            foreach (var layer in layers)
            {
                var upper = TopDown(Resources.Load<Texture2D>(LayerPath + layer));
                for (int i = 0; i < topDown.Length; i++)
                    if (upper[i].a > 0) topDown[i] = Over(upper[i], topDown[i]);
            }
            return topDown;
        }

        /// <summary>
        /// A walk map read off the merged wall picture: 4 by 4 pixel cells, a wall when the share of
        /// opaque pixels reaches the art's wall coverage. Tiny wall groups are dropped; a wall cell
        /// with open ground above it within the art's behind rows is marked <c>w</c>, other walls
        /// <c>#</c>, open cells <c>.</c>.
        /// </summary>
        private string[] WalkFromArt()
        {
            // Pixels beyond a multiple of 4 on either axis are ignored.
            var cw = Width / 4;
            var ch = Height / 4;
            var wall = new bool[cw * ch];
            for (int row = 0; row < ch; row++)
                for (int col = 0; col < cw; col++)
                {
                    int opaque = 0;
                    for (int dy = 0; dy < 4; dy++)
                        for (int dx = 0; dx < 4; dx++)
                            if (Walls[(row * 4 + dy) * Width + col * 4 + dx].a > 0) opaque++;
                    // With a wall coverage of 0.5, a cell needs 8 of its 16 pixels opaque to be
                    // wall.
                    wall[row * cw + col] = opaque >= Art.WallCoverage * 16f;
                }
            DropSpecks(wall, cw, ch);

            var lines = new string[ch];
            var chars = new char[cw];
            for (int row = 0; row < ch; row++)
            {
                for (int col = 0; col < cw; col++)
                {
                    if (!wall[row * cw + col]) { chars[col] = '.'; continue; }
                    int back = 0;
                    // Counts the unbroken wall cells directly above this one.
                    for (; row - back - 1 >= 0 && wall[(row - back - 1) * cw + col]; back++) { }
                    // True only when that run stops at an open cell rather than at the top edge.
                    bool opening = row - back - 1 >= 0;
                    // With 2 behind rows, a wall cell whose open ground is two cells up (back = 1)
                    // becomes w, while a run reaching the top edge stays #.
                    chars[col] = opening && back < Art.BehindRows ? 'w' : '#';
                }
                lines[row] = new string(chars);
            }
            return lines;
        }

        /// <summary>Clears every connected group of fewer than four wall cells.</summary>
        private static void DropSpecks(bool[] wall, int cw, int ch)
        {
            // Four-way flood fill with an explicit stack; marking cells visited when pushed keeps
            // each cell in one group only.
            var visited = new bool[wall.Length];
            var group = new List<int>();
            var stack = new Stack<int>();
            for (int start = 0; start < wall.Length; start++)
            {
                if (!wall[start] || visited[start]) continue;
                group.Clear();
                visited[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int cell = stack.Pop();
                    group.Add(cell);
                    int col = cell % cw;
                    int row = cell / cw;
                    if (col > 0 && wall[cell - 1] && !visited[cell - 1]) { visited[cell - 1] = true; stack.Push(cell - 1); }
                    if (col < cw - 1 && wall[cell + 1] && !visited[cell + 1]) { visited[cell + 1] = true; stack.Push(cell + 1); }
                    if (row > 0 && wall[cell - cw] && !visited[cell - cw]) { visited[cell - cw] = true; stack.Push(cell - cw); }
                    if (row < ch - 1 && wall[cell + cw] && !visited[cell + cw]) { visited[cell + cw] = true; stack.Push(cell + cw); }
                }
                // An isolated run of three cells is cleared; cleared cells stay visited, so they
                // are never revisited.
                if (group.Count < 4)
                    foreach (int cell in group) wall[cell] = false;
            }
        }

        /// <summary>One picture over another, the upper one's transparency letting the lower one through.</summary>
        private static Color32 Over(Color32 s, Color32 d)
        {
            // An opaque upper pixel or an empty lower one returns the upper pixel unchanged.
            if (s.a == 255 || d.a == 0) return s;
            float a = s.a / 255f;
            // With upper alpha 128 over an opaque pixel, colour mixes about half and half and
            // alpha becomes 128 + 255 × 0.498, capped at 255.
            return new Color32((byte)(s.r * a + d.r * (1 - a)), (byte)(s.g * a + d.g * (1 - a)),
                (byte)(s.b * a + d.b * (1 - a)), (byte)Mathf.Min(255, s.a + d.a * (1 - a)));
        }

        /// <summary>Pixels top row first.</summary>
        private Color32[] TopDown(Texture2D tex)
        {
            var topDown = new Color32[Width * Height];
            // A missing, unreadable or differently sized texture yields an all-transparent array
            // rather than failing.
            if (tex == null || !tex.isReadable || tex.width != Width || tex.height != Height) return topDown;
            var bottomUp = tex.GetPixels32();
            for (int row = 0; row < Height; row++)
                Array.Copy(bottomUp, (Height - 1 - row) * Width, topDown, row * Width, Width);
            return topDown;
        }

        /// <summary>
        /// Works out each tile's open state, its shape key in every window, which tiles are left
        /// out, and the tables of tiles grouped by key.
        /// </summary>
        private void Analyse()
        {
            int tiles = TilesW * TilesH;
            Open = new bool[tiles];
            for (int ty = 0; ty < TilesH; ty++)
                for (int tx = 0; tx < TilesW; tx++)
                {
                    // Counts walkable walk cells among the tile's 2 by 2.
                    int walkable = 0;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            char ch = WalkAt(tx * 2 + dx, ty * 2 + dy);
                            if (ch == '.' || ch == 'P') walkable++;
                        }
                    // Open means over half the 64 pixels are floor and at most 30% wall, or, past
                    // that wall share, at least two walkable cells under an arch; 40 floor and 20
                    // wall pixels (62.5%, 31%) are open only under an arch.
                    Open[ty * TilesW + tx] = Coverage(Floor, tx, ty) > 0.5f && (Coverage(Walls, tx, ty) <= 0.3f
                        || (walkable >= 2 && UnderArch(tx, ty)));
                }

            Keys = new int[Levels.Length][];
            for (int level = 0; level < Levels.Length; level++)
            {
                Keys[level] = new int[tiles];
                for (int ty = 0; ty < TilesH; ty++)
                    for (int tx = 0; tx < TilesW; tx++)
                        Keys[level][ty * TilesW + tx] = ShapeKey((x, y) => OpenAt(x, y), tx, ty, Levels[level]);
            }

            Excluded = new bool[tiles];
            for (int ty = 0; ty < TilesH; ty++)
                for (int tx = 0; tx < TilesW; tx++)
                {
                    int tile = ty * TilesW + tx;
                    // Doors, stairs, stair and exit marks, and tiles with nothing open around them
                    // (unless the art fills interiors) are left out.
                    bool mixed = AnyPixel(Doors, tx, ty) || AnyPixel(Stairs, tx, ty)
                        || (Keys[0][tile] == 0 && !Art.FillInterior);
                    for (int dy = 0; dy < 2 && !mixed; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            char ch = WalkAt(tx * 2 + dx, ty * 2 + dy);
                            if (ch == 'S' || ch == 'E') { mixed = true; break; }
                        }
                    // In the crypt, a tile below wall art whose own window has nothing open is left out too.
                    if (Art.IsCrypt && !mixed && ty > 0 && AnyPixel(Walls, tx, ty - 1)
                        && Keys[0][tile - TilesW] == 0) mixed = true;
                    Excluded[tile] = mixed;
                }

            Tables = new Dictionary<int, List<int>>[Levels.Length];
            for (int level = 0; level < Levels.Length; level++)
            {
                var table = new Dictionary<int, List<int>>();
                for (int tile = 0; tile < tiles; tile++)
                {
                    if (Excluded[tile]) continue;
                    List<int> list;
                    // Tiles sharing a key in a window land in the same list, in index order.
                    if (!table.TryGetValue(Keys[level][tile], out list)) table[Keys[level][tile]] = list = new List<int>();
                    list.Add(tile);
                }
                Tables[level] = table;
            }
        }

        /// <summary>Whether a tile's cell stands under one of the overhead arches.</summary>
        private bool UnderArch(int tx, int ty)
        {
            foreach (var zone in Zones)
            {
                // Pixel bounds become tile bounds: xMin 16 and xMax 40 give columns 2 to 4; yMin 8
                // and ground row 33 give rows 1 to 4.
                int col0 = zone.Pixels.xMin / Tile, col1 = (zone.Pixels.xMax - 1) / Tile;
                int row0 = zone.Pixels.yMin / Tile, row1 = (zone.GroundRow - 1) / Tile;
                if (tx >= col0 && tx <= col1 && ty >= row0 && ty <= row1) return true;
            }
            return false;
        }

        public delegate bool OpenTest(int tx, int ty);

        /// <summary>A tile's shape key in one level's window over the tile grid.</summary>
        public static int ShapeKey(OpenTest open, int tx, int ty, Vector2Int[] offsets)
        {
            int key = 0;
            // Bits follow the offset order, first offset highest; in the 1 by 3 column, above and
            // self open with below closed give binary 110, key 6.
            foreach (var o in offsets) key = key * 2 + (open(tx + o.x, ty + o.y) ? 1 : 0);
            return key;
        }

        /// <returns>Share of a tile's pixels holding the layer.</returns>
        private float Coverage(Color32[] layer, int tx, int ty)
        {
            // Expects an in-range tile; indices are not checked.
            int opaque = 0;
            for (int py = 0; py < Tile; py++)
                for (int px = 0; px < Tile; px++)
                    if (layer[(ty * Tile + py) * Width + tx * Tile + px].a > 0) opaque++;
            return opaque / (float)(Tile * Tile);
        }

        private bool AnyPixel(Color32[] layer, int tx, int ty)
        {
            for (int py = 0; py < Tile; py++)
                for (int px = 0; px < Tile; px++)
                    if (layer[(ty * Tile + py) * Width + tx * Tile + px].a > 0) return true;
            return false;
        }

        /// <summary>The offset windows, from 3 by 7 down to a single column of 3.</summary>
        private static Vector2Int[][] BuildLevels()
        {
            // Windows hold 21, 15, 9, 7 and 3 offsets, so keys stay below 2 to the power of that
            // count.
            return new[] { Window(-1, 1, -3, 3), Window(-1, 1, -2, 2), Window(-1, 1, -1, 1), Window(0, 0, -3, 3), Window(0, 0, -1, 1) };
        }

        private static Vector2Int[] Window(int x0, int x1, int y0, int y1)
        {
            var list = new List<Vector2Int>();
            // Row by row from the top-left, which fixes the bit order ShapeKey uses.
            for (int dy = y0; dy <= y1; dy++)
                for (int dx = x0; dx <= x1; dx++) list.Add(new Vector2Int(dx, dy));
            return list.ToArray();
        }
    }
}
