/*
 * Routes each local co-op slot's input through Harmony prefixes on ZInput. Button, timer, axis,
 * stick and mouse-delta queries go to InputRouter, which answers from the acting slot's own device
 * (LocalPlayerManager.ActiveSlot mapped by DeviceMap) or lets the game's method run. A prefix that
 * returns false keeps the value it wrote into the result and skips the game's method; one that
 * returns true falls through to it. Routing applies only while a partner has joined, Bypass is
 * zero and LocalPlayerManager.Depth is above zero, though the wheel-mouse and keyboard-block rules
 * act regardless. When Depth is zero, a postfix on named-button reads instead vetoes inputs held
 * only on the menu owner's partner pad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    /// <summary>
    /// Per-slot device routing behind API-level ZInput hooks. A slot without a usable device
    /// reads as released.
    /// </summary>
    internal static class InputRouter
    {
        // Set above zero to skip routing.
        public static int Bypass;

        // Gamepad button bits as read by Pads.Snapshot.Has.
        const int DpadUp = Pads.UP, DpadDown = Pads.DOWN, DpadLeft = Pads.LEFT, DpadRight = Pads.RIGHT,
            StartBtn = Pads.START, BackBtn = Pads.BACK, LeftThumb = Pads.L3, RightThumb = Pads.R3,
            LeftShoulder = Pads.LB, RightShoulder = Pads.RB, BtnA = Pads.A, BtnB = Pads.B, BtnX = Pads.X, BtnY = Pads.Y;

        /// <summary>
        /// Hold state for one button on one slot. Start is when the hold began and is negative
        /// while released. LastPress starts far in the past, so the last-pressed timer reads large
        /// before any press. ReleaseFrame starts before frame 0, so no release looks recent at
        /// startup. LastDur keeps the last measured hold length.
        /// </summary>
        class HoldTrack { public float Start = -1f, LastPress = -1000f, LastDur; public int ReleaseFrame = -10; }
        /// <summary>
        /// One button-name-to-hold map per slot, indexed by slot 0 and 1; entries are created on
        /// the first timer query for a button and are never removed.
        /// </summary>
        static readonly Dictionary<string, HoldTrack>[] _holds = { new Dictionary<string, HoldTrack>(), new Dictionary<string, HoldTrack>() };

        /// <summary>
        /// True when per-slot routing is in effect: a partner has joined, Bypass is not set, and
        /// Depth is above zero.
        /// </summary>
        static bool Applies()
        {
            if (!LocalPlayerManager.Joined || Bypass > 0) return false;
            return LocalPlayerManager.Depth > 0;
        }

        /// <summary>
        /// Harmony postfix partner of OverrideBool, so it sees whichever value the game or the
        /// prefix produced; it can only turn a true into false, never the reverse.
        /// </summary>
        public static void Veto(string method, string button, ref bool result)
        {
            // Outside a submenu, an input held on the other slot's pad is vetoed for the menu owner
            // unless the owner's own device holds it too.
            if (!result || button == null || Bypass > 0) return;
            // Acts only where Applies is false because Depth is zero, and only while a second
            // player is present.
            if (!LocalPlayerManager.Joined || LocalPlayerManager.Depth > 0 || LocalPlayerManager.Players[1] == null) return;
            if (!SplitScreenPlugin.RouteSharedInput.Value) return;
            if (DevicePicker.Active) return;
            if (CharacterPicker.Active) return;

            // MenuNav.Owner is taken as slot 0 or 1, so other is the partner slot.
            int owner = MenuNav.Owner;
            int other = 1 - owner;
            if (DeviceMap.IsKbm(other)) return; // slot on KB/M: this device holds nothing
            int padO = DeviceMap.PadIndex(other);
            // Nothing to veto unless the partner's pad can be queried and does hold this input.
            if (padO < 0 || !GameBindings.TryQuery(method, button, padO, out bool otherHeld) || !otherHeld) return;
            // A keyboard owner cannot be holding a Joy-named input, so such a true must come from
            // the partner pad; keyboard-named inputs are left alone.
            if (DeviceMap.IsKbm(owner))
            {
                if (button.StartsWith("Joy", StringComparison.OrdinalIgnoreCase)) result = false;
                return;
            }
            int padA = DeviceMap.PadIndex(owner);
            // If the owner's pad cannot be queried the result stands; only a confirmed release on
            // the owner's pad vetoes.
            if (padA >= 0 && GameBindings.TryQuery(method, button, padA, out bool ownerHeld) && !ownerHeld)
                result = false;
        }
        static int CurrentSlot() => LocalPlayerManager.ActiveSlot;

        // Resolve a logical input name to current controller-state presence. Unknown names return false.
        static bool Pressed(Pads.Snapshot s, string logical)
        {
            // Analog threshold, compared strictly: a trigger at 0.6 counts as pressed, while a
            // stick at 0.4 or exactly 0.5 does not.
            const float T = 0.5f;
            // Matching is case-insensitive, so "Jump", "JUMP" and "jump" all reach the same case.
            switch (logical.ToLowerInvariant())
            {
                // zinput logical names
                case "jump": return s.Has(BtnA);
                case "dodge": return s.Has(BtnB);
                case "use": return s.Has(BtnX);
                case "inventory": return s.Has(BtnY);
                case "attack": return s.RT > T;
                case "secondaryattack": return s.Has(RightShoulder);
                case "block": return s.LT > T;
                case "altplace": return s.Has(LeftShoulder);
                case "run": return s.Has(LeftThumb);
                case "crouch": return s.Has(RightThumb);
                case "map": return s.Has(BackBtn);
                case "hotbarleft": return s.Has(DpadLeft);
                case "hotbarright": return s.Has(DpadRight);

                // button / axis names with the "Joy" prefix stripped
                case "buttona": return s.Has(BtnA);
                case "buttonb": return s.Has(BtnB);
                case "buttonx": return s.Has(BtnX);
                case "buttony": return s.Has(BtnY);
                case "lbumper": return s.Has(LeftShoulder);
                case "rbumper": return s.Has(RightShoulder);
                case "ltrigger": return s.LT > T;
                case "rtrigger": return s.RT > T;
                case "back": return s.Has(BackBtn);
                case "start": return s.Has(StartBtn);
                case "lstick": return s.Has(LeftThumb);
                case "rstick": return s.Has(RightThumb);
                case "dpadup": return s.Has(DpadUp);
                case "dpaddown": return s.Has(DpadDown);
                case "dpadleft": return s.Has(DpadLeft);
                case "dpadright": return s.Has(DpadRight);
                case "lstickleft": return s.LX < -T;
                case "lstickright": return s.LX > T;
                case "lstickup": return s.LY > T;
                case "lstickdown": return s.LY < -T;
                case "rstickleft": return s.RX < -T;
                case "rstickright": return s.RX > T;
                case "rstickup": return s.RY > T;
                case "rstickdown": return s.RY < -T;
                default: return false;
            }
        }

        /// <summary>
        /// Harmony prefix for bool ZInput queries; returning false tells Harmony that result
        /// already holds the answer. The checks run in a fixed order and the first one that decides
        /// wins, so moving one changes precedence; for example a UI block beats the drag and
        /// other-window rules below it.
        /// </summary>
        public static bool OverrideBool(string method, string button, ref bool result)
        {
            // Wheel-mouse mode presents itself as a gamepad.
            if (WheelMouseState.On)
            {
                // These rules come before Applies, so they hold even with no partner joined.
                if (method == "IsGamepadActive" || method == "IsExclusiveGamepadActive") { result = true; return false; }
                if (method == "IsMouseActive" || method == "IsGamepadMouseActive") { result = false; return false; }
            }
            // While the keyboard is blocked, every non-gamepad button reads released.
            if (UiInput.BlockKeyboard && button != null &&
                !button.StartsWith("Joy", StringComparison.OrdinalIgnoreCase))
            {
                // Also runs before Applies, so keyboard buttons read released in single-player
                // too; Joy-named buttons pass on to the routing below.
                result = false;
                return false;
            }
            // Outside routing the game's own answer is used, and the Veto postfix may still adjust
            // it.
            if (!Applies()) return true;
            int slot = CurrentSlot();
            bool kbm = DeviceMap.IsKbm(slot);

            // UI block: suppress every button read for the acting slot.
            if (button != null && UiInput.Blocks(slot)) { result = false; return false; }

            // While the mouse owns a drag, the pad's confirm buttons read released.
            if (button != null && !kbm && MouseUse.MouseOwnsDrag(slot))
            {
                // Only these three Joy names are suppressed; other pad buttons still route
                // normally.
                if (button == "JoyButtonA" || button == "JoyButtonX" || button == "JoyButtonY")
                { result = false; return false; }
            }
            // A pointer over another window vetoes this slot's Attack/Block reads.
            if (button != null && kbm && MouseUse.OverOtherWindow(slot) &&
                (button == "Attack" || button == "SecondaryAttack" || button == "Block"))
            { result = false; return false; }

            // Mode queries report the acting slot's device type instead of the game's global
            // answer.
            if (method == "IsGamepadActive" || method == "IsExclusiveGamepadActive") { result = !kbm; return false; }
            if (method == "IsMouseActive") { result = kbm; return false; }
            if (method == "IsGamepadMouseActive") { result = false; return false; }
            // From here on a button name is needed; a mode query not matched above goes to the
            // game.
            if (button == null) return true;

            bool isJoyName = button.StartsWith("Joy", StringComparison.OrdinalIgnoreCase);
            // Keyboard-named buttons on a KB/M slot fall through to the game's own keyboard
            // reading.
            if (kbm)
            {
                // Keyboard slot: gamepad display names are not keyboard bindings; never route them.
                if (isJoyName) { result = false; return false; }
                return true;
            }
            int pad = DeviceMap.PadIndex(slot);
            // A pad slot with no mapped pad reads released.
            if (pad < 0) { result = false; return false; }

            // Per-device binding answer first; the controller-state fallback emulates the edges.
            if (GameBindings.TryQuery(method, button, pad, out bool gameHeld)) { result = gameHeld; return false; }

            // Strips the three-letter "Joy" prefix: "JoyButtonA" becomes "ButtonA", which Pressed
            // matches as "buttona"; other names such as "Jump" pass through unchanged.
            string logical = isJoyName ? button.Substring(3) : button;
            bool cur = Pressed(Pads.Cur(pad), logical);
            bool prev = Pressed(Pads.Prev(pad), logical);
            // Edges come from this frame's snapshot against the previous one: held now but not
            // before is a down, released now but held before is an up; any other method name reads
            // the plain held state.
            if (method == "GetButtonDown") result = cur && !prev;
            else if (method == "GetButtonUp") result = !cur && prev;
            else result = cur;
            return false;
        }

        // GetButton*Timer replicas from the routed device.
        public static bool OverrideTimer(string method, string button, ref float result)
        {
            // Harmony prefix for the GetButton*Timer float queries; it measures holds itself from
            // the per-pad binding answer instead of calling the game's timer.
            if (!Applies() || button == null) return true;
            int slot = CurrentSlot();
            bool isJoy = button.StartsWith("Joy", StringComparison.OrdinalIgnoreCase);
            // On a KB/M slot, Joy timers read zero and keyboard timers come from the game.
            if (DeviceMap.IsKbm(slot)) { if (isJoy) { result = 0f; return false; } return true; }
            int pad = DeviceMap.PadIndex(slot);
            // A pad slot times only Joy-named buttons; keyboard names read zero there.
            if (pad < 0 || !isJoy) { result = 0f; return false; }
            // A failed binding query counts as released, which ends any hold in progress.
            if (!GameBindings.TryQuery("GetButton", button, pad, out bool predHeld)) predHeld = false;
            if (!_holds[slot].TryGetValue(button, out var h)) { h = new HoldTrack(); _holds[slot][button] = h; }
            float now = Time.time;
            if (predHeld)
            {
                // Start and LastPress are set once on the rising edge; after that LastDur grows
                // with each call while the button is held.
                if (h.Start < 0) { h.Start = now; h.LastPress = now; }
                h.LastDur = now - h.Start;
            }
            else if (h.Start >= 0)
            {
                // On release the duration is kept and the frame is noted; the clock advances only
                // when queried, so LastDur is the length seen at the last held call.
                h.Start = -1f; h.ReleaseFrame = Time.frameCount;
            }
            // Example: held from time 10 and queried at 12.5 gives LastDur 2.5. If released at
            // frame F, a pressed-timer query on frame F or F+1 still returns 2.5, and from F+2 on
            // returns 0. GetButtonLastPressedTimer returns the seconds since the last rising edge,
            // held or not.
            result = method == "GetButtonLastPressedTimer" ? now - h.LastPress
                : (predHeld ? h.LastDur : ((Time.frameCount - h.ReleaseFrame <= 1) ? h.LastDur : 0f));
            return false;
        }

        public static bool OverrideFloat(string method, ref float result)
        {
            if (!Applies()) return true;
            int slot = CurrentSlot();
            int pad = DeviceMap.PadIndex(slot);
            // The zero is written before the method name is checked, so on a KB/M, unmapped or
            // UI-blocked slot every patched GetJoy float reads 0, including names the switch below
            // does not know.
            if (DeviceMap.IsKbm(slot) || pad < 0 || UiInput.Blocks(slot)) { result = 0f; return false; }
            var s = Pads.Cur(pad);
            // The setting flips both stick Y axes; with it on, a left stick pushed up at LY 0.8
            // reads -0.8.
            float inv = SplitScreenPlugin.InvertStickY.Value ? -1f : 1f;
            switch (method)
            {
                case "GetJoyLeftStickX": result = s.LX; break;
                case "GetJoyLeftStickY": result = inv * s.LY; break;
                case "GetJoyRightStickX": result = s.RX; break;
                case "GetJoyRightStickY": result = inv * s.RY; break;
                case "GetJoyLTrigger": result = s.LT; break;
                case "GetJoyRTrigger": result = s.RT; break;
                // Other GetJoy float methods on a usable pad go to the game.
                default: return true;
            }
            return false;
        }

        public static bool OverrideVector2(string method, ref Vector2 result)
        {
            // Wheel-mouse mode: the stick readers serve the wheel-derived vector.
            if (WheelMouseState.On && (method == "GetJoyLeftStick" || method == "GetJoyRightStick"))
            {
                // Both sticks return the same wheel vector; this is checked ahead of Applies, so
                // it holds with no partner joined.
                result = WheelMouseState.Stick;
                return false;
            }
            if (!Applies()) return true;
            int slot = CurrentSlot();
            int pad = DeviceMap.PadIndex(slot);
            if (DeviceMap.IsKbm(slot) || pad < 0 || UiInput.Blocks(slot)) { result = Vector2.zero; return false; }
            var s = Pads.Cur(pad);
            switch (method)
            {
                case "GetJoyLeftStick": result = new Vector2(s.LX, s.LY); break;
                // Only the right stick's Y follows InvertLookY here; the left stick is never
                // inverted in this reader, unlike the float axis readers, which use InvertStickY.
                case "GetJoyRightStick": result = new Vector2(s.RX, SplitScreenPlugin.InvertLookY.Value ? -s.RY : s.RY); break;
                default: return true;
            }
            return false;
        }
    }

    // ---------------------------------------------------------------- Harmony wiring

    internal static class ZInputBoolTargets
    {
        /// <summary>
        /// Picks bool ZInput methods that are GetButton* queries or one of the four device-mode
        /// checks; methods with ref or out parameters are left out.
        /// </summary>
        public static IEnumerable<MethodInfo> All()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                if (m.ReturnType == typeof(bool)
                    && !m.GetParameters().Any(p => p.ParameterType.IsByRef)
                    && (m.Name.StartsWith("GetButton") || m.Name == "IsGamepadActive"
                        || m.Name == "IsExclusiveGamepadActive" || m.Name == "IsMouseActive" || m.Name == "IsGamepadMouseActive"))
                    yield return m;
        }

        // True when the first parameter is the button name.
        public static bool NamedButton(MethodInfo m)
        {
            // A string first parameter is what splits the targets between the two bool patch
            // classes below.
            var ps = m.GetParameters();
            return ps.Length >= 1 && ps[0].ParameterType == typeof(string);
        }
    }

    // Button queries with a string key — route per slot, else the original.
    [HarmonyPatch]
    static class ZInput_Bool
    {
        /// <summary>
        /// Returning false from Prepare makes Harmony skip this class when no matching method
        /// exists, instead of patching an empty target list.
        /// </summary>
        static bool Prepare() => ZInputBoolTargets.All().Any(ZInputBoolTargets.NamedButton);
        static IEnumerable<MethodBase> TargetMethods() =>
            ZInputBoolTargets.All().Where(ZInputBoolTargets.NamedButton).Cast<MethodBase>();
        /// <summary>
        /// __0 binds the first argument, the button name, which NamedButton ensures is a string.
        /// </summary>
        static bool Prefix(MethodBase __originalMethod, string __0, ref bool __result)
        {
            return InputRouter.OverrideBool(__originalMethod.Name, __0, ref __result);
        }
        /// <summary>
        /// Runs after the prefix, whether or not the prefix skipped the game's method.
        /// </summary>
        static void Postfix(MethodBase __originalMethod, string __0, ref bool __result)
        {
            InputRouter.Veto(__originalMethod.Name, __0, ref __result);
        }
    }

    // Non-button bool queries (IsGamepadActive/IsMouseActive/...): mode-only checks route as a group.
    [HarmonyPatch]
    static class ZInput_BoolOther
    {
        /// <summary>
        /// The complement of ZInput_Bool's filter, so each bool target is patched by exactly one of
        /// the two classes.
        /// </summary>
        static bool Prepare() => ZInputBoolTargets.All().Any(m => !ZInputBoolTargets.NamedButton(m));
        static IEnumerable<MethodBase> TargetMethods() =>
            ZInputBoolTargets.All().Where(m => !ZInputBoolTargets.NamedButton(m)).Cast<MethodBase>();
        /// <summary>
        /// A null button tells OverrideBool this is a mode check, so the button rules are skipped.
        /// </summary>
        static bool Prefix(MethodBase __originalMethod, ref bool __result)
        {
            return InputRouter.OverrideBool(__originalMethod.Name, null, ref __result);
        }
    }

    [HarmonyPatch]
    static class ZInput_Timers
    {
        /// <summary>
        /// Same guard as the bool classes: with no timer methods found, nothing is patched.
        /// </summary>
        static bool Prepare() => TargetMethods().Any();
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
            {
                var ps = m.GetParameters();
                // Float methods named GetButton...Timer whose first parameter is the button name.
                if (m.ReturnType == typeof(float) && m.Name.StartsWith("GetButton") && m.Name.EndsWith("Timer")
                    && ps.Length >= 1 && ps[0].ParameterType == typeof(string))
                    yield return m;
            }
        }
        static bool Prefix(MethodBase __originalMethod, string __0, ref float __result)
        {
            return InputRouter.OverrideTimer(__originalMethod.Name, __0, ref __result);
        }
    }

    [HarmonyPatch]
    static class ZInput_Float
    {
        /// <summary>
        /// Every float GetJoy* method; OverrideFloat handles six of them by name and returns the
        /// rest to the game unless the slot is zeroed.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                if (m.ReturnType == typeof(float) && m.Name.StartsWith("GetJoy")) yield return m;
        }
        static bool Prefix(MethodBase __originalMethod, ref float __result)
        {
            return InputRouter.OverrideFloat(__originalMethod.Name, ref __result);
        }
    }

    [HarmonyPatch]
    static class ZInput_Stick
    {
        // Only the simple stick getters.
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                if (m.ReturnType == typeof(Vector2) && (m.Name == "GetJoyLeftStick" || m.Name == "GetJoyRightStick"))
                    yield return m;
        }
        static bool Prefix(MethodBase __originalMethod, ref Vector2 __result)
        {
            return InputRouter.OverrideVector2(__originalMethod.Name, ref __result);
        }
    }

    // Mouse delta reads zero while the keyboard is blocked, in wheel-mouse mode, or when the
    // acting slot is not a usable KB/M slot.
    [HarmonyPatch]
    static class ZInput_MouseDelta
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                if (m.ReturnType == typeof(Vector2) && m.Name == "GetMouseDelta") yield return m;
        }
        static bool Prefix(ref Vector2 __result)
        {
            // Wheel-mouse mode and the keyboard block always zero the delta. While routing is
            // active, a slot that is not KB/M, or is UI-blocked, also reads zero.
            if (UiInput.BlockKeyboard || WheelMouseState.On
                || (LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0
                    && (!DeviceMap.IsKbm(LocalPlayerManager.ActiveSlot) || UiInput.Blocks(LocalPlayerManager.ActiveSlot))))
            {
                __result = Vector2.zero; return false;
            }
            return true;
        }
    }
}
