/*
 * Cuts textures into Unity sprites at a shared scale of 8 pixels per unit. Slice turns a grid
 * sheet into rows of frames, Whole wraps an entire texture, and Crop cuts out one rectangle
 * measured from the image's top. Each converts image coordinates, where y runs down from the top,
 * into Unity rects, where y runs up from the bottom. Slice trims empty frames off the end of a row
 * only when the texture's pixels can be read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.Art
{
    public enum Facing
    {
        FrontRight = 0,
        FrontLeft = 1,
        BackRight = 2,
        BackLeft = 3
    }

    public static class SpriteSheet
    {
        public const float PixelsPerUnit = 8f;
        public const int FrameSize = 32;

        /// <summary>
        /// Slices a grid of square frames, one column per frame.
        /// Sheet texture uses top-left origin; Unity crop rects use bottom-left.
        /// </summary>
        public static Sprite[][] Slice(Texture2D tex, int frameSize, Vector2 pivot)
        {
            // Integer division drops any partial strip at the right or top edge, and Mathf.Max
            // still gives one row and one column for a texture smaller than a frame.
            int rows = Mathf.Max(1, tex.height / frameSize);
            int cols = Mathf.Max(1, tex.width / frameSize);
            var result = new Sprite[rows][];
            // An unreadable texture yields null here, so IsEmpty treats every frame as used and no
            // row is trimmed.
            var pixels = tex.isReadable ? tex.GetPixels32() : null;
            for (int row = 0; row < rows; row++)
            {
                // First row in PNG is the top of the image.
                var frames = new List<Sprite>(cols);
                int lastUsed = -1;
                for (int col = 0; col < cols; col++)
                {
                    // Flips the row to bottom-left origin; for a 128-pixel-tall sheet with
                    // 32-pixel frames, row 0 starts at y = 128 - 32 = 96, the top strip of the
                    // image.
                    var rect = new Rect(col * frameSize, tex.height - (row + 1) * frameSize, frameSize, frameSize);
                    if (!IsEmpty(pixels, tex.width, rect))
                    {
                        lastUsed = col;
                    }
                    var sprite = Sprite.Create(tex, rect, pivot, PixelsPerUnit);
                    sprite.name = $"{tex.name}_{row}_{col}";
                    frames.Add(sprite);
                }

                // Drop trailing empty frames.
                if (lastUsed >= 0 && lastUsed < frames.Count - 1)
                {
                    // With six columns and the last non-empty one at column 3, this removes two
                    // frames (columns 4 and 5); a row with no used frame keeps lastUsed at -1 and
                    // stays whole.
                    frames.RemoveRange(lastUsed + 1, frames.Count - lastUsed - 1);
                }
                result[row] = frames.ToArray();
            }
            return result;
        }

        /// <summary>Whole texture as one sprite.</summary>
        public static Sprite Whole(Texture2D tex)
        {
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0f, 1f), PixelsPerUnit);
        }

        /// <summary>Crop a sub-rect given in top-left (image-space) coordinates.</summary>
        public static Sprite Crop(Texture2D tex, int x, int yFromTop, int width, int height)
        {
            // For a 64-pixel-tall texture, yFromTop 10 and height 20 give a bottom edge at y = 64
            // - 10 - 20 = 34.
            var rect = new Rect(x, tex.height - yFromTop - height, width, height);
            return Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), PixelsPerUnit);
        }

        private static bool IsEmpty(Color32[] pixels, int texWidth, Rect rect)
        {
            if (pixels == null)
            {
                return false;
            }
            int x0 = (int)rect.x, y0 = (int)rect.y, w = (int)rect.width, h = (int)rect.height;
            for (int y = y0; y < y0 + h; y++)
            {
                // GetPixels32 lays pixels out row by row from the bottom of the texture, so the
                // rect's bottom-left y indexes the array directly.
                int rowStart = y * texWidth;
                for (int x = x0; x < x0 + w; x++)
                {
                    // Any alpha above zero marks the frame as used; fully transparent pixels count
                    // as empty whatever their colour.
                    if (pixels[rowStart + x].a > 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
