/*
 * Finds which gamepad buttons the game binds to a named action, then answers held, down and up
 * queries for one pad by reading those controls directly. Init finds ZInput.GetButtonDef by
 * reflection and checks that it yields paths. PathsFor extracts gamepad paths from a button
 * definition, ControlsFor resolves them to ButtonControls on a pad, and Poll tracks each control's
 * state across frames. PollAll must run once per frame to advance that tracking, and callers go
 * through TryQuery. The path and control caches are cleared on device changes, on game layout
 * changes and every 30 seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace ValheimLocalCoop
{
    // Reads the game's own button bindings. Every gamepad input path bound to a button is
    // resolved to a Gamepad control once, so each query reads the devices directly.
    internal static class GameBindings
    {
        /// <summary>
        /// Gamepad paths keyed by button name.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _paths = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keyed by "name|deviceId", so each pad has its own resolved list.
        /// </summary>
        private static readonly Dictionary<string, List<ButtonControl>> _controls = new Dictionary<string, List<ButtonControl>>();
        /// <summary>
        /// Holds only controls that have been queried at least once, and PollAll updates only
        /// these.
        /// </summary>
        private static readonly Dictionary<ButtonControl, ButtonState> _state = new Dictionary<ButtonControl, ButtonState>();

        private class ButtonState
        {
            /// <summary>
            /// Now and Prev are the pressed state this frame and last frame. DownFrame and UpFrame
            /// hold the frame of the last edge (-1 for none).
            /// </summary>
            public bool Now, Prev;
            public int PollFrame = -1, DownFrame = -1, UpFrame = -1;
            /// <summary>
            /// A Pend flag marks an edge that no fixed step has reported yet. The Time fields give
            /// that edge's unscaled time.
            /// </summary>
            public bool PendDown, PendUp;
            public float DownTime, UpTime;
            /// <summary>
            /// The fixedTime of the step that reported the edge, so repeat queries in that step
            /// still see it; -1 means none.
            /// </summary>
            public float DownFixed = -1f, UpFixed = -1f;
        }

        /// <summary>
        /// Makes Init run only once; _ok keeps its result.
        /// </summary>
        private static bool _init;
        private static bool _ok;
        private static System.Reflection.MethodInfo _getDef;
        private static System.Reflection.PropertyInfo _instProp;
        /// <summary>
        /// When TryQuery last cleared the path and control caches.
        /// </summary>
        private static float _cacheTime;
        private static bool _hooked;
        /// <summary>
        /// Set when a removed device is seen, so that PollAll rebuilds every cache.
        /// </summary>
        private static bool _dead;

        public static bool Available { get { return Init(); } }

        /// <summary>
        /// Keeps _state, so press tracking survives a rebuild of the lookups. InvalidateAll also
        /// drops the state.
        /// </summary>
        public static void Invalidate() { _paths.Clear(); _controls.Clear(); }

        private static void InvalidateAll()
        {
            _paths.Clear(); _controls.Clear(); _state.Clear();
        }

        private static void HookDeviceChanges()
        {
            // Subscribes at most once. Any device change drops all caches, since device IDs and
            // control objects can change.
            if (_hooked) return;
            _hooked = true;
            try
            {
                InputSystem.onDeviceChange += delegate (InputDevice d, InputDeviceChange ch) { InvalidateAll(); };
            }
            catch { }
        }

        private static bool Alive(ButtonControl c)
        {
            // A control whose device throws on access is treated as removed.
            try { return c != null && c.device != null && c.device.added; }
            catch { return false; }
        }

        private static bool Init()
        {
            if (_init) return _ok;
            _init = true;
            try
            {
                _getDef = Refl.Method(typeof(ZInput), "GetButtonDef", new Type[] { typeof(string) });
                _instProp = AccessTools.Property(typeof(ZInput), "instance");
                // A non-static GetButtonDef needs the instance property to reach a ZInput object.
                _ok = _getDef != null && (_getDef.IsStatic || _instProp != null);
                if (_ok)
                {
                    // Check that the table is populated, and log one button's paths.
                    var paths = PathsFor("JoyJump");
                    // Falls back to JoyUse when JoyJump has no pad path. Both results stay cached.
                    if (paths.Count == 0) paths = PathsFor("JoyUse");
                    _ok = paths.Count > 0;
                    SplitScreenPlugin.Log.LogInfo("Game bindings " + (_ok
                        ? "OK, e.g. JoyJump -> " + string.Join(", ", paths.ToArray())
                        : "NOT readable; using the built-in pad table"));
                }
                else SplitScreenPlugin.Log.LogWarning("ZInput.GetButtonDef not found; using the built-in pad table.");
            }
            catch (Exception ex)
            {
                _ok = false;
                SplitScreenPlugin.Log.LogWarning("Game bindings unavailable: " + ex.Message);
            }
            return _ok;
        }

        private static bool IsPadPath(string p)
        {
            // Accepts only paths that start with "<" and names none of keyboard, mouse, pointer or
            // touchscreen. "<Gamepad>/buttonSouth" passes; "<Keyboard>/space" does not.
            return !string.IsNullOrEmpty(p) && p.StartsWith("<")
                && !p.StartsWith("<Keyboard>") && !p.StartsWith("<Mouse>")
                && !p.StartsWith("<Pointer>") && !p.StartsWith("<Touchscreen>");
        }

        private static void Add(object v, List<string> list)
        {
            // A value can be an InputAction, whose bindings are scanned, or a plain path string.
            // Other values add nothing.
            var a = v as InputAction;
            if (a != null)
            {
                foreach (var b in a.bindings)
                {
                    // A composite's parts are separate bindings, so the composite entry itself is
                    // skipped.
                    if (b.isComposite) continue;
                    // effectivePath includes any binding override.
                    string s = b.effectivePath;
                    if (IsPadPath(s) && !list.Contains(s)) list.Add(s);
                }
            }
            else
            {
                string s = v as string;
                if (IsPadPath(s) && !list.Contains(s)) list.Add(s);
            }
        }

        /// Every gamepad input identifier path bound to the named button.
        public static List<string> PathsFor(string name)
        {
            List<string> list;
            if (_paths.TryGetValue(name, out list)) return list;
            list = new List<string>();
            try
            {
                object inst = _getDef.IsStatic ? null : _instProp.GetValue(null, null);
                var def = (_getDef.IsStatic || inst != null) ? _getDef.Invoke(inst, new object[] { name }) : null;
                if (def != null)
                {
                    var t = def.GetType();
                    // Reads every instance field and property of the definition and keeps any pad
                    // path found, whatever the type's layout. A member that throws is skipped.
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                        try { Add(f.GetValue(def), list); } catch { }
                    foreach (var p in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    {
                        // Indexers need arguments, so they are skipped.
                        if (p.GetIndexParameters().Length != 0) continue;
                        try { Add(p.GetValue(def, null), list); } catch { }
                    }
                }
            }
            catch { }
            // Cached even when empty or failed, so the lookup is not retried until the cache is
            // invalidated.
            _paths[name] = list;
            return list;
        }

        /// Controls for one pad, resolved once. Null when the pad is absent; an empty list
        /// when the name has no gamepad binding.
        private static List<ButtonControl> ControlsFor(string name, int padIndex)
        {
            var pads = Gamepad.all;
            // Null means the pad is absent. TryQuery then reports the button as not pressed.
            if (padIndex < 0 || padIndex >= pads.Count || pads[padIndex] == null) return null;
            var pad = pads[padIndex];
            // The device ID is part of the key, so a new pad at the same index is resolved again.
            string key = name + "|" + pad.deviceId;
            List<ButtonControl> list;
            if (_controls.TryGetValue(key, out list)) return list;
            list = new List<ButtonControl>();
            foreach (string path in PathsFor(name))
            {
                try
                {
                    // Paths that do not exist on this pad, or that are not buttons, are skipped.
                    var c = InputControlPath.TryFindControl(pad, path) as ButtonControl;
                    if (c != null && !list.Contains(c)) list.Add(c);
                }
                catch { }
            }
            _controls[key] = list;
            return list;
        }

        private static ButtonState Poll(ButtonControl c)
        {
            ButtonState s;
            // A control whose device was removed reads as released; polling marks the
            // cache as dead so the lookups are rebuilt.
            if (!Alive(c))
            {
                // A removed control reads as released. A state created here is not stored.
                if (!_state.TryGetValue(c, out s)) s = new ButtonState();
                s.Now = false;
                s.PollFrame = Time.frameCount;
                _dead = true;
                return s;
            }
            if (!_state.TryGetValue(c, out s))
            {
                s = new ButtonState();
                // On first sight Prev equals Now, so a button already held does not count as a new
                // press.
                s.Now = s.Prev = c.isPressed;
                s.PollFrame = Time.frameCount;
                _state[c] = s;
                return s;
            }
            // Updates at most once per frame, so every query in that frame sees the same edge.
            if (s.PollFrame != Time.frameCount)
            {
                s.PollFrame = Time.frameCount;
                s.Prev = s.Now;
                s.Now = c.isPressed;
                if (s.Now && !s.Prev) { s.DownFrame = Time.frameCount; s.DownTime = Time.unscaledTime; s.PendDown = true; }
                if (!s.Now && s.Prev) { s.UpFrame = Time.frameCount; s.UpTime = Time.unscaledTime; s.PendUp = true; }
            }
            return s;
        }

        /// Call once per frame to update every tracked control.
        public static void PollAll()
        {
            if (!_ok) return;
            HookDeviceChanges();
            try { foreach (var c in _state.Keys) Poll(c); } catch { _dead = true; }
            if (_dead) { _dead = false; InvalidateAll(); SplitScreenPlugin.Log.LogInfo("A controller reconnected: button lookups refreshed."); }
        }

        private static bool Query(ButtonControl c, string method)
        {
            var s = Poll(c);
            bool fixedStep = Time.inFixedTimeStep;
            if (method == "GetButtonDown")
            {
                // In a fixed step a press is reported once per step. The timestamp is a
                // fallback for a tap shorter than a fixed step, consumed by its next step.
                if (!fixedStep) return s.DownFrame == Time.frameCount;
                // Further queries in the same fixed step keep returning true.
                if (s.DownFixed == Time.fixedTime) return true;
                // A press not yet reported and under 0.3 s old is reported by the next fixed step,
                // which records its time. An older pending press is discarded.
                if (s.PendDown && Time.unscaledTime - s.DownTime < 0.3f) { s.PendDown = false; s.DownFixed = Time.fixedTime; return true; }
                s.PendDown = false;
                return false;
            }
            if (method == "GetButtonUp")
            {
                if (!fixedStep) return s.UpFrame == Time.frameCount;
                if (s.UpFixed == Time.fixedTime) return true;
                if (s.PendUp && Time.unscaledTime - s.UpTime < 0.3f) { s.PendUp = false; s.UpFixed = Time.fixedTime; return true; }
                s.PendUp = false;
                return false;
            }
            // Any other method name returns whether the button is held.
            return s.Now;
        }

        /// True when answered from the game's bindings; false when a caller should keep
        /// its hand-written fallback.
        public static bool TryQuery(string method, string name, int padIndex, out bool result)
        {
            result = false;
            if (!Init()) return false;
            // Every 30 s the paths and controls are rebuilt, picking up binding changes.
            if (Time.unscaledTime - _cacheTime > 30f) { Invalidate(); _cacheTime = Time.unscaledTime; }
            try
            {
                var targets = ControlsFor(name, padIndex);
                // A missing pad or a button with no gamepad binding reports true with result
                // false, so the caller's fallback is not used.
                if (targets == null || targets.Count == 0) return true;
                foreach (var c in targets)
                    if (Query(c, method)) { result = true; break; }
            }
            catch { result = false; }
            return true;
        }
    }
}
