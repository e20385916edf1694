/*
 * Turns a floor's wall layers into sprites that sort by depth. The layers are blended into one
 * pixel buffer, and each occupied pixel is given the ground row where its vertical run of wall
 * ends. Overhead zones then raise that row for chosen areas, and finally pixels that share a
 * ground row and a 16-pixel column band are cut out as one slice. Every slice gets its own
 * texture, sprite and sorting order from DepthSorter. Pixel rows are numbered from the top, and
 * Index maps them onto Unity's bottom-up pixel arrays.
 */
using System.Collections.Generic;
using UnityEngine;
using LastReliquary.Art;

namespace LastReliquary.World
{
    /// <summary>Cuts a floor's wall layers into occluder slices by ground band.</summary>
    public static class OccluderBuilder
    {
        /// <summary>A pixel rect of wall art whose ground row is raised to GroundRow, for walls
        /// the pixel rule alone would put too low.</summary>
        public struct OverheadZone
        {
            public RectInt Pixels;
            public int GroundRow;
        }

        // Width in pixels of one slice's column band.
        const int ChunkWidth = 16;

        /// <summary>Cuts the composite of all wall layers (every layer shares the floor's
        /// placement) into slices by ground band.</summary>
        public static List<OccluderSlice> Build(Transform parent, IList<Texture2D> layers,
            IList<OverheadZone> zones)
        {
            // The first non-null layer fixes the size of the whole composite. Layers of any other
            // size are ignored later in Composite.
            Texture2D first = null;
            foreach (Texture2D layer in layers)
            {
                if (layer != null)
                {
                    first = layer;
                    break;
                }
            }
            if (first == null)
            {
                return new List<OccluderSlice>();
            }
            int w = first.width;
            int h = first.height;
            Color32[] comp = Composite(layers, w, h);
            int[] ground = GroundRows(comp, w, h);
            ApplyZones(ground, w, h, zones);
            return EmitSlices(parent, comp, ground, w, h);
        }

        /// <summary>Stacks the readable layers of the floor's size, blending partly transparent
        /// pixels over what lies beneath them.</summary>
        static Color32[] Composite(IList<Texture2D> layers, int w, int h)
        {
            Color32[] comp = new Color32[w * h]; // transparent default
            foreach (Texture2D layer in layers)
            {
                if (layer == null || layer.width != w || layer.height != h || !layer.isReadable)
                {
                    continue;
                }
                Color32[] px = layer.GetPixels32();
                for (int i = 0; i < comp.Length; i++)
                {
                    Color32 o = px[i];
                    if (o.a == 0) continue;
                    // An opaque pixel, or one over empty space, replaces what is below it.
                    // Otherwise the colours are blended. For example, with alpha 128 over opaque
                    // black, a red of 200 becomes about 100, and the alpha comes out at 255.
                    if (o.a == 255 || comp[i].a == 0)
                    {
                        comp[i] = o;
                        continue;
                    }
                    float a = o.a / 255f;
                    Color32 u = comp[i];
                    comp[i] = new Color32(
                        (byte)(o.r * a + u.r * (1f - a)),
                        (byte)(o.g * a + u.g * (1f - a)),
                        (byte)(o.b * a + u.b * (1f - a)),
                        (byte)Mathf.Min(255f, o.a + u.a * (1f - a)));
                }
            }
            return comp;
        }

        /// <summary>For each occupied pixel, the row just below the bottom of its vertical run of
        /// occupied pixels; -1 for an empty pixel.</summary>
        static int[] GroundRows(Color32[] comp, int w, int h)
        {
            int[] ground = new int[w * h];
            for (int x = 0; x < w; x++)
            {
                // Despite its name, this holds the row just below the bottom of the current run.
                // It is shared by every pixel above that bottom until an empty pixel breaks the
                // run.
                int ceiling = h;
                // The scan runs from the bottom row up. For example, a column filled in rows 10 to
                // 14 with row 15 empty sets the value to 15 at row 14, and rows 13 to 10 keep that
                // 15.
                for (int y = h - 1; y >= 0; y--)
                {
                    int i = Index(x, y, w, h);
                    if (comp[i].a == 0)
                    {
                        ground[i] = -1;
                        continue;
                    }
                    if (y == h - 1 || comp[Index(x, y + 1, w, h)].a == 0)
                    {
                        ceiling = y + 1;
                    }
                    ground[i] = ceiling;
                }
            }
            return ground;
        }

        /// <summary>Raises each zone's occupied pixels to its GroundRow, never lower.</summary>
        static void ApplyZones(int[] ground, int w, int h, IList<OverheadZone> zones)
        {
            if (zones == null)
            {
                return;
            }
            foreach (OverheadZone zone in zones)
            {
                // The zone is clipped to the image, so a zone that reaches past an edge only
                // touches pixels inside it.
                for (int row = Mathf.Max(0, zone.Pixels.yMin); row < Mathf.Min(h, zone.Pixels.yMax); row++)
                for (int col = Mathf.Max(0, zone.Pixels.xMin); col < Mathf.Min(w, zone.Pixels.xMax); col++)
                {
                    int i = Index(col, row, w, h);
                    // Empty pixels (-1) are left alone, and a ground row already below the zone's
                    // row is never pulled up.
                    if (ground[i] >= 0 && ground[i] < zone.GroundRow)
                    {
                        ground[i] = zone.GroundRow;
                    }
                }
            }
        }

        static List<OccluderSlice> EmitSlices(Transform parent, Color32[] comp, int[] ground,
            int w, int h)
        {
            var boxes = new Dictionary<long, RectInt>();
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int groundRow = ground[Index(x, y, w, h)];
                if (groundRow < 0) continue;
                // Packs the ground row above the low 16 bits and the column band into those bits.
                // For example, ground row 40 at x 35 gives band 2 and key 40 << 16 | 2. Keys stay
                // distinct while the band index is below 65536.
                long key = ((long)groundRow << ChunkWidth) | (uint)(x / ChunkWidth);
                RectInt b;
                if (boxes.TryGetValue(key, out b))
                {
                    int x0 = Mathf.Min(b.xMin, x), y0 = Mathf.Min(b.yMin, y);
                    int x1 = Mathf.Max(b.xMax, x + 1), y1 = Mathf.Max(b.yMax, y + 1);
                    // Grows the band's box to a bounding rectangle. It can then cover pixels that
                    // belong to other ground rows.
                    boxes[key] = new RectInt(x0, y0, x1 - x0, y1 - y0);
                }
                else
                {
                    boxes[key] = new RectInt(x, y, 1, 1);
                }
            }

            var slices = new List<OccluderSlice>(boxes.Count);
            foreach (var kv in boxes)
            {
                int groundRow = (int)(kv.Key >> ChunkWidth);
                RectInt b = kv.Value;
                Color32[] px = new Color32[b.width * b.height]; // transparent default
                for (int y = b.yMin; y < b.yMax; y++)
                for (int x = b.xMin; x < b.xMax; x++)
                {
                    int i = Index(x, y, w, h);
                    // Only pixels of this slice's ground row are copied, so other rows inside the
                    // bounding box stay transparent in this texture.
                    if (ground[i] == groundRow)
                    {
                        // Flips the top-down row into the texture's bottom-up order.
                        int row = b.yMax - 1 - y;
                        px[row * b.width + (x - b.xMin)] = comp[i];
                    }
                }
                Texture2D tex = new Texture2D(b.width, b.height, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels32(px);
                // Passing true frees the CPU copy of the pixels, so the texture cannot be read
                // back afterwards.
                tex.Apply(false, true);

                // One whole-image sprite per slice.
                GameObject go = new GameObject("Occluder_" + groundRow + "_" + b.xMin);
                go.transform.SetParent(parent, false);
                // The art is taken as 8 pixels per world unit, and world y runs downward as the
                // pixel row grows, which gives the negative y.
                go.transform.localPosition = new Vector3(b.xMin / 8f,
                    -b.yMin / 8f, 0f);
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = SpriteSheet.Whole(tex);
                // The slice sorts as if it stood on its ground row, so things drawn below that row
                // in the world can appear in front of it.
                sr.sortingOrder = DepthSorter.OrderForGroundRow(groundRow);
                float ppu = 8f;
                Rect bounds = new Rect(b.xMin / ppu, -b.yMax / ppu, b.width / ppu, b.height / ppu);
                slices.Add(new OccluderSlice(sr, bounds));
            }
            return slices;
        }

        /// <summary>Parses one zone per line: "x0 y0 x1 y1 groundRow", an inclusive pixel rect
        /// and the ground row its pixels are raised to. Blank lines, lines starting with # and
        /// malformed lines are skipped.</summary>
        public static List<OverheadZone> ParseZones(string text)
        {
            var zones = new List<OverheadZone>();
            if (string.IsNullOrEmpty(text))
            {
                return zones;
            }
            foreach (string line in text.Replace("\r", "").Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#"))
                {
                    continue;
                }
                string[] f = t.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                int x0, y0, x1, y1, groundRow;
                if (f.Length >= 5
                    && int.TryParse(f[0], out x0) && int.TryParse(f[1], out y0)
                    && int.TryParse(f[2], out x1) && int.TryParse(f[3], out y1)
                    && int.TryParse(f[4], out groundRow))
                {
                    zones.Add(new OverheadZone
                    {
                        Pixels = new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1),
                        GroundRow = groundRow
                    });
                }
            }
            return zones;
        }

        /// <summary>
        /// The row is counted from the top, and the returned index is into a bottom-up pixel array
        /// as returned by GetPixels32.
        /// </summary>
        static int Index(int x, int row, int w, int h) { return (h - 1 - row) * w + x; }
    }

}
