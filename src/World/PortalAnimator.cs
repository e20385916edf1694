/*
 * Loops a sprite renderer through a frame list on the global game clock, so portals sharing a
 * frame time stay in step.
 */
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>Plain frame-stepper that loops a portal sprite's animation.</summary>
    public sealed class PortalAnimator : MonoBehaviour
    {
        SpriteRenderer target;
        Sprite[] frames;
        float frameSeconds;

        public void Init(SpriteRenderer renderer, Sprite[] sprites, float seconds)
        {
            target = renderer;
            frames = sprites;
            frameSeconds = seconds;
            target.sprite = frames[0];
        }

        void Update()
        {
            if (frames == null || frames.Length == 0) return;
            // Frame index is elapsed time over frame length, wrapped: 1.7 s at 0.2 s per frame
            // gives 8, which is frame 0 of eight.
            target.sprite = frames[Mathf.FloorToInt(Time.time / frameSeconds) % frames.Length];
        }
    }
}
