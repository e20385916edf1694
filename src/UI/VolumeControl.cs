/*
 * Draws a volume row for sound effects or music. The minus and plus buttons step the level by 0.1,
 * and the bar sets the level from the mouse's x position. The static dragging field holds the
 * label of the bar being dragged, so only that bar follows the mouse, even after the cursor leaves
 * it. The effects row plays a click sample so the player can hear the new level.
 */
using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.UI
{
    // A volume bar with - and + buttons either side; the bar itself can be clicked or
    // dragged. Entirely IMGUI, so callers drive it from OnGUI.
    public static class VolumeControl
    {
        private const float Step = 0.1f;

        /// <summary>
        /// Rows are told apart by their label, so two rows with the same label would share one
        /// drag.
        /// </summary>
        private static string dragging;

        public static void Effects(Rect r)
        {
            Draw(r, "Effects", AudioManager.Volume, AudioManager.SetVolume, true);
        }

        public static void Music(Rect r)
        {
            Draw(r, "Music", MusicPlayer.Volume, MusicPlayer.SetVolume, false);
        }

        private static void Draw(Rect r, string label, float value, System.Action<float> set, bool sample)
        {
            var minus = new Rect(r.x, r.y, 30f, r.height);
            var plus = new Rect(r.xMax - 30f, r.y, 30f, r.height);
            var bar = new Rect(r.x + 36f, r.y + 6f, r.width - 72f, r.height - 12f);

            if (GUI.Button(minus, "-", GuiKit.Button))
            {
                // Rounding to one decimal stops float error from building up: 0.7 - 0.1 is stored
                // as exactly 0.6, not 0.6000001.
                Changed(set, Mathf.Round((value - Step) * 10f) / 10f, sample);
            }

            if (GUI.Button(plus, "+", GuiKit.Button))
            {
                Changed(set, Mathf.Round((value + Step) * 10f) / 10f, sample);
            }

            Event e = Event.current;
            // A press on the bar starts the drag and sets the level at once, so a single click
            // also works.
            if (e.type == EventType.MouseDown && e.button == 0 && bar.Contains(e.mousePosition))
            {
                dragging = label;
                Drag(bar, e, set);
            }
            else if (e.type == EventType.MouseDrag && dragging == label)
            {
                Drag(bar, e, set);
            }
            else if (e.type == EventType.MouseUp && dragging == label)
            {
                // The sample plays once, on release, instead of on every drag event.
                dragging = null;
                if (sample)
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                }
            }

            int pct = Mathf.RoundToInt(value * 100f);
            // Music uses the mana colour and effects use the XP colour. A level of 0 reads "off".
            GuiKit.Bar(bar, value, label == "Music" ? GuiKit.ManaColor : GuiKit.XpColor, label + (pct == 0 ? ": off" : " " + pct + "%"));
        }

        private static void Drag(Rect bar, Event e, System.Action<float> set)
        {
            set(Mathf.Clamp01((e.mousePosition.x - bar.x) / bar.width));
            e.Use();
        }

        private static void Changed(System.Action<float> set, float value, bool sample)
        {
            set(value);
            if (sample)
            {
                AudioManager.Play(Sfx.UiClick, 1f);
            }
        }
    }
}
