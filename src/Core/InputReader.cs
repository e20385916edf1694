/*
 * Answers keyboard queries from callers that speak in legacy KeyCode values. Each code is
 * translated to an Input System Key, and that key's control is read on Keyboard.current. Held
 * reports whether a key is down now, Pressed reports a press that began this frame, and Move
 * combines WASD and the arrow keys into a direction. ConsumePresses makes Pressed return false for
 * the rest of the current frame; Held and Move are unaffected.
 */
using UnityEngine;

namespace LastReliquary.Core
{
    public static class InputReader
    {
        /// <summary>
        /// Frame number on which presses were swallowed; -1 matches no frame, since Time.frameCount
        /// is never negative.
        /// </summary>
        private static int consumedFrame = -1;

        /// <summary>
        /// Swallow this frame's presses; the next frame reads the keyboard again. For
        /// "press to continue" screens, where which key is pressed is irrelevant.
        /// </summary>
        public static void ConsumePresses() => consumedFrame = Time.frameCount;

        public static Vector2 Move()
        {
            // Opposite keys cancel, so A with D gives x = 0; diagonals are not normalized, so W
            // with D gives (1, 1).
            float x = 0f, y = 0f;
            if (Held(KeyCode.A) || Held(KeyCode.LeftArrow)) x -= 1f;
            if (Held(KeyCode.D) || Held(KeyCode.RightArrow)) x += 1f;
            if (Held(KeyCode.S) || Held(KeyCode.DownArrow)) y -= 1f;
            if (Held(KeyCode.W) || Held(KeyCode.UpArrow)) y += 1f;
            return new Vector2(x, y);
        }

        public static bool Held(KeyCode key)
        {
            var control = Control(key);
            // A missing keyboard or an unmapped code yields no control, which reads as not held.
            return control != null && control.isPressed;
        }

        public static bool Pressed(KeyCode key)
        {
            if (Time.frameCount == consumedFrame) return false;
            var control = Control(key);
            return control != null && control.wasPressedThisFrame;
        }

        private static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode code)
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return null;
            var key = ToKey(code);
            return key == UnityEngine.InputSystem.Key.None ? null : keyboard[key];
        }

        private static UnityEngine.InputSystem.Key ToKey(KeyCode code)
        {
            // Relies on both enums listing the letters in the same contiguous order: KeyCode.C is
            // two past KeyCode.A, so it becomes Key.A + 2.
            if (code >= KeyCode.A && code <= KeyCode.Z) return UnityEngine.InputSystem.Key.A + (code - KeyCode.A);
            // Alpha0 is mapped on its own and the other digits are offset from Digit1, so Alpha7
            // becomes Digit1 + 6.
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9) return code == KeyCode.Alpha0 ? UnityEngine.InputSystem.Key.Digit0 : UnityEngine.InputSystem.Key.Digit1 + (code - KeyCode.Alpha1);
            if (code >= KeyCode.F1 && code <= KeyCode.F12) return UnityEngine.InputSystem.Key.F1 + (code - KeyCode.F1);
            switch (code)
            {
                case KeyCode.Space: return UnityEngine.InputSystem.Key.Space;
                case KeyCode.Return: return UnityEngine.InputSystem.Key.Enter;
                case KeyCode.KeypadEnter: return UnityEngine.InputSystem.Key.NumpadEnter;
                case KeyCode.Escape: return UnityEngine.InputSystem.Key.Escape;
                case KeyCode.Tab: return UnityEngine.InputSystem.Key.Tab;
                case KeyCode.Backspace: return UnityEngine.InputSystem.Key.Backspace;
                case KeyCode.UpArrow: return UnityEngine.InputSystem.Key.UpArrow;
                case KeyCode.DownArrow: return UnityEngine.InputSystem.Key.DownArrow;
                case KeyCode.LeftArrow: return UnityEngine.InputSystem.Key.LeftArrow;
                case KeyCode.RightArrow: return UnityEngine.InputSystem.Key.RightArrow;
                case KeyCode.LeftShift: return UnityEngine.InputSystem.Key.LeftShift;
                case KeyCode.RightShift: return UnityEngine.InputSystem.Key.RightShift;
                case KeyCode.LeftControl: return UnityEngine.InputSystem.Key.LeftCtrl;
                case KeyCode.RightControl: return UnityEngine.InputSystem.Key.RightCtrl;
                case KeyCode.LeftAlt: return UnityEngine.InputSystem.Key.LeftAlt;
                case KeyCode.RightAlt: return UnityEngine.InputSystem.Key.RightAlt;
                // Any other code gives Key.None, which Control turns into null, so Held and
                // Pressed report false for it.
                default: return UnityEngine.InputSystem.Key.None;
            }
        }
    }
}
