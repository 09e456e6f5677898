/*
 * Runs a BepInEx plugin for local split-screen co-op. Awake binds every setting and applies the
 * assembly's Harmony patch classes. Update then drives a per-frame flow: first device picking,
 * then character picking, then a join, and while two players are joined, a fixed sequence of
 * per-system ticks. LateUpdate reasserts the split layout and mirrors the HUD after the game's own
 * Update work, and OnGUI draws Player 2's overlays plus an optional debug box. Pads reads gamepads
 * from the Unity Input System into per-frame cached snapshots, with button bitmasks and deadzoned
 * sticks, so callers get edge-detected presses.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    /// <summary>
    /// The plugin identity comes from the three constants below; the same Guid also keys the
    /// Harmony instance created in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class SplitScreenPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reused as the Harmony id, so UnpatchSelf in OnDestroy removes exactly the patches
        /// applied under this id.
        /// </summary>
        public const string Guid = "dev.example.valheim.localcoop";
        public const string Name = "Valheim Local Co-op";
        public const string Version = "1.0.16";

        /// <summary>
        /// Assigned in Awake; other classes such as Pads log through it, so it is null if they log
        /// before Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// All config entries are static and bound once in Awake, so other classes read their
        /// .Value directly; they are null before Awake.
        /// </summary>
        internal static ConfigEntry<SplitMode> Mode;
        internal static ConfigEntry<FrameMode> Frame;
        internal static ConfigEntry<HudMode> P1Hud;
        internal static ConfigEntry<P1Device> Player1Device;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<float> LeashDistance;
        internal static ConfigEntry<KeyboardShortcut> RescueKey;
        internal static ConfigEntry<bool> Player2Audio;
        internal static ConfigEntry<int> Player2AreaReduction;
        internal static ConfigEntry<bool> GrassAroundBothPlayers;
        internal static ConfigEntry<WheelMouseMode> WheelMouse;
        internal static ConfigEntry<bool> MouseHelpsP2;
        internal static ConfigEntry<bool> RouteSharedInput;
        internal static ConfigEntry<float> RespawnDelay;
        internal static ConfigEntry<float> CameraDistance;
        internal static ConfigEntry<bool> InvertStickY;
        internal static ConfigEntry<bool> InvertLookY;
        internal static ConfigEntry<int> Pad1Index;
        internal static ConfigEntry<int> Pad2Index;
        internal static ConfigEntry<KeyboardShortcut> DebugKey;
        internal static ConfigEntry<bool> AskForDevices;
        internal static ConfigEntry<P2HudMode> Player2Hud;
        internal static ConfigEntry<float> InventoryScale;
        internal static ConfigEntry<bool> SeparateInventories;
        internal static ConfigEntry<bool> AskForCharacter;
        internal static ConfigEntry<string> LastP2Character;
        internal static ConfigEntry<KeyboardShortcut> AppearanceKey;
        internal static ConfigEntry<float> ExtraGrassDistance;
        internal static ConfigEntry<bool> PerPlayerNameplates;
        internal static ConfigEntry<bool> WorldAroundBothPlayers;

        /// <summary>
        /// Created in Awake and used twice: for the startup patch loop and for the on-demand spy
        /// patch.
        /// </summary>
        private Harmony _harmony;
        private bool _showDebug;
        /// <summary>
        /// Makes sure ZInput_Spy is patched at most once per plugin lifetime, however often F9 is
        /// pressed.
        /// </summary>
        private bool _spyPatched;

        private void Awake()
        {
            Log = Logger;

            // With BepInEx, the section/key pair identifies the stored value, so renaming a key
            // makes that setting start again from its default.
            Mode = Config.Bind("Layout", "SplitMode", SplitMode.SideBySide, "Viewport arrangement.");
            Frame = Config.Bind("Layout", "FrameMode", FrameMode.GameFramebuffer,
                "GameFramebuffer: reuse the game's own framebuffer (recommended for Valheim 1.0). " +
                "ScreenRect: Camera.rect fallback.");
            P1Hud = Config.Bind("Layout", "Player1Hud", HudMode.FitToViewport,
                "FitToViewport: squeeze P1's real HUD into its half. " +
                "LeaveFullScreen: leave it untouched.");
            Player2Hud = Config.Bind("Layout", "Player2Hud", P2HudMode.Mirror,
                "Mirror (experimental): the game's real HUD is drawn twice per frame, once per player. " +
                "Simple: a small HUD drawn by this plugin for P2 (use if Mirror misbehaves).");
            InventoryScale = Config.Bind("Layout", "InventoryScale", 0.8f,
                "Scale of the inventory window while split (it is placed in the half of the player who opened it).");
            SeparateInventories = Config.Bind("Layout", "SeparateInventories", true,
                "true: Player 2 gets their own copy of the real inventory window (both can be open at once). " +
                "false: one shared window + a simple backpack window for the other player.");
            AskForCharacter = Config.Bind("Characters", "AskForCharacter", true,
                "After choosing devices, Player 2 picks an existing character, makes a new one, or plays as a guest.");
            LastP2Character = Config.Bind("Characters", "LastPlayer2Character", "", "Remembered automatically.");
            AppearanceKey = Config.Bind("Characters", "AppearanceKey", new KeyboardShortcut(KeyCode.F8),
                "Opens the appearance panel (body, hair, beard, colours, name, costume). Use the mouse.");
            ExtraGrassDistance = Config.Bind("World", "ExtraGrassDistance", 50f,
                "How far (meters) the grass radius may grow so grass also covers Player 2. " +
                "0 = off. Higher costs FPS.");
            WorldAroundBothPlayers = Config.Bind("World", "WorldAroundBothPlayers", true,
                "Load objects, zones and creature AI around Player 2 as well as Player 1.");
            PerPlayerNameplates = Config.Bind("Layout", "PerPlayerNameplates", true,
                "Give Player 2 their own enemy/player name plates (a copy of the game's name-plate overlay).");
            Player1Device = Config.Bind("Input", "Player1Device", P1Device.KeyboardMouse,
                "KeyboardMouse: P1 ignores pads. Gamepad0: P1 uses a gamepad.");
            ToggleKey = Config.Bind("Input", "JoinLeaveKey", new KeyboardShortcut(KeyCode.F10), "Join/leave key.");
            InvertStickY = Config.Bind("Input", "InvertStickY", true, "Only for the legacy single-axis stick methods. Flip if P2 moves inverted.");
            InvertLookY = Config.Bind("Input", "InvertLookY", false, "Flip P2's vertical look if it feels inverted.");
            Pad1Index = Config.Bind("Input", "Player1PadIndex", 0, "Gamepad index (0-3) used by P1 when P1Device = Gamepad0.");
            Pad2Index = Config.Bind("Input", "Player2PadIndex", 1, "Gamepad index (0-3) used by P2. If fewer pads are connected, the last connected pad is used.");
            LeashDistance = Config.Bind("Co-op", "TetherDistance", 200f,
                "Meters. Beyond this, Player 2 vanishes in a puff of smoke and reappears next to Player 1. 0 = off (not recommended).");
            RescueKey = Config.Bind("Co-op", "RescueKey", new KeyboardShortcut(KeyCode.F6),
                "Pull Player 2 next to Player 1 and repair Player 1's view (black screen etc.).");
            Player2Audio = Config.Bind("Audio", "Player2Sounds", true,
                "Each player hears the action sounds nearest to them (footsteps, combat, cooking, bows ...) from their own point of view, in 3D. " +
                "Music and ambience are shared.");
            Player2AreaReduction = Config.Bind("World", "Player2AreaReduction", 0,
                "Load a smaller area around Player 2 (in zones) to save performance when far apart. 0 = same as Player 1.");
            RouteSharedInput = Config.Bind("Input", "RouteSharedInput", true,
                "Game code that doesn't belong to either player (menu buttons, build-menu tabs and close buttons ...) only hears ONE controller: " +
                "the build menu's owner while it is open, otherwise Player 1. Turn off only if some menu stops reacting to Player 1's controller.");
            MouseHelpsP2 = Config.Bind("Input", "MouseCanHelpPlayer2", true,
                "The mouse belongs to Player 1, but can also drag and sort items in Player 2's open inventory. " +
                "Also switchable on the F10 setup screen and in the F8 panel.");
            WheelMouse = Config.Bind("Input", "WheelMouseMode", WheelMouseMode.PointerFix,
                "How the keyboard player's mouse drives the radial wheels (G / T). " +
                "PointerFix: re-centre the mouse on that player's half. " +
                "Off: the game's own handling. VirtualStick: turn mouse movement into a stick, like a controller.");
            GrassAroundBothPlayers = Config.Bind("World", "GrassAroundBothPlayers", true,
                "Give Player 2 their own normal-radius grass when far from Player 1 (instead of one huge grass circle).");
            RespawnDelay = Config.Bind("Co-op", "RespawnDelay", 10f, "Seconds before P2 respawns near P1.");
            CameraDistance = Config.Bind("Camera", "P2CameraDistance", 3.5f, "Third-person distance for P2.");
            AskForDevices = Config.Bind("Input", "AskForDevices", true,
                "true: F10 opens a setup screen where each player presses a key/button on the device they want (like Project Zomboid). " +
                "false: use Player1Device / pad indices below without asking.");
            DebugKey = Config.Bind("Debug", "DebugKey", new KeyboardShortcut(KeyCode.F9),
                "Toggles the debug overlay and dumps diagnostics + a spy on ZInput calls to the log.");

            // Each type in this assembly marked [HarmonyPatch] is patched on its own, so one
            // failing class is logged and the rest still apply.
            _harmony = new Harmony(Guid);
            foreach (var t in typeof(SplitScreenPlugin).Assembly.GetTypes())
            {
                // The input spy is left out here and is patched only on the first F9 press in
                // Update.
                if (t == typeof(ZInput_Spy)) continue; // activated on demand
                // Classes without [HarmonyPatch] (UiContext, BuildUiContext) patch themselves at runtime.
                if (!t.IsDefined(typeof(HarmonyPatch), false)) continue;
                // A failing patch is caught here so that it cannot abort Awake; the load message
                // below is still logged.
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogError("Patch class failed: " + t.Name + " -> " + e.Message); }
            }
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            // Null-conditional in case Awake never created the instance; this also removes the spy
            // patch if F9 applied it.
            _harmony?.UnpatchSelf();
        }

        // ---------------- main loop ----------------

        private void Update()
        {
            // These calls come before the world check further down, so they still run on frames
            // that return early outside a world.
            LocalPlayerManager.TrackPrimary();
            InvClone.TickRestore();
            NameplateCopy.Ui.TickRestore();
            GrassCopy.TickRestore();
            RadialCopy.TickRestore();

            // F9 debug — also toggles the ZInput spy
            if (DebugKey.Value.IsDown())
            {
                // Each press flips the overlay; the spy patch is applied lazily the first time the
                // overlay turns on.
                _showDebug = !_showDebug;
                if (_showDebug && !_spyPatched)
                {
                    // The flag is set before Patch is attempted, so a patch that throws is logged
                    // once and never retried on later presses.
                    _spyPatched = true;
                    try { _harmony.CreateClassProcessor(typeof(ZInput_Spy)).Patch(); }
                    catch (Exception e) { Log.LogError("Input spy failed (continuing without it): " + e.Message); }
                }
                // SpyOn mirrors the overlay flag, while the Harmony patch itself stays applied
                // once it has been made.
                Diagnostics.SpyOn = _showDebug;
                if (_showDebug)
                {
                    Diagnostics.Dump();
                    // The split check is forced only when a second player is present.
                    if (LocalPlayerManager.Joined) SplitCheck.Run(always: true);
                }
            }

            // Outside a running world, any device selection still in progress is cancelled, the
            // second player is removed and the setup panel and banner are hidden. Nothing below
            // this point runs until both singletons exist again.
            if (Game.instance == null || ZNetScene.instance == null)
            {
                // Cancel and Leave run on every frame spent outside a world; Leave is guarded by
                // Joined so it only fires once.
                DevicePicker.Cancel();
                if (LocalPlayerManager.Joined) LocalPlayerManager.Leave();
                SetupUi.Update();
                return;
            }

            // Read once per frame, so a single press is consumed by only one branch of the chain
            // below; pressing F10 while the device picker is open cancels it and does not also
            // start a new join in that frame.
            bool joinKey = ToggleKey.Value.IsDown();
            // May be null, for example before the local player spawns; the branches below cancel
            // or refuse to join in that case.
            var p1 = LocalPlayerManager.Players[0];

            SetupUi.Update();
            VMenus.Update();

            // A small state machine in which exactly one branch runs per frame: device picker,
            // then character picker, then idle (may start a join), then joined (may leave).
            if (DevicePicker.Active)
            {
                // Once Poll reports the picker finished, the flow moves on to AfterDevices.
                if (joinKey || p1 == null) DevicePicker.Cancel();
                else if (DevicePicker.Poll()) AfterDevices(p1);
            }
            else if (CharacterPicker.Active)
            {
                // Join happens only after the character picker completes, so the chosen character
                // is already pending when Player 2 appears.
                if (joinKey || p1 == null) CharacterPicker.Cancel();
                else if (CharacterPicker.Poll()) LocalPlayerManager.Join(p1);
            }
            else if (!LocalPlayerManager.Joined)
            {
                // The legacy path, used only when AskForDevices is off: a START edge on Player 2's
                // resolved pad also joins, and because Down is edge-based, holding START triggers
                // it once.
                bool legacy = !AskForDevices.Value && Pads.Down(Pads.Resolve(Pad2Index.Value), Pads.START);
                if (p1 != null && (joinKey || legacy))
                {
                    // With asking off, the default device mapping is applied before AfterDevices,
                    // so Join sees the configured pads.
                    if (AskForDevices.Value) DevicePicker.Begin();
                    else { DeviceMap.ApplyDefaults(); AfterDevices(p1); }
                }
            }
            else if (joinKey) LocalPlayerManager.Leave();

            // Runs every in-world frame, joined or not.
            AppearanceUi.Update();

            // The per-player systems tick only while joined, in this order; when not joined, the
            // audio proxy is cleared every frame instead.
            if (LocalPlayerManager.Joined)
            {
                if (RescueKey.Value.IsDown()) Rescue.Run();
                Rescue.Watchdog();
                SplitCheck.Tick();
                MouseUse.Tick();
                MenuNav.Tick();
                P2Build.Tick();
                // Guarded separately because Player 1 can be missing even while Player 2 is still
                // joined.
                if (p1 != null) LocalPlayerManager.Tick(p1);
                SplitLayout.Tick();
                GameBindings.PollAll();
                Backpack.UpdateInput();
                DragPanels.Update();
                WorldPriority.Tick();
                RadialCopy.TrackOwnerFromInput();   // which half owns the centre when ZInput sees nobody
                WheelMouseState.Tick();
                Diagnostics.WheelProbe();           // record which redirect paths actually fire
                AudioProxy.Tick();
            }
            else AudioProxy.Clear();
        }

        /// <summary>
        /// After the input allocation: optionally let P2 pick a character first, so their
        /// appearance is already in place when they join.
        /// </summary>
        private void AfterDevices(Player p1)
        {
            // Either starts the character picker, with Join then happening later from Update, or
            // clears the pending slot and joins straight away.
            if (AskForCharacter.Value) CharacterPicker.Begin();
            else { CharacterSlot.SetPending(null, null); LocalPlayerManager.Join(p1); }
        }

        private void LateUpdate()
        {
            // Costume ticks whether or not Player 2 is joined.
            Costume.Tick();
            if (LocalPlayerManager.Joined)
            {
                // LateUpdate runs after every script's Update, so the layout is reasserted after
                // anything that changed cameras or rects this frame.
                SplitLayout.Reassert();
                HudMirror.Render();
            }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame (layout and repaint events), so the overlay
        /// text is rebuilt on each call.
        /// </summary>
        private void OnGUI()
        {
            // The three draw calls run before the debug check, so they are drawn even with the
            // overlay off.
            P2Hud.Draw();
            Backpack.Draw();
            P2Build.Draw();
            if (!_showDebug) return;
            // cheap overlay; safe to redraw every frame while debugging
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("SPLITSCREEN DEBUG v" + Version + "  (F9 hides)");
            sb.AppendLine("Joined=" + LocalPlayerManager.Joined + "  ActiveSlot=" + LocalPlayerManager.ActiveSlot +
                          "  ctxDepth=" + LocalPlayerManager.Depth + "  (should be 0 / 0 here)");
            sb.AppendLine("Gamepads seen by Input System: " + Pads.Count);
            // Shows at least one row and at most four: with 0 pads only pad0 is listed (as "-"),
            // and with 6 pads only pads 0–3 are listed.
            for (int i = 0; i < Mathf.Max(1, Mathf.Min(Pads.Count, 4)); i++)
            {
                var s = Pads.Cur(i);
                // Buttons is printed as a hex bitmask using the Pads bit constants; for example, A
                // plus START shows as 1010.
                sb.AppendLine("pad" + i + ": " + (s.Connected ? "CONNECTED" : "-") +
                              "  btn=" + s.Buttons.ToString("X") +
                              "  L=(" + s.LX.ToString("F2") + "," + s.LY.ToString("F2") + ")" +
                              "  R=(" + s.RX.ToString("F2") + "," + s.RY.ToString("F2") + ")");
            }
            var p1 = LocalPlayerManager.Players[0];
            var p2 = LocalPlayerManager.Players[1];
            sb.AppendLine("P1: " + (p1 != null ? p1.transform.position.ToString("F1") : "none") +
                          "   P2: " + (p2 != null ? p2.transform.position.ToString("F1") : "none"));
            sb.AppendLine("Cursor: lock=" + Cursor.lockState + " visible=" + Cursor.visible);
            sb.AppendLine("Frame=" + Frame.Value + "  P1Hud=" + P1Hud.Value + "  " + SplitLayout.Describe());
            sb.AppendLine("Devices: P1=" + DeviceMap.Label(0) + "   P2=" + DeviceMap.Label(1) + "   Ask=" + AskForDevices.Value);
            // A fixed 760×220 box at the top-left; longer text is clipped by the rect.
            var r = new Rect(10f, 10f, 760f, 220f);
            GUI.Box(r, GUIContent.none);
            GUI.Label(r, sb.ToString());
        }
    }

    /// <summary>
    /// Gamepad access that survives the input system being the new UnityEngine.InputSystem.
    /// </summary>
    internal static class Pads
    {
        /// <summary>
        /// One bit per button in a ushort; bits 10 and 11 are unused, so face buttons start at bit
        /// 12.
        /// </summary>
        public const ushort UP = 1 << 0, DOWN = 1 << 1, LEFT = 1 << 2, RIGHT = 1 << 3;
        public const ushort START = 1 << 4, BACK = 1 << 5, L3 = 1 << 6, R3 = 1 << 7;
        public const ushort LB = 1 << 8, RB = 1 << 9;
        public const ushort A = 1 << 12, B = 1 << 13, X = 1 << 14, Y = 1 << 15;

        /// <summary>
        /// A value type holding one pad's state for one frame; a default instance means
        /// disconnected, with all inputs zero.
        /// </summary>
        public struct Snapshot
        {
            public bool Connected;
            public ushort Buttons;
            public float LX, LY, RX, RY, LT, RT;
            /// <summary>
            /// True if any bit of the mask is set, so a combined mask matches when any of its
            /// buttons is held, not only when all are held.
            /// </summary>
            public bool Has(ushort mask) { return (Buttons & mask) != 0; }
        }

        /// <summary>
        /// Eight fixed slots; every index passed to Cur or Prev is clamped into 0–7.
        /// </summary>
        private static readonly Snapshot[] _cur = new Snapshot[8];
        private static readonly Snapshot[] _prev = new Snapshot[8];
        /// <summary>
        /// Starts at -1 so the very first read on any frame triggers a refresh.
        /// </summary>
        private static int _frame = -1;

        public static int Count
        {
            // Returns 0 if the Input System access throws, which Resolve then treats as having no
            // pads.
            get { try { return UnityEngine.InputSystem.Gamepad.all.Count; } catch { return 0; } }
        }

        public static int DeviceIdAt(int i)
        {
            try
            {
                var all = UnityEngine.InputSystem.Gamepad.all;
                // Returns -1 both for an index out of range and for any exception.
                return (i < 0 || i >= all.Count) ? -1 : all[i].deviceId;
            }
            catch { return -1; }
        }

        /// <summary>Index in Gamepad.all of the pad with this deviceId, or -1.</summary>
        public static int IndexOfDevice(int id)
        {
            try
            {
                var all = UnityEngine.InputSystem.Gamepad.all;
                // Only the first eight pads are searched, matching the snapshot slots.
                for (int i = 0; i < all.Count && i < 8; i++)
                    if (all[i] != null && all[i].deviceId == id) return i;
            }
            catch { }
            return -1;
        }

        public static string NameAt(int i)
        {
            try
            {
                var all = UnityEngine.InputSystem.Gamepad.all;
                if (i < 0 || i >= all.Count) return "Gamepad";
                string nm = string.IsNullOrEmpty(all[i].displayName) ? "Gamepad" : all[i].displayName;
                // Numbered from 1 for display, so index 0 becomes "<name> #1".
                return nm + " #" + (i + 1);
            }
            catch { return "Gamepad"; }
        }

        /// <summary>
        /// Clamps a configured index into the connected range; for example, with one pad connected
        /// and idx 1, it returns 0 (the last connected pad), and with none connected it returns 0.
        /// </summary>
        public static int Resolve(int idx)
        {
            int n = Count;
            if (n <= 0) return 0;
            return Mathf.Clamp(idx, 0, Mathf.Min(n, 8) - 1);
        }

        /// <summary>
        /// Cur and Prev refresh lazily, so the first caller in a frame pays for reading all eight
        /// pads.
        /// </summary>
        public static Snapshot Cur(int i)
        {
            Refresh();
            return _cur[Mathf.Clamp(i, 0, 7)];
        }

        public static Snapshot Prev(int i)
        {
            Refresh();
            return _prev[Mathf.Clamp(i, 0, 7)];
        }

        /// <summary>
        /// A rising edge: held now but not in the previous snapshot, so the result stays true for
        /// every call within the same frame.
        /// </summary>
        public static bool Down(int i, ushort mask)
        {
            var c = Cur(i);
            var p = Prev(i);
            return c.Has(mask) && !p.Has(mask);
        }

        /// <summary>
        /// Shifts current into previous once per frame; if no Pads call happens on some frame,
        /// _prev holds the snapshot from the last frame that did read.
        /// </summary>
        private static void Refresh()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            for (int i = 0; i < 8; i++)
            {
                // Copied before reading, because Down compares the two arrays slot by slot.
                _prev[i] = _cur[i];
                _cur[i] = Read(i);
            }
        }

        private static Snapshot Read(int i)
        {
            var s = new Snapshot();
            try
            {
                var all = UnityEngine.InputSystem.Gamepad.all;
                // Slots beyond the connected pads keep the default snapshot, which reads as
                // disconnected.
                if (i >= all.Count) return s;
                var g = all[i];
                if (g == null) return s;
                s.Connected = true;

                ushort b = 0;
                if (g.buttonSouth.isPressed) b |= A;
                if (g.buttonEast.isPressed) b |= B;
                if (g.buttonWest.isPressed) b |= X;
                if (g.buttonNorth.isPressed) b |= Y;
                if (g.leftShoulder.isPressed) b |= LB;
                if (g.rightShoulder.isPressed) b |= RB;
                if (g.leftStickButton.isPressed) b |= L3;
                if (g.rightStickButton.isPressed) b |= R3;
                if (g.startButton.isPressed) b |= START;
                if (g.selectButton.isPressed) b |= BACK;
                if (g.dpad.up.isPressed) b |= UP;
                if (g.dpad.down.isPressed) b |= DOWN;
                if (g.dpad.left.isPressed) b |= LEFT;
                if (g.dpad.right.isPressed) b |= RIGHT;
                s.Buttons = b;

                // Both sticks get the same 0.15 radial deadzone, while the triggers below are
                // passed through raw.
                Vector2 ls = Deadzone(g.leftStick.ReadValue(), 0.15f);
                Vector2 rs = Deadzone(g.rightStick.ReadValue(), 0.15f);
                s.LX = ls.x; s.LY = ls.y; s.RX = rs.x; s.RY = rs.y;
                s.LT = g.leftTrigger.ReadValue();
                s.RT = g.rightTrigger.ReadValue();
            }
            catch (Exception e)
            {
                // Throttled so that the warning is logged only on frames where the count is a
                // multiple of 600, instead of on every failing frame.
                if (_frame % 600 == 0) SplitScreenPlugin.Log.LogWarning("Gamepad read failed: " + e.Message);
            }
            return s;
        }

        /// <summary>
        /// A radial deadzone with rescaling: magnitudes below dz become zero, and the rest are
        /// remapped from dz–1 to 0–1 while keeping direction; for example, a magnitude of 0.575
        /// gives (0.575−0.15)/0.85 = 0.5, and anything above 1 is capped at 1.
        /// </summary>
        private static Vector2 Deadzone(Vector2 v, float dz)
        {
            float m = v.magnitude;
            if (m < dz) return Vector2.zero;
            // m is at least dz here, so the division cannot be by zero for a positive dz.
            return v * (Mathf.Min(1f, (m - dz) / (1f - dz)) / m);
        }
    }
}
