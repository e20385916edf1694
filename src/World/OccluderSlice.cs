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
    }
}
