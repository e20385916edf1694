/*
 * Plays frame-based sprite animations on the attached SpriteRenderer, advancing frames from Update
 * by accumulated time. SetArt must come first: Play does nothing until art is set and not empty,
 * and SetArt starts Idle looping. Play picks the clip and resets frame and timer; Update steps the
 * frame and either wraps it or, for a non-looping clip, holds the last frame and fires the
 * completion callback once. ApplyFrame pushes the current frame for the current facing to the
 * renderer, mirroring left facings when the clip has a single row.
 */
using System;
using UnityEngine;

namespace LastReliquary.Art
{
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class SpriteAnimator : MonoBehaviour
    {
        private SpriteRenderer spriteRenderer;
        private CharacterArt art;
        private AnimClip clip;
        private Action onFinished;
        private int frame;
        private float timer;
        private bool loop;
        private bool finished;

        public AnimKind Current { get; private set; }
        public Facing Facing { get; private set; }
        public SpriteRenderer Renderer => spriteRenderer;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        public void SetArt(CharacterArt characterArt)
        {
            art = characterArt;
            Play(AnimKind.Idle, true, null, true);
        }

        public void SetFacing(Facing facing)
        {
            if (facing == Facing)
            {
                return;
            }
            Facing = facing;
            ApplyFrame();
        }

        public void Play(AnimKind kind, bool looping = true, Action onDone = null, bool restart = false)
        {
            if (art == null || art.IsEmpty)
            {
                return;
            }
            // Asking again for the looping clip already running is ignored, so calling Play every
            // tick does not keep snapping it back to frame 0; restart overrides this.
            if (!restart && kind == Current && looping && loop && !finished)
            {
                return;
            }

            Current = kind;
            clip = art.Get(kind);
            loop = looping;
            onFinished = onDone;
            frame = 0;
            timer = 0f;
            finished = false;
            ApplyFrame();
        }

        private void Update()
        {
            if (clip == null || finished)
            {
                return;
            }
            timer += Time.deltaTime;
            if (timer < clip.FrameDuration)
            {
                return;
            }
            // Subtracting keeps the leftover time, e.g. duration 0.1 and timer 0.13 leaves 0.03;
            // at most one frame advances per Update.
            timer -= clip.FrameDuration;

            var count = clip.ForFacing(Facing).Length;
            frame += 1;
            if (frame >= count)
            {
                if (loop)
                {
                    frame = 0;
                }
                else
                {
                    frame = count - 1;
                    finished = true;
                    // The field is cleared before invoking, so the callback fires once and a new
                    // onDone set by a Play call inside it is not wiped afterwards.
                    var cb = onFinished;
                    onFinished = null;
                    cb?.Invoke();
                }
            }
            ApplyFrame();
        }

        private void ApplyFrame()
        {
            if (clip == null || spriteRenderer == null)
            {
                return;
            }
            var frames = clip.ForFacing(Facing);
            // With no frames for this facing, the renderer keeps whatever sprite it already shows.
            if (frames.Length == 0)
            {
                return;
            }
            spriteRenderer.flipX = clip.Rows.Length == 1 && (Facing == Facing.FrontLeft || Facing == Facing.BackLeft);
            // Clamping keeps the index valid if frame is beyond this facing's frame count, for
            // example after a facing change.
            spriteRenderer.sprite = frames[Mathf.Clamp(frame, 0, frames.Length - 1)];
        }
    }
}
