/*
 * Drives an orthographic camera so that each world unit spans a whole number of screen pixels and
 * its position lands on that pixel grid. Follow tracks a transform inside world bounds; LookAt
 * holds a fixed point, optionally zooming in until the view is no wider than a given pixel width.
 * Both run LateUpdate at once, which each frame picks the zoom multiple, sizes the view and snaps
 * the position.
 */
using LastReliquary.Art;
using UnityEngine;

namespace LastReliquary.Core
{
    /// <summary>
    /// Pixel-stable orthographic camera. One world unit is 8 screen pixels times a whole zoom
    /// multiple, and the position snaps to that grid, so the art never drifts while walking.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class PixelCamera : MonoBehaviour
    {
        private Camera cam;
        private float targetHeightPx = 100f;

        private Transform target;
        private Vector2 fixedPoint;
        private Rect bounds;
        private bool hasBounds;
        // When set, zoom in at least far enough that the view is no wider than this.
        private float maxWidthPx;

        private const float MaxZoomScreenHeight = 720f; // taller screens show more instead of zooming further

        public Camera Camera => cam;

        /// <summary>
        /// World-space rectangle currently visible, centered on the camera position.
        /// </summary>
        public Rect ViewRect
        {
            get
            {
                float halfHeight = cam.orthographicSize;
                float halfWidth = halfHeight * cam.aspect;
                Vector3 c = transform.position;
                return new Rect(c.x - halfWidth, c.y - halfHeight, halfWidth * 2f, halfHeight * 2f);
            }
        }

        private void Awake()
        {
            cam = GetComponent<Camera>();
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
        }

        public void Follow(Transform followTarget, Rect worldBounds, float heightPx)
        {
            target = followTarget;
            bounds = worldBounds;
            hasBounds = true;
            targetHeightPx = heightPx;
            maxWidthPx = 0f;
            // Runs the placement right away so the camera is correct before the next frame.
            LateUpdate();
        }

        public void LookAt(Vector2 point, float heightPx, float widthPx = 0f)
        {
            target = null;
            fixedPoint = point;
            hasBounds = false;
            targetHeightPx = heightPx;
            maxWidthPx = widthPx;
            LateUpdate();
        }

        private void LateUpdate()
        {
            // The multiple comes from the screen height capped at 720: a 1080-pixel screen with
            // targetHeightPx 180 gives 720 / 180 = 4; it is never below 1.
            int mult = Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(Screen.height, MaxZoomScreenHeight) / targetHeightPx));
            // The width limit can only raise the multiple: a 1920-pixel-wide screen with
            // maxWidthPx 400 needs ceil(4.8) = 5.
            if (maxWidthPx > 0f) mult = Mathf.Max(mult, Mathf.CeilToInt(Screen.width / maxWidthPx));
            float pixelsPerUnit = SpriteSheet.PixelsPerUnit * mult;
            cam.orthographicSize = Screen.height / (2f * pixelsPerUnit);

            Vector2 pos = target != null ? (Vector2)target.position : fixedPoint;
            if (hasBounds) pos = Clamp(pos);

            // Rounding to multiples of 1 / pixelsPerUnit puts the camera on whole screen pixels.
            pos.x = Mathf.Round(pos.x * pixelsPerUnit) / pixelsPerUnit;
            pos.y = Mathf.Round(pos.y * pixelsPerUnit) / pixelsPerUnit;
            transform.position = new Vector3(pos.x, pos.y, -10f);
        }

        private Vector2 Clamp(Vector2 pos)
        {
            float halfHeight = cam.orthographicSize;
            float halfWidth = halfHeight * cam.aspect;
            // When the bounds are narrower than the view they cannot be kept filled, so the camera
            // centers on them instead.
            pos.x = bounds.width > halfWidth * 2f
                ? Mathf.Clamp(pos.x, bounds.xMin + halfWidth, bounds.xMax - halfWidth)
                : bounds.center.x;
            pos.y = bounds.height > halfHeight * 2f
                ? Mathf.Clamp(pos.y, bounds.yMin + halfHeight, bounds.yMax - halfHeight)
                : bounds.center.y;
            return pos;
        }
    }
}
