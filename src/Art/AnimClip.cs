using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.Art
{
    /// <summary>An animation: direction rows, each a run of same-sized frames at a
    /// shared timing. Rows are indexed by <see cref="Facing"/>.</summary>
    public sealed class AnimClip
    {
        public readonly Sprite[][] Rows;
        public readonly float FrameDuration;

        public AnimClip(Sprite[][] rows, float frameDuration)
        {
            Rows = rows;
            FrameDuration = frameDuration;
        }

        /// <summary>A facing past the last row falls back to the last row.</summary>
        public Sprite[] ForFacing(Facing facing)
        {
            // With two rows, for example, a facing of 3 uses row 1.
            int row = Mathf.Min((int)facing, Rows.Length - 1);
            return Rows[row];
        }

        /// <summary>Length, for timing one-shot clips.</summary>
        public float Length(Facing facing) => ForFacing(facing).Length * FrameDuration;
    }

    /// <summary>A character's full set of clips.</summary>
    public sealed class CharacterArt
    {
        public readonly string Id;
        private readonly Dictionary<AnimKind, AnimClip> clips;

        public CharacterArt(string id, Dictionary<AnimKind, AnimClip> clips)
        {
            Id = id;
            this.clips = clips;
        }

        public bool IsEmpty => clips.Count == 0;

        /// <summary>The clip for a kind, falling back to idle and then to whatever
        /// exists — a character missing a clip shows *a* pose, never breaks.</summary>
        public AnimClip Get(AnimKind kind)
        {
            if (clips.TryGetValue(kind, out var clip)) return clip;
            // Idle and Walk stand in for each other before the first clip is used.
            if (kind == AnimKind.Idle) return clips.TryGetValue(AnimKind.Walk, out clip) ? clip : First();
            if (kind == AnimKind.Walk) return clips.TryGetValue(AnimKind.Idle, out clip) ? clip : First();
            // Hurt goes through Idle, and so can end at Walk or the first clip.
            if (kind == AnimKind.Hurt) return Get(AnimKind.Idle); // flinch over resting pose
            return First();
        }

        private AnimClip First()
        {
            // Returns whichever clip the dictionary enumerates first. With no clips it returns
            // null.
            foreach (var pair in clips) return pair.Value;
            return null;
        }
    }
}
