using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// The town map. Its painted layers are blended into one image, and a walk mask gates
    /// every step the hero takes on it.
    /// </summary>
    public static class Town
    {
        public const string Name = "Town";

        const string LayerPath = "Art/Maps/Town/Layers/";
        // Layer files blended in order: ground first, then structure, then props.
        static readonly string[] FloorLayers = { "Floor", "Shadows" };
        static readonly string[] WallLayers =
        {
            "Fences", "Walls1", "Stairs1", "Walls2", "Stairs2", "Roof", "Turrets", "Chimneys", "CityWalls", "WallProps", "Flags"
        };
        static readonly string[] PropLayers = { "Props" };
        const string WalkResource = "Maps/town_walk";
        public static readonly Vector2 PortalCenterPixels = new Vector2(492, 244);

        /// <summary>Composes the layer stack into floor, wall and prop images alongside the walk
        /// mask; returns null when the mask or the base layer is missing.</summary>
        public static CryptLevel Build()
        {
            var walk = Resources.Load<TextAsset>(WalkResource);
            // The first floor layer sets the image size; any other layer of a different size is
            // skipped.
            var probe = Resources.Load<Texture2D>(LayerPath + FloorLayers[0]);
            if (walk == null || probe == null) return null;
            int w = probe.width, h = probe.height;
            return new CryptLevel
            {
                Width = w, Height = h,
                Floor = Blend(FloorLayers, w, h),
                Walls = Blend(WallLayers, w, h),
                Props = Blend(PropLayers, w, h),
                WalkText = walk.text, RoomCount = 0,
                HasPortal = true, PortalCenterPixels = PortalCenterPixels,
            };
        }

        static Color32[] Blend(string[] layers, int w, int h)
        {
            var pix = new Color32[w * h];
            foreach (var name in layers)
            {
                var tex = Resources.Load<Texture2D>(LayerPath + name);
                // A missing or mismatched layer is skipped, so the town still builds with fewer
                // layers.
                if (tex == null || tex.width != w || tex.height != h) continue;
                var src = tex.GetPixels32();
                for (int y = 0; y < h; y++)
                {
                    // GetPixels32 runs bottom-up and the output runs top-down, so output row y
                    // reads source row h - 1 - y.
                    int srcRow = (h - 1 - y) * w, dstRow = y * w;
                    for (int x = 0; x < w; x++)
                    {
                        var d = src[srcRow + x];
                        // Fully transparent source pixels leave what is underneath untouched.
                        if (d.a > 0) pix[dstRow + x] = Over(d, pix[dstRow + x]);
                    }
                }
            }
            return pix;
        }

        static Color32 Over(Color32 top, Color32 under)
        {
            // Straight-alpha "over" blend. A top alpha of 128 over an opaque pixel gives ta ≈
            // 0.502, ua ≈ 0.498 and full opacity out.
            if (top.a == 255 || under.a == 0) return top;
            float ta = top.a / 255f, ua = under.a / 255f * (1 - ta), o = ta + ua;
            return new Color32(
                (byte)Mathf.RoundToInt((top.r * ta + under.r * ua) / o),
                (byte)Mathf.RoundToInt((top.g * ta + under.g * ua) / o),
                (byte)Mathf.RoundToInt((top.b * ta + under.b * ua) / o),
                (byte)Mathf.RoundToInt(o * 255f));
        }
    }
}
