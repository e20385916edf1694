using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>One cut of wall art on its own sprite, with its own sorting order and the
    /// alpha the fader gives it.</summary>
    public sealed class OccluderSlice
    {
        public readonly SpriteRenderer Renderer;
        public readonly Rect WorldBounds;
        /// <summary>
        /// Starts opaque; only the fader changes it.
        /// </summary>
        public float Alpha = 1f;

        public OccluderSlice(SpriteRenderer renderer, Rect worldBounds)
        {
            Renderer = renderer;
            WorldBounds = worldBounds;
        }

        public int Order { get { return Renderer.sortingOrder; } } // set once in Build
    }

    /// <summary>Fades the wall slices that stand in front of the hero.</summary>
    public sealed class OcclusionFader : MonoBehaviour
    {
        /// <summary>
        /// A slice in front of the hero drops to 40% opacity.
        /// </summary>
        const float FadedAlpha = 0.4f;
        const float FadeSpeed = 6f;
        const float BodyHalfWidth = 0.9f;
        const float BodyHeight = 1.1f;
        const float FeetMargin = 0.25f;

        IList<OccluderSlice> slices;
        Transform target;

        /// <summary>
        /// Both are kept by reference, so changes made to the list after this call are seen here.
        /// </summary>
        public void Track(Transform hero, IList<OccluderSlice> occluders)
        {
            target = hero;
            slices = occluders;
        }

        /// <summary>
        /// Slices that overlap the hero's body and sort in front of it fade towards FadedAlpha;
        /// the others return to opaque.
        /// </summary>
        void LateUpdate()
        {
            if (target == null || slices == null) return;
            Vector2 feet = target.position;
            var body = new Rect(feet.x - BodyHalfWidth, feet.y - FeetMargin, BodyHalfWidth * 2f, BodyHeight + FeetMargin);
            int heroOrder = DepthSorter.OrderForWorldY(feet.y);
            foreach (var slice in slices)
            {
                float goal = slice.WorldBounds.Overlaps(body) && slice.Order > heroOrder ? FadedAlpha : 1f;
                slice.Alpha = Mathf.MoveTowards(slice.Alpha, goal, FadeSpeed * Time.deltaTime);
                var color = slice.Renderer.color;
                color.a = slice.Alpha;
                slice.Renderer.color = color;
            }
        }
    }
}
