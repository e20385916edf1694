// Stand-in of Unity's player: boots the game on the engine stand-in, runs its frames and feeds
// it keys, clicks and typed text read from standard input, one command a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public static class Program
    {
        public static int Main()
        {
            var host = new Host(Console.Out);
            host.Boot();
            string line;
            while (!host.Stopped && (line = Console.In.ReadLine()) != null) host.Command(line);
            return 0;
        }
    }

    public sealed class Host
    {
        private readonly TextWriter output;

        public Host(TextWriter output) { this.output = output; }

        public bool Stopped => Engine.QuitRequested;

        public void Boot()
        {
            Engine.Boot(typeof(LastReliquary.Core.GameManager).Assembly);
            Frames(2);
        }

        public void Frames(int count) { for (int i = 0; i < count && !Stopped; i++) Engine.Frame(); }

        public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds / Engine.FrameSeconds)));

        /// <summary>Runs one command: key, hold, wait, click, type, screen or quit.</summary>
        public void Command(string line)
        {
            var parts = line.Trim().Split(' ', 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "": break;
                case "key": Key(rest); break;
                case "hold":
                    var hold = rest.Split(' ');
                    Hold(hold[0], float.Parse(hold[1], CultureInfo.InvariantCulture));
                    break;
                case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "click": Click(rest); break;
                case "type": Type(rest); break;
                case "screen": PrintScreen(); break;
                // A handler may hold the quit back (an online run sends its last save first) and
                // quit again when done, so frames run on until it goes through, as Unity's do.
                case "quit": Application.Quit(); Frames(60 * 60); break;
                default: output.WriteLine("unknown command: " + line); break;
            }
            output.Flush();
        }

        /// <summary>The Input System's key for a legacy KeyCode name.</summary>
        private static Key ToKey(KeyCode code)
        {
            var name = code.ToString();
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            name = name == "Return" ? "Enter" : name == "KeypadEnter" ? "NumpadEnter" : name.Replace("Control", "Ctrl");
            return Enum.TryParse(name, out Key key) ? key : UnityEngine.InputSystem.Key.None;
        }

        private KeyCode Parse(string name)
        {
            if (Enum.TryParse(name, true, out KeyCode code)) return code;
            output.WriteLine("unknown key: " + name);
            return KeyCode.None;
        }

        /// <summary>Presses a key for one frame: the keyboard and an IMGUI KeyDown event.</summary>
        public void Key(string name)
        {
            var code = Parse(name);
            if (code == KeyCode.None) return;
            Keyboard.current.Press(ToKey(code));
            GUI.Queue(new UnityEngine.Event { type = EventType.KeyDown, keyCode = code });
            Frames(1);
            Keyboard.current.Release(ToKey(code));
            Frames(1);
        }

        public void Hold(string name, float seconds)
        {
            var code = Parse(name);
            if (code == KeyCode.None) return;
            Keyboard.current.Press(ToKey(code));
            Wait(seconds);
            Keyboard.current.Release(ToKey(code));
            Frames(1);
        }

        public void Type(string text)
        {
            foreach (var ch in text) GUI.Queue(new UnityEngine.Event { type = EventType.KeyDown, character = ch });
            Frames(1);
        }

        /// <summary>"click X Y" at a GUI point, or "click TEXT" on the first enabled button or field showing it.</summary>
        public void Click(string what)
        {
            var xy = what.Split(' ');
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                ClickAt(new Vector2(x, y));
                return;
            }
            var target = GUI.Screen.FirstOrDefault(r => r.Enabled && r.Kind != "label" && r.Text.Contains(what));
            if (target == null) { output.WriteLine("nothing to click: " + what); return; }
            ClickAt(target.Rect.center);
        }

        public void ClickAt(Vector2 point)
        {
            GUI.Queue(new UnityEngine.Event { type = EventType.MouseDown, screenMouse = point, clickCount = 1 });
            GUI.Queue(new UnityEngine.Event { type = EventType.MouseUp, screenMouse = point, clickCount = 1 });
            Frames(2);
        }

        /// <summary>The last Repaint's texts with their rects, then every active sprite's object and place.</summary>
        public void PrintScreen()
        {
            output.WriteLine("--- screen ---");
            GuiRecord last = null;
            foreach (var r in GUI.Screen)
            {
                // A text drawn twice a pixel apart is one text and its drop shadow.
                bool shadow = last != null && last.Kind == r.Kind && last.Text == r.Text
                    && Math.Abs(last.Rect.x - r.Rect.x) <= 1f && Math.Abs(last.Rect.y - r.Rect.y) <= 1f;
                last = r;
                if (shadow) continue;
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1} \"{2}\" @ {3:F0},{4:F0} {5:F0}x{6:F0}",
                    r.Kind, r.Enabled ? "" : " (disabled)", r.Text.Replace("\n", "\\n"), r.Rect.x, r.Rect.y, r.Rect.width, r.Rect.height));
            }
            foreach (var sprite in Engine.Active<SpriteRenderer>())
                if (sprite.enabled && sprite.sprite != null)
                    output.WriteLine(string.Format(CultureInfo.InvariantCulture, "sprite {0} @ {1:F2},{2:F2}",
                        sprite.gameObject.name, sprite.transform.position.x, sprite.transform.position.y));
            output.WriteLine("--- end ---");
        }
    }
}
