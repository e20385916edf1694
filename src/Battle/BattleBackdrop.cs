/*
 * Create picks a scene from the zone's tier and starts from an opaque black buffer. It loads each
 * named layer from Resources in list order, so later names paint over earlier ones, and skips with
 * a warning any layer that is absent, not readable, or smaller than the crop. If none loaded and
 * the scene isn't the first, it retries with zone 1. The result is a point-filtered, clamped
 * texture of the scene's crop size.
 */
using UnityEngine;
using LastReliquary.Rules;

namespace LastReliquary.Battle
{
    // The arena behind the fighters, stacked from the layers of the zone's map (one scene per
    // world tier) and cropped to a 360 x 216 rectangle.
    public static class BattleBackdrop
    {
        /// <summary>
        /// Crop rectangle measured from the layer's top-left corner; the first scene uses it
        /// directly, and every scene keeps the same 360 x 216 size.
        /// </summary>
        public static readonly RectInt Pixels = new RectInt(82, 110, 360, 216);

        static readonly Scene[] Scenes = new Scene[]
        {
            new Scene
            {
                Folder = "Crypt",
                Pixels = Pixels,
                Layers = new[] { "Background", "Floor", "Walls", "Engravings", "Stairs", "Doors" }
            },
            new Scene
            {
                Folder = "AshenWoods",
                Pixels = new RectInt(30, 40, 360, 216),
                Layers = new[] { "Floor", "Shadows2", "Trees", "Shadows" }
            },
            new Scene
            {
                Folder = "DrownedCathedral",
                Pixels = new RectInt(100, 72, 360, 216),
                Layers = new[] { "Background", "Ground", "Bridges", "Walls", "Pipes", "Props", "Shadows" }
            },
            new Scene
            {
                Folder = "BoneWastes",
                Pixels = new RectInt(0, 82, 360, 216),
                Layers = new[] { "Background", "CorruptedLand", "CorruptedWater", "BonePiles",
                                 "Perimeter", "Path2", "Path", "Ziggurat", "Walls", "Cliff", "Props", "Shadows", "UndeadFlames" }
            },
            new Scene
            {
                Folder = "AbyssalDepths",
                Pixels = new RectInt(70, 77, 360, 216),
                Layers = new[] { "Ground", "RuinsFloor", "Lakes", "OtherWalls", "Chasms", "CaveWalls", "Stairs",
                                 "Ruins", "Crystals", "Lichen", "Mushrooms", "Debris", "Stalactites", "Shadows", "Darkness" }
            }
        };

        public static int Count { get { return Scenes.Length; } }

        public static int IndexFor(int zone)
        {
            // Mathf.Min caps the index, so any tier index of 4 or more maps to the last scene.
            return Mathf.Min(Zones.TierIndex(zone), Scenes.Length - 1);
        }

        public static Texture2D Create()
        {
            return Create(1);
        }

        public static Texture2D Create(int zone)
        {
            Scene scene = Scenes[IndexFor(zone)];
            RectInt rect = scene.Pixels;
            Color32[] pixels = new Color32[rect.width * rect.height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(0, 0, 0, 255);
            bool any = false;
            foreach (string name in scene.Layers)
            {
                var layer = Resources.Load<Texture2D>("Art/Maps/" + scene.Folder + "/Layers/" + name);
                // The size check makes sure the crop fits: for the first scene a layer needs at
                // least 82 + 360 = 442 columns and 110 + 216 = 326 rows.
                if (layer == null || !layer.isReadable || layer.width < rect.xMax || layer.height < rect.yMax)
                {
                    Debug.LogWarning("[Last Reliquary] Battle backdrop layer missing or unreadable: " + scene.Folder + "/" + name + ". Run `bash scripts/sync-unity-art.sh`.");
                    continue;
                }
                any = true;
                // Unity textures are bottom-left origin, so the top-left crop rectangle is flipped.
                Color[] layerPixels = layer.GetPixels(rect.x, layer.height - rect.yMax,
                                                      rect.width, rect.height);
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color next = layerPixels[i];
                    // Each layer is blended by its own alpha: alpha 0 keeps what lies below, and
                    // alpha 0.5 mixes halfway. The result stays as opaque as the base.
                    pixels[i] = Color.Lerp(pixels[i], new Color(next.r, next.g, next.b, 1f), next.a);
                }
            }
            // With no layer loaded the buffer is still plain black, so another scene's art is used
            // instead.
            if (!any && IndexFor(zone) != 0) return Create(1);
            Texture2D texture = new Texture2D(rect.width, rect.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        sealed class Scene
        {
            public string Folder;
            public RectInt Pixels;
            public string[] Layers;
        }
    }
}
