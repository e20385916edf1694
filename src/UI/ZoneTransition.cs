/*
 * Plays a full-screen transition that takes 3.5 seconds of unscaled time. Play stores the title,
 * tint and two callbacks. Update fires the at-dark callback once at 0.9 seconds and the done
 * callback at the end. OnGUI works out darkness, vortex strength, text alpha and scale from the
 * same elapsed time, in three phases: in, hold and out. Calling Play again restarts the timer and
 * replaces any callbacks still pending. The vortex texture is made on first use and destroyed with
 * the component.
 */
using System;
using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.UI
{
    // A spinning vortex darkens the screen, a title shows while it is dark, then it spins
    // out again. The swap callback runs once the screen is fully dark.
    public sealed class ZoneTransition : MonoBehaviour
    {
        /// <summary>
        /// The in, hold and out phases add up to 3.5 seconds. The callback fires at the end of the
        /// in phase.
        /// </summary>
        private const float InSeconds = 0.9f;
        private const float HoldSeconds = 1.7f;
        private const float OutSeconds = 0.9f;

        private const int VortexSize = 128;

        private string title;
        private string subtitle;
        private Color tint;
        private Action atDark;
        private Action done;
        private float startedAt;
        private bool darkReached;
        private Texture2D vortex;

        public bool Playing { get; private set; }

        public void Play(string heading, string sub, Color color, Action action, Action onDone)
        {
            title = heading;
            subtitle = sub;
            tint = color;
            atDark = action;
            done = onDone;
            // Unscaled time keeps the effect running while Time.timeScale is 0.
            startedAt = Time.unscaledTime;
            darkReached = false;
            Playing = true;
        }

        private void OnDestroy()
        {
            if (vortex != null)
            {
                Destroy(vortex);
            }
        }

        private void Update()
        {
            if (!Playing)
            {
                return;
            }

            float t = Time.unscaledTime - startedAt;
            float total = InSeconds + HoldSeconds + OutSeconds;
            if (!darkReached && t >= InSeconds)
            {
                darkReached = true;
                // The callback is cleared before it runs, so it fires at most once, even if it
                // throws or calls Play again.
                Action act = atDark;
                atDark = null;
                if (act != null)
                {
                    act();
                }
            }

            // A frame that jumps past the whole length fires both callbacks in the same Update,
            // at-dark first.
            if (t >= total)
            {
                Playing = false;
                Action fin = done;
                done = null;
                if (fin != null)
                {
                    fin();
                }
            }
        }

        private void OnGUI()
        {
            if (!Playing)
            {
                return;
            }

            GuiKit.Begin();
            // A depth of -10 draws over the vendor sheet at -2 and the town signs.
            GUI.depth = -10;
            float guiW = GuiKit.Width;
            float guiH = GuiKit.Height;

            float t = Time.unscaledTime - startedAt;
            float darkness, ring, textAlpha, scale;
            if (t < InSeconds)
            {
                float k = t / InSeconds;
                // Darkness eases in quadratically: halfway through the in phase it is 0.25.
                darkness = k * k;
                // The vortex reaches full strength halfway through the in phase, while the screen
                // is still only a quarter dark.
                ring = Mathf.Clamp01(k * 2f);
                textAlpha = 0f;
                scale = Mathf.SmoothStep(0.05f, 1f, k);
            }
            else if (t < InSeconds + HoldSeconds)
            {
                float k = (t - InSeconds) / HoldSeconds;
                darkness = 1f;
                ring = Mathf.Lerp(1f, 0.35f, k);
                // The text is fully shown after the first third of the hold, about 0.57 seconds.
                textAlpha = Mathf.Clamp01(k * 3f);
                scale = 1f;
            }
            else
            {
                float k = (t - InSeconds - HoldSeconds) / OutSeconds;
                darkness = 1f - k * k; // accelerating, the world rushing past
                // The vortex fades out from the 0.35 it held at the end of the hold phase.
                ring = 0.35f * (1f - k);
                textAlpha = 1f - k;
                scale = 1f + k * 0.5f;
            }

            GuiKit.Fill(new Rect(0f, 0f, guiW, guiH), new Color(0f, 0f, 0f, darkness));

            EnsureVortex();
            // The texture is 1.3 times the screen diagonal, so the rotated square still covers the
            // corners.
            float size = Mathf.Sqrt(guiW * guiW + guiH * guiH) * 1.3f * scale;
            var pivot = new Vector2(guiW / 2f, guiH / 2f);
            Matrix4x4 prev = GUI.matrix;
            Color prevColor = GUI.color;
            for (int pass = 0; pass < 2; pass++)
            {
                float sz = size * (pass == 0 ? 1f : 0.6f);
                // Each pass rotates GUI.matrix, which is restored afterwards. The second pass is
                // 60% of the size and turns the other way 1.6 times as fast. The angle grows as t
                // * 220 + t * t * 120 degrees.
                GUIUtility.RotateAroundPivot((pass == 0 ? 1f : -1.6f) * (t * 220f + t * t * 120f), pivot);
                GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * ring * (pass == 0 ? 1f : 0.7f));
                GUI.DrawTexture(new Rect(pivot.x - sz / 2f, pivot.y - sz / 2f, sz, sz), vortex);
                GUI.matrix = prev;
            }

            // GUI.color is restored so the title and any GUI drawn later are not tinted.
            GUI.color = prevColor;
            if (textAlpha > 0f)
            {
                Color titleColor = GuiKit.Gold;
                titleColor.a = textAlpha;
                Color subtitleColor = GuiKit.Muted;
                subtitleColor.a = textAlpha;
                GuiKit.Shadowed(new Rect(0f, guiH / 2f - 34f, guiW, 44f), title, GuiKit.Title, titleColor);
                if (!string.IsNullOrEmpty(subtitle))
                {
                    GuiKit.Shadowed(new Rect(0f, guiH / 2f + 14f, guiW, 22f), subtitle, GuiKit.LabelCenter, subtitleColor);
                }
            }
        }

        // Four soft spiral arms around a bright hub, white so it takes the tint.
        private void EnsureVortex()
        {
            if (vortex != null)
            {
                return;
            }

            vortex = new Texture2D(VortexSize, VortexSize, TextureFormat.RGBA32, false);
            vortex.wrapMode = TextureWrapMode.Clamp;
            vortex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[VortexSize * VortexSize];
            float half = VortexSize / 2f;
            for (int y = 0; y < VortexSize; y++)
            {
                for (int x = 0; x < VortexSize; x++)
                {
                    // Pixel centres are mapped to -1..1, so d is 1 at the inscribed circle and
                    // everything beyond it stays transparent.
                    float dx = (x + 0.5f - half) / half;
                    float dy = (y + 0.5f - half) / half;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = 0f;
                    if (d < 1f)
                    {
                        float angle = Mathf.Atan2(dy, dx);
                        // Four arms that twist with distance; the arm factor swings between 0.1
                        // and 1.0.
                        float arms = 0.55f + 0.45f * Mathf.Sin(angle * 4f + d * 10f);
                        // Unity's SmoothStep interpolates between its first two values. The arms
                        // fade in from the centre to d 0.35 and fade out from 0.55 to the rim, and
                        // a faint term adds 0.15 at the centre that falls to 0 at the rim. At d 0
                        // the alpha is 0.15.
                        a = Mathf.Clamp01(Mathf.SmoothStep(0f, 1f, d / 0.35f) * Mathf.SmoothStep(1f, 0f, (d - 0.55f) / 0.45f) * arms +
                            Mathf.SmoothStep(0.25f, 0f, d) * 0.6f);
                    }

                    // Only alpha varies and the colour is white, so GUI.color supplies the tint.
                    pixels[y * VortexSize + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }

            vortex.SetPixels32(pixels);
            // Apply uploads the pixels to the GPU; the texture is never written again.
            vortex.Apply();
        }
    }
}
