// The host program: does BepInEx's and the player's part around the plugin. It loads the plugin through
// the stand-in chainloader, starts the stand-in world and plays a script (one line = one frame).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace LocalCoopHost
{
    /// <summary>
    /// Plays a text script against the world: Play turns each line's tokens into device state and
    /// game actions, then steps the frames. Everything logged or shown goes through Write into
    /// Output and to OnLine subscribers.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Static, so it stays true for later Host instances in the same process, and their Start
        /// skips the chainloader.
        /// </summary>
        public static bool PluginLoaded { get; private set; }
        public readonly StringBuilder Output = new StringBuilder();
        /// <summary>
        /// Buttons pressed by a token with no + or - prefix. Frame releases them right after the
        /// next step, so such a press lasts one frame.
        /// </summary>
        private readonly List<AxisControl> _taps = new List<AxisControl>();
        public Gamepad[] Pads { get; private set; }

        public void Write(string line) { Output.AppendLine(line); OnLine?.Invoke(line); }
        public event Action<string> OnLine;

        /// <summary>Connects the devices, loads the plugin (once per process, before any frame, as BepInEx does) and starts a fresh world.</summary>
        public void Start()
        {
            // Routes the engine's log and every BepInEx log source into Write, so plugin messages
            // appear in Output in order with the script's own lines.
            Engine.Log = Write;
            BepInEx.Logging.Logger.Listeners += Write;
            InputSystem.Reset();
            InputSystem.AddDevice<Keyboard>("Keyboard");
            InputSystem.AddDevice<Mouse>("Mouse");
            Pads = new[] { InputSystem.AddDevice<Gamepad>("Xbox Controller"), InputSystem.AddDevice<Gamepad>("Wireless Controller") };
            if (!PluginLoaded)
            {
                Chainloader.LoadPlugins(typeof(ValheimLocalCoop.SplitScreenPlugin).Assembly);
                PluginLoaded = true;
            }
            GameStart.Start();
        }

        /// <summary>Ends the world and forgets this host's log hooks (the plugin stays loaded).</summary>
        public void Stop()
        {
            GameStart.Quit();
            // One more frame runs while this host's log hook is still attached, so lines written
            // during that frame still reach Output.
            Engine.Step();
            BepInEx.Logging.Logger.Listeners -= Write;
        }

        public void Run(IEnumerable<string> lines) { foreach (var l in lines) Play(l); }
        /// <summary>
        /// Splits only on newline; a leftover carriage return is dropped later, because Play treats
        /// '\r' as a token separator.
        /// </summary>
        public void Run(string script) { Run(script.Split('\n')); }

        /// <summary>Plays one script line: its tokens act in one frame (wait N runs N frames).</summary>
        public void Play(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var tok = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank or comment-only line still advances exactly one frame.
            if (tok.Length == 0) { Frame(); return; }
            // All tokens of a line act before any frame runs, and a later wait replaces an earlier
            // one. For example, "pad0:A wait 3" sets A to 1, then the first of the three frames
            // clears the tap, so A is down for one frame only.
            int frames = 1;
            bool show = false;
            for (int i = 0; i < tok.Length; i++)
            {
                string t = tok[i];
                switch (t)
                {
                    case "wait": frames = int.Parse(tok[++i]); break;
                    case "screen": Screen.SetResolution(int.Parse(tok[i + 1]), int.Parse(tok[i + 2]), true); i += 2; break;
                    case "kill": Kill(int.Parse(tok[++i])); break;
                    case "save": Game.instance?.SavePlayerProfile(false); break;
                    case "quit": GameStart.Quit(); break;
                    case "show": show = true; break;
                    // Any other token is an input token, such as a key name, mouse:, pad0:A or
                    // text:.
                    default: Input(t); break;
                }
            }
            for (int f = 0; f < frames; f++) Frame();
            // Runs after the line's frames, so it reports the state left by the last one.
            if (show) Show();
        }

        private void Frame()
        {
            Engine.Step();
            foreach (var c in _taps) c.Set(0f);
            _taps.Clear();
        }

        /// <summary>
        /// Player 1 comes from GameStart. Any other n returns the first existing player in
        /// s_players that is not player 1, so 2 and 3 give the same player.
        /// </summary>
        public Player Player(int n)
        {
            var p1 = GameStart.Player1;
            return n == 1 ? p1 : global::Player.s_players.FirstOrDefault(p => p && p != p1);
        }

        private void Kill(int n)
        {
            var p = Player(n);
            if (p != null) p.SetHealth(0f);
        }

        private void Input(string t)
        {
            // A + prefix presses and holds, - releases, and no prefix taps for one frame. Scroll,
            // mouse moves and stick values ignore the prefix and keep their value until set again.
            char mode = t[0] == '+' || t[0] == '-' ? t[0] : ' ';
            if (mode != ' ') t = t.Substring(1);
            if (t.StartsWith("text:")) { Keyboard.current.SendText(t.Substring(5)); return; }
            if (t.StartsWith("scroll:")) { Mouse.current.scroll.Set(new Vector2(0, Num(t.Substring(7)))); return; }
            if (t.StartsWith("mouse:"))
            {
                string a = t.Substring(6);
                var m = Mouse.current;
                if (a.Contains(",")) { var p = a.Split(','); m.MoveTo(new Vector2(Num(p[0]), Num(p[1]))); return; }
                Press(a == "left" ? m.leftButton : a == "right" ? m.rightButton : m.middleButton, mode);
                return;
            }
            // For example, pad1:LX=0.5 gives pad index 1 and b "LX=0.5"; eq is 2, so the left
            // stick's x is set to 0.5. Without '=' (pad1:LT), the rest names a button.
            if (t.StartsWith("pad"))
            {
                int colon = t.IndexOf(':');
                var pad = Gamepad.all[int.Parse(t.Substring(3, colon - 3))];
                string b = t.Substring(colon + 1);
                int eq = b.IndexOf('=');
                if (eq > 0)
                {
                    float v = Num(b.Substring(eq + 1));
                    // Any stick name not starting with L means the right stick, and any second
                    // letter other than X means the y axis.
                    var stick = b.StartsWith("L") ? pad.leftStick : pad.rightStick;
                    (b[1] == 'X' ? stick.x : stick.y).Set(v);
                    return;
                }
                Press(PadButton(pad, b), mode);
                return;
            }
            // Key names parse case-insensitively as KeyCode, so space and Space both press
            // KeyCode.Space; an unknown name throws.
            Press(Keyboard.current.Key((KeyCode)Enum.Parse(typeof(KeyCode), t, true)), mode);
        }

        /// <summary>
        /// Invariant culture keeps "0.5" meaning a half under any system locale.
        /// </summary>
        private static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        private static ButtonControl PadButton(Gamepad p, string b)
        {
            switch (b)
            {
                case "A": return p.buttonSouth; case "B": return p.buttonEast; case "X": return p.buttonWest; case "Y": return p.buttonNorth;
                case "LB": return p.leftShoulder; case "RB": return p.rightShoulder; case "LT": return p.leftTrigger; case "RT": return p.rightTrigger;
                case "Start": return p.startButton; case "Back": return p.selectButton; case "L3": return p.leftStickButton; case "R3": return p.rightStickButton;
                case "Up": return p.dpad.up; case "Down": return p.dpad.down; case "Left": return p.dpad.left; case "Right": return p.dpad.right;
            }
            throw new ArgumentException("unknown pad button " + b);
        }

        private void Press(ButtonControl c, char mode)
        {
            // A - prefix writes 0 and a + prefix writes 1; neither joins the taps, so both states
            // last until changed.
            c.Set(mode == '-' ? 0f : 1f);
            if (mode == ' ') _taps.Add(c);
        }

        /// <summary>Prints the screen (cameras, canvases, what each camera drew, the IMGUI, the cursor) and the world.</summary>
        public void Show()
        {
            Write("=== screen " + Screen.width + "x" + Screen.height + " (frame " + Time.frameCount + ") ===");
            foreach (var c in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                Write("camera '" + c.name + "' " + (c.isActiveAndEnabled ? "" : "(disabled) ") + "rect " + c.rect + " aspect " + c.aspect.ToString("F2", CultureInfo.InvariantCulture)
                    + " at " + c.transform.position.ToString("F1") + " target " + (c.targetTexture != null ? c.targetTexture.name + " " + c.targetTexture.width + "x" + c.targetTexture.height : "screen"));
            foreach (var cv in Canvas.Roots())
            {
                Write("canvas '" + cv.name + "' " + cv.renderMode + " order " + cv.sortingOrder + (cv.worldCamera != null ? " camera '" + cv.worldCamera.name + "'" : ""));
                foreach (var t in cv.VisibleTexts()) Write("  text " + t);
                foreach (var i in cv.VisibleImages()) Write("  image " + i);
            }
            // Skips destroyed cameras and cameras that recorded nothing.
            foreach (var kv in Camera.Rendered.Where(k => k.Key && k.Value.Count > 0))
                foreach (var r in kv.Value) Write("camera '" + kv.Key.name + "' drew " + r);
            foreach (var g in GUI.Drawn) Write("imgui " + g);
            Write("cursor " + Cursor.lockState + " visible=" + Cursor.visible);
            Write("=== world ===");
            foreach (var l in GameStart.Describe()) Write(l);
        }
    }
}
