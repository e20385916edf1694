using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.Art
{
    /// <summary>
    /// Builds (and caches) CharacterArts from Resources/Art/Characters/{id}/{suffix}.png.
    /// Run scripts/sync-unity-art.sh after adding a sheet.
    /// </summary>
    public static class CharacterArtLibrary
    {
        /// <summary>
        /// One entry per id, kept for the process lifetime. Ids with no sheets are cached too, so
        /// their error is logged only once.
        /// </summary>
        private static readonly Dictionary<string, CharacterArt> cache = new Dictionary<string, CharacterArt>();

        /// <summary>
        /// Every AnimKind needs an entry here, or the lookup in Get throws KeyNotFoundException
        /// once that kind's sheet exists.
        /// </summary>
        private static readonly Dictionary<AnimKind, float> frameDurations = new Dictionary<AnimKind, float>
        {
            { AnimKind.Idle, 0.2f },
            { AnimKind.Walk, 0.15f },
            { AnimKind.Attack, 0.1f },
            { AnimKind.Hurt, 0.1f },
            { AnimKind.Die, 0.1f }
        };

        // 32px frames pivot 12px above the bottom; smaller frames shift the pivot so the feet stay on the same spot.
        private static Vector2 FeetPivot(int frameSize) => new Vector2(0.5f, (12f + (frameSize - SpriteSheet.FrameSize) / 2f) / frameSize);

        // Sniff the die-sheet height to pick the slice size.
        private static int DetectFrameSize(string id)
        {
            var die = Resources.Load<Texture2D>("Art/Characters/" + id + "/" + AnimKind.Die);
            // A missing die sheet, or one shorter than 16 or taller than 64 pixels, falls back to
            // the 32 pixel default.
            return die != null && die.height >= 16 && die.height <= 64 ? die.height : SpriteSheet.FrameSize;
        }

        public static CharacterArt Get(string id)
        {
            if (cache.TryGetValue(id, out var cached))
            {
                return cached;
            }

            var clips = new Dictionary<AnimKind, AnimClip>();
            // One size is used for every sheet of the id. For 16 pixel frames the pivot is (12 -
            // 8) / 16 = 0.25, 4 pixels above the bottom.
            var frameSize = DetectFrameSize(id);
            // Kinds with no sheet get no clip, so a character may hold only some kinds.
            foreach (AnimKind kind in System.Enum.GetValues(typeof(AnimKind)))
            {
                var tex = Resources.Load<Texture2D>($"Art/Characters/{id}/{kind}");
                if (tex == null)
                {
                    continue;
                }
                clips[kind] = new AnimClip(SpriteSheet.Slice(tex, frameSize, FeetPivot(frameSize)), frameDurations[kind]);
            }

            if (clips.Count == 0)
            {
                Debug.LogError($"[Last Reliquary] No sprites for '{id}'. Run `bash scripts/sync-unity-art.sh` from the repo root.");
            }
            var art = new CharacterArt(id, clips);
            cache[id] = art;
            return art;
        }
    }
}
