// Stand-in of Unity's engine (UnityEngine): textures with real pixels, sprites, renderers, the
// orthographic camera, fonts and audio. Nothing is drawn or played.
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum CameraClearFlags { SolidColor = 2 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A real pixel array, bottom row first.</summary>
    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The texture format and mipChain arguments are ignored, so storage is always one Color32
        /// array with no mip levels, unlike Unity, which honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public bool isReadable => pixels != null;

        private Color32[] Readable => pixels ?? throw new InvalidOperationException("Texture '" + name + "' is not readable.");

        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) Readable[y * width + x] = c;
        }
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var block = new Color[w * h];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++) block[row * w + col] = Readable[(y + row) * width + x + col];
            return block;
        }
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < Readable.Length; i++) pixels[i] = colors[i];
        }
        public Color32[] GetPixels32() => (Color32[])Readable.Clone();
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, Readable, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Nothing is uploaded and the pixel array stays the only copy, whereas Unity's Apply sends
        /// pending pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }

        public byte[] EncodeToPNG()
        {
            var builder = PngBuilder.Create(width, height, true);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = Readable[(height - 1 - y) * width + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            using (var stream = new MemoryStream())
            {
                builder.Save(stream);
                return stream.ToArray();
            }
        }

        internal static Texture2D FromPng(byte[] data)
        {
            var png = Png.Open(data);
            var tex = new Texture2D(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, y);
                    tex.pixels[(png.Height - 1 - y) * png.Width + x] = new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
                }
            return tex;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// Pivot and pixelsPerUnit are ignored, though Unity uses them to place and size the sprite
        /// in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, textureRect = rect, name = texture != null ? texture.name : "" };
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
    }

    public sealed class Camera : Component
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public float aspect => Screen.width / (float)Screen.height;

        /// <summary>The active camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in Engine.objects)
                    if (go.tag == "MainCamera" && go.activeInHierarchy)
                    {
                        var cam = go.GetComponent<Camera>();
                        if (cam != null) return cam;
                    }
                return null;
            }
        }

        /// <summary>
        /// The projection is always orthographic whatever the orthographic flag holds, unlike
        /// Unity, which projects in perspective when it is false.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var c = transform.position;
            float unitsToPixels = Screen.height / (2f * orthographicSize);
            return new Vector3((world.x - c.x) * unitsToPixels + Screen.width / 2f,
                (world.y - c.y) * unitsToPixels + Screen.height / 2f, world.z - c.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            var c = transform.position;
            float pixelsToUnits = 2f * orthographicSize / Screen.height;
            return new Vector3((screen.x - Screen.width / 2f) * pixelsToUnits + c.x,
                (screen.y - Screen.height / 2f) * pixelsToUnits + c.y, screen.z + c.z);
        }
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }
        public static event Action<Font> textureRebuilt;
        internal static void Rebuilt(Font f) => textureRebuilt?.Invoke(f);
    }



    public sealed class AudioClip : Object { }

    /// <summary>Audio is a device: the source holds its values and plays nothing.</summary>
    public sealed class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }

    public sealed class AudioListener : Component
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
