/*
 * Runs a press-to-assign session that fills both device slots from the first devices pressed.
 * Begin arms it. Poll is then called once per frame: it reads keyboard, mouse and every gamepad
 * through the Input System, appends one new device per accepted press to Picked, and on the second
 * pick writes both into DeviceMap.Slot and deactivates. Cancel drops the session without touching
 * the slots. SetupUi reads Active and Picked to draw its panel.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

namespace ValheimLocalCoop
{
    internal static class DevicePicker
    {
        // Press-to-assign: each player presses a key or button on their device; two picks fill the slots.

        public static readonly List<Dev> Picked = new List<Dev>();
        /// <summary>
        /// Set by Begin and cleared by Cancel or by the second pick; Poll returns false at once
        /// while it is false.
        /// </summary>
        public static bool Active;
        private static int _startFrame;
        private static float _lastAccept;

        public static void Begin()
        {
            Active = true;
            Picked.Clear();
            _startFrame = Time.frameCount;
            // Seeding _lastAccept here makes the 0.4 s debounce in Poll also count from the moment
            // the session opens, on top of the frame guard.
            _lastAccept = Time.unscaledTime;
        }
        public static void Cancel()
        {
            Active = false;
            Picked.Clear();
        }

        /// <summary>
        /// With kbm true the id is ignored and any KBM entry matches; otherwise a pad matches only
        /// by deviceId, so two pads of the same model stay distinct.
        /// </summary>
        private static bool Has(bool kbm, int id)
        {
            foreach (Dev d in Picked) if (kbm ? d.Kbm : (!d.Kbm && d.Id == id)) return true;
            return false;
        }

        /// <summary>
        /// Only these face, menu, shoulder, trigger and d-pad buttons count; stick movement never
        /// selects a pad.
        /// </summary>
        private static bool AnyPressed(Gamepad g)
        {
            return g.buttonSouth.wasPressedThisFrame || g.buttonEast.wasPressedThisFrame
                || g.buttonWest.wasPressedThisFrame || g.buttonNorth.wasPressedThisFrame
                || g.startButton.wasPressedThisFrame || g.selectButton.wasPressedThisFrame
                || g.leftShoulder.wasPressedThisFrame || g.rightShoulder.wasPressedThisFrame
                || g.leftTrigger.wasPressedThisFrame || g.rightTrigger.wasPressedThisFrame
                || g.dpad.up.wasPressedThisFrame || g.dpad.down.wasPressedThisFrame
                || g.dpad.left.wasPressedThisFrame || g.dpad.right.wasPressedThisFrame;
        }

        /// <summary>
        /// Makes an input read failure log only once instead of on every frame.
        /// </summary>
        private static bool _warned;

        public static bool Poll()
        {
            if (!Active) return false;
            // Ignore the button press that opened the picker.
            if (Time.frameCount <= _startFrame + 3) return false;
            // Debounce consecutive picks so one press cannot fill both slots.
            if (Time.unscaledTime - _lastAccept < 0.4f) return false;

            Dev cand = default(Dev);
            bool got = false;
            try
            {
                Keyboard k = Keyboard.current;
                Mouse m = Mouse.current;
                // A keyboard key (other than the F9/F10 control keys) or a mouse click that is not on the
                // mouse-mode toggle claims the KBM slot.
                if ((k != null && k.anyKey.wasPressedThisFrame && !k.f10Key.wasPressedThisFrame && !k.f9Key.wasPressedThisFrame)
                    || (m != null && !SetupUi.PointerOnToggle && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame)))
                {
                    // If KBM is already picked, the key press is not used, and a pad pressed in
                    // the same frame can still be picked below.
                    if (!Has(true, 0)) { cand = DeviceMap.Kbm(); got = true; }
                }
                if (!got)
                {
                    ReadOnlyArray<Gamepad> pads = Gamepad.all;
                    for (int i = 0; i < pads.Count; i++)
                    {
                        Gamepad p = pads[i];
                        if (p == null) continue;
                        // First pad with a fresh press that has not been picked yet.
                        if (AnyPressed(p) && !Has(false, p.deviceId))
                        {
                            cand = DeviceMap.Pad(p.deviceId, Pads.NameAt(i));
                            got = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    SplitScreenPlugin.Log.LogError("Device picker input read failed: " + e.Message);
                }
            }
            if (!got) return false;

            Picked.Add(cand);
            _lastAccept = Time.unscaledTime;
            // After the first pick the session stays active, and the next accepted press, at least
            // 0.4 s later, becomes player 2.
            if (Picked.Count < 2) return false;

            // Pick order decides the slots: the first device pressed becomes P1 and the second P2,
            // replacing whatever DeviceMap.ApplyDefaults set.
            DeviceMap.Slot[0] = Picked[0];
            DeviceMap.Slot[1] = Picked[1];
            Active = false;
            return true;
        }
    }
}
