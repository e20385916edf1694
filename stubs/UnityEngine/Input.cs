// Stand-in of Unity's engine: legacy key codes and the Input System's keyboard, fed by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift = 51, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape = 60, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        NumpadEnter = 77,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// This is never null, while Unity's Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, Controls.KeyControl> keys = new Dictionary<Key, Controls.KeyControl>();

        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control)) keys[key] = control = new Controls.KeyControl();
                return control;
            }
        }

        /// <summary>The host presses a key: held from now, pressed this frame.</summary>
        public void Press(Key key) { var c = this[key]; if (!c.isPressed) c.wasPressedThisFrame = true; c.isPressed = true; }
        public void Release(Key key) { this[key].isPressed = false; }

        internal void EndFrame() { foreach (var c in keys.Values) c.wasPressedThisFrame = false; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// Only these two states are kept, whereas Unity's KeyControl also reports wasReleasedThisFrame
    /// and more.
    /// </summary>
    public sealed class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}
