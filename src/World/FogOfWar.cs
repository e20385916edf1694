using UnityEngine;
using LastReliquary.Core;

namespace LastReliquary.World
{
    /// <summary>What the hero has seen: a black layer over the dungeon with holes punched in
    /// it. A visible cell clears entirely, and one still remembered keeps the stone dim.
    /// Drawn as a pixel map rather than a mesh, one pixel per cell.</summary>
    public sealed class FogOfWar : MonoBehaviour
    {
        const int SortingOrder = 32000; // drawn above the world

        /// <summary>
        /// Alpha is the whole fog rule: 255 hides a cell fully, 150 dims a remembered one, 0 clears
        /// it.
        /// </summary>
        static readonly Color32 Unknown = new Color32(0, 0, 0, 255);
        static readonly Color32 Remembered = new Color32(0, 0, 0, 150);
        static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        SpriteRenderer sr;
        Texture2D texture;
        Color32[] pixels;
        FloorMemory memory;
        WalkGrid drawnGrid;
        /// <summary>
        /// -1 forces a redraw on the first frame and after every Rebuild, since SightVersion only
        /// counts up from zero.
        /// </summary>
        int drawnSight = -1;

        public static FogOfWar Create(Transform parent)
        {
            GameObject root = new GameObject("FogOfWar");
            root.transform.SetParent(parent, false);
            FogOfWar fog = root.AddComponent<FogOfWar>();
            fog.sr = root.AddComponent<SpriteRenderer>();
            fog.sr.sortingOrder = SortingOrder;
            return fog;
        }

        public void Track(FloorMemory floorMemory) { memory = floorMemory; }

        /// <summary>Debug builds can hide the fog from the debug overlay; a release build never
        /// does. Only the drawing is hidden: the memory underneath stays as it is.</summary>
        public static bool Disabled { get { return UnityEngine.Debug.isDebugBuild && DebugOverlay.FogHidden; } }

        /// <summary>
        /// A texture made at runtime is not freed with the GameObject, so it is destroyed by hand.
        /// </summary>
        void OnDestroy()
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }

        void LateUpdate()
        {
            GameManager game = GameManager.Instance;
            bool show = !Disabled && game != null && game.Hero != null
                && game.State != GameState.Title && memory != null && memory.Grid != null;
            sr.enabled = show;
            if (!show)
            {
                return;
            }
            // A new grid from Reset needs a texture of its size; the old one is destroyed first.
            if (memory.Grid != drawnGrid)
            {
                Rebuild(memory.Grid);
            }
            if (memory.SightVersion != drawnSight)
            {
                Redraw();
            }
        }

        void Rebuild(WalkGrid grid)
        {
            drawnGrid = grid;
            drawnSight = -1;
            if (texture != null)
            {
                Destroy(texture);
            }
            texture = new Texture2D(grid.Width, grid.Height, TextureFormat.RGBA32, false);
            // Bilinear filtering softens the edges between one-pixel cells instead of showing hard
            // squares.
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            pixels = new Color32[grid.Width * grid.Height];
            // Two pixels per unit matches the half-unit cells FloorMemory uses.
            float pixelsPerUnit = 2f;
            // A top-left pivot makes the sprite hang down from the origin, as grid rows do.
            sr.sprite = Sprite.Create(texture, new Rect(0, 0, grid.Width, grid.Height),
                new Vector2(0f, 1f), pixelsPerUnit);
            // Grid(0,0)'s north-west corner sits at world (0,0); the pixel map shares that layout.
            transform.position = Vector3.zero;
        }

        void Redraw()
        {
            drawnSight = memory.SightVersion;
            int w = drawnGrid.Width;
            int h = drawnGrid.Height;
            for (int gy = 0; gy < h; gy++)
            {
                int row = (h - 1 - gy) * w; // texture rows run bottom-up
                for (int gx = 0; gx < w; gx++)
                {
                    // Visible shows nothing at all; remembered keeps the stone faintly behind it;
                    // everything else keeps the full dark.
                    pixels[row + gx] = memory.Visible(gx, gy) ? Clear
                        : memory.Seen(gx, gy) ? Remembered : Unknown;
                }
            }
            texture.SetPixels32(pixels);
            // The texture stays readable because SetPixels32 writes into it again on every redraw.
            texture.Apply(false, false);
        }
    }
}
