/*
 * Keeps a list of short-lived text entries. Add queues one at a world point, Update ages each and
 * drops it after 0.9 seconds, and OnGUI projects each through the bound camera, lifting it up to
 * 1.2 units over its life and fading it during the last 40%. Nothing is drawn until Bind supplies
 * a camera.
 */
using System.Collections.Generic;
using UnityEngine;
using LastReliquary.UI;

namespace LastReliquary.Battle
{
    /// <summary>
    /// Damage and heal numbers that rise off actors and fade. Each is placed in
    /// world space; big entries use a larger type.
    /// </summary>
    public sealed class FloatingTextLayer : MonoBehaviour
    {
        private struct Entry
        {
            public string Text;
            public Vector3 World;
            public Color Color;
            public bool Big;
            public float Age;
        }

        private const float Lifetime = 0.9f;
        private const float RiseUnits = 1.2f;

        private readonly List<Entry> entries = new List<Entry>();
        private Camera cam;

        public void Bind(Camera targetCamera) => cam = targetCamera;

        /// <summary>Start a number above a world point, nudged a little sideways.</summary>
        public void Add(string text, Vector3 world, Color color, bool big = false)
        {
            // A random sideways nudge of up to 0.4 units, so numbers at the same point do not
            // stack exactly.
            world.x += Random.Range(-0.4f, 0.4f);
            entries.Add(new Entry { Text = text, World = world, Color = color, Big = big });
        }

        public void Clear() => entries.Clear();

        private void Update()
        {
            // Walks backwards so RemoveAt does not skip entries; the aged struct copy must be
            // written back to the list.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var e = entries[i];
                e.Age += Time.deltaTime;
                if (e.Age < Lifetime)
                {
                    entries[i] = e;
                    continue;
                }
                entries.RemoveAt(i);
            }
        }

        private void OnGUI()
        {
            if (cam == null || entries.Count == 0) return;
            GuiKit.Begin();
            GUI.depth = 5;

            foreach (var entry in entries)
            {
                var pos = GuiKit.WorldToGui(cam,
                    entry.World + Vector3.up * (RiseUnits * (entry.Age / Lifetime)));
                var c = entry.Color;
                // Alpha stays at 1 until 60% of the lifetime, then falls linearly; at Age 0.72 the
                // ratio is 0.8, giving alpha 0.5.
                c.a = 1f - Mathf.Clamp01((entry.Age / Lifetime - 0.6f) / 0.4f);

                GUIStyle style = entry.Big ? GuiKit.FloatBig : GuiKit.Float;
                // A 160×30 box centred on the projected point.
                GuiKit.Shadowed(new Rect(pos.x - 80f, pos.y - 15f, 160f, 30f),
                    entry.Text, style, c);
            }
        }
    }
}
