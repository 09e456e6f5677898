/*
 * Restyles inventory slots once each and decides when the one shared mouse may act for a
 * split-screen player. SlotHighlightPatch runs after InventoryGrid.UpdateGui. It recolors each
 * slot's selection tab and attaches a hidden hover child with a SlotHover component. MouseUse
 * keeps timestamps of the last mouse and pad activity, refreshed by Tick. ActiveFor combines those
 * timestamps with the home slot, the help option and the pointer's screen half. Ownership of a
 * drag is settled once per InventoryGui when the drag starts. A drag the mouse may not own
 * disables that GUI's raycasters until DragEnded or Reset turns them back on.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    // ── Inventory slot highlight ─────────────────────────────────────────
    // Highlight = the selection tab behind a slot, repainted mustard yellow.
    // Hover gets its own child of the slot: one extra UI graphic per element,
    // nothing per frame. Done once per element.
    [HarmonyPatch]
    internal static class SlotHighlightPatch
    {
        /// <summary>
        /// When InventoryGrid or its UpdateGui cannot be found, Prepare returns false and Harmony
        /// skips the patch instead of failing.
        /// </summary>
        private static bool Prepare() { return TargetMethods().Any(); }
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // The type is resolved by name at runtime, so a missing type ends the sequence empty.
            var t = AccessTools.TypeByName("InventoryGrid");
            if (t == null) yield break;
            var m = Refl.DeclaredMethod(t, "UpdateGui");
            if (m != null) yield return m;
        }
        /// <summary>
        /// HoverColor's alpha is replaced by 0.22 when the glow is built, so only its red, green
        /// and blue reach the glow here.
        /// </summary>
        public static readonly Color PadColor = new Color(1f, 0.74f, 0.18f, 1f);
        public static readonly Color HoverColor = new Color(0.72f, 0.88f, 1f, 1f);
        /// <summary>
        /// Instance IDs of slot GameObjects already handled, so each slot is styled only once even
        /// though UpdateGui runs again and again.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _styled =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Both fields are resolved lazily from the first grid and element seen, then reused; a
        /// lookup that returns null is tried again on the next call.
        /// </summary>
        private static FieldInfo _elements, _selected;
        private static void Postfix(Component __instance)
        {
            try
            {
                if (_elements == null) _elements = Refl.Field(__instance.GetType(), "m_elements");
                var list = _elements != null ? _elements.GetValue(__instance) as System.Collections.IList : null;
                // An empty list returns here, before list[0] is read to find the element type.
                if (list == null || list.Count == 0) return;
                if (_selected == null)
                {
                    var elemType = list[0].GetType();
                    _selected = Refl.Field(elemType, "m_selected");
                }
                foreach (var elem in list)
                {
                    var go = Refl.GoOf(elem);
                    // HashSet.Add returns false for an ID already present, which skips styled
                    // slots; a null GameObject is skipped without being recorded.
                    if (go == null || !_styled.Add(go.GetInstanceID())) continue;
                    // 1) the shipped selection tab → pad color
                    var sel = _selected != null ? _selected.GetValue(elem) : null;
                    // m_selected may hold a GameObject or a Component; either way its Image
                    // children, inactive ones included, get PadColor.
                    var tab = (sel as GameObject) ?? (sel as Component)?.gameObject;
                    if (tab != null)
                        foreach (var img in tab.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                            img.color = PadColor;
                    // 2) hover glow: an inset, tinted, non-raycast child of the
                    //    slot, hidden until SlotHover shows it.
                    if (go.GetComponent<SlotHover>() == null)
                    {
                        // The glow is created only when the slot has no SlotHover yet, and adding
                        // SlotHover below is what stops a second glow on a later pass.
                        var glow = new GameObject("SplitScreen_Hover", typeof(RectTransform));
                        // The glow takes the slot's layer so it sits on the same layer as the slot
                        // it decorates.
                        glow.layer = go.layer;
                        var rt = (RectTransform)glow.transform;
                        // Passing false keeps the anchors and offsets set below as local values
                        // instead of adjusting them to preserve a world position.
                        rt.SetParent(go.transform, false);
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        // Anchors 0..1 stretch the glow over the slot and the 2-unit offsets inset
                        // each edge, so a 64×64 slot gets a 60×60 glow.
                        rt.offsetMin = new Vector2(2f, 2f);
                        rt.offsetMax = new Vector2(-2f, -2f);
                        var fill = glow.AddComponent<UnityEngine.UI.Image>();
                        fill.color = new Color(HoverColor.r, HoverColor.g, HoverColor.b, 0.22f);
                        // The glow does not take pointer raycasts, so clicks and hovers still
                        // reach the slot beneath it.
                        fill.raycastTarget = false;
                        // The glow starts hidden; the SlotHover added next holds the reference to
                        // it.
                        glow.SetActive(false);
                        go.AddComponent<SlotHover>().Glow = glow;
                    }
                }
            }
            catch { /* read-only styling; shipped behavior is unaffected */ }
        }
    }

    // ── Mouse control ────────────────────────────────────────────────────
    // The shared mouse acts for its home player (the keyboard+mouse player,
    // else Player 1) and, when allowed, helps Player 2 — only inside that
    // player's half of the screen, and only while the mouse was used more
    // recently than that player's pad.
    internal static class MouseUse
    {
        /// <summary>
        /// Times are Time.unscaledTime values, so they keep advancing while the game's time scale
        /// is zero; -1 means never used, below any real timestamp; _padLast is indexed by player
        /// slot 0 or 1.
        /// </summary>
        private static float _mouseLast = -1f;
        private static readonly float[] _padLast = { -1f, -1f };

        /// <summary>The shared mouse may help Player 2 only while its home
        /// is Player 1 and the option is on.</summary>
        public static bool HelpAllowed
        {
            // When the keyboard+mouse player is slot 1, Home is 1 and help is off whatever the
            // option says.
            get { return SplitScreenPlugin.MouseHelpsP2.Value && Home == 0; }
        }
        public static string Label
        {
            get { return "Mouse can help Player 2:  "
                + (SplitScreenPlugin.MouseHelpsP2.Value ? "ON" : "OFF"); }
        }
        public static void Toggle()
        {
            SplitScreenPlugin.MouseHelpsP2.Value = !SplitScreenPlugin.MouseHelpsP2.Value;
            // The new state is logged through the same Label text.
            SplitScreenPlugin.Log.LogInfo(Label);
        }
        public static void Tick()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // A squared delta above 0.25 means more than 0.5 pixels of motion in a frame; a held
            // left or right button also counts as use.
            if (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 0.25f
                    || mouse.leftButton.isPressed || mouse.rightButton.isPressed))
                _mouseLast = Time.unscaledTime;
            for (int i = 0; i < 2; i++)
            {
                int pad = DeviceMap.PadIndex(i);
                // Slots without a pad, or with the keyboard+mouse, keep their old timestamp.
                if (pad < 0 || DeviceMap.IsKbm(i)) continue;
                var s = Pads.Cur(pad);
                // Any pressed button counts, or a summed stick deflection above 0.5: LX 0.3 with
                // RY 0.25 gives 0.55 and counts, while LX 0.4 alone does not.
                if (s.Buttons != 0 || Mathf.Abs(s.LX) + Mathf.Abs(s.LY)
                    + Mathf.Abs(s.RX) + Mathf.Abs(s.RY) > 0.5f)
                    _padLast[i] = Time.unscaledTime;
            }
        }

        /// <summary>The shared pointer is inside the slot's half — the only
        /// place it may act for that slot.</summary>
        private static bool InHalf(int slot)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null) return false;
            var p = mouse.position.ReadValue();
            // The pixel position becomes a 0..1 fraction of the screen to compare with the
            // viewport rect; Max(1, …) avoids dividing by a zero size.
            float cx = p.x / Mathf.Max(1, Screen.width);
            float cy = p.y / Mathf.Max(1, Screen.height);
            return SplitLayout.ViewportFor(slot).Contains(new Vector2(cx, cy));
        }

        public static bool ActiveFor(int slot)
        {
            // Only the home slot passes, or slot 1 while help is allowed; with no keyboard+mouse
            // slot, Home is 0 and slot 1 passes only with the option on.
            if (slot != Home && (slot != 1 || !HelpAllowed)) return false;
            if (!InHalf(slot)) return false;
            // The keyboard+mouse owner needs no recency test against a pad.
            if (DeviceMap.IsKbm(slot)) return true;
            // The comparison is strict, so while neither device has been used (both -1) the mouse
            // is not active.
            return _mouseLast > _padLast[slot];
        }

        public static int Home
        {
            get { return UiInput.KbmSlot >= 0 ? UiInput.KbmSlot : 0; }
        }

        public static bool OverOtherWindow(int slot)
        {
            // Only for slot 0, while the cloned inventory and help are both on: true when the
            // pointer sits in Player 2's half over Player 2's visible inventory.
            if (!(InvClone.Active && HelpAllowed) || slot != 0) return false;
            return InHalf(1) && InvClone.IsVisible(InvClone.Gui2);
        }

        // A drag the mouse may not own pauses that UI's raycasters until it ends.
        public static bool DragStarted(InventoryGui gui, int slot)
        {
            // The decision is cached per GUI. Later calls return the first answer, whatever the
            // slot or pointer position, until DragEnded removes it.
            bool inHalf;
            if (_owner.TryGetValue(gui, out inHalf)) return inHalf;
            inHalf = ActiveFor(slot);
            _owner[gui] = inHalf;
            if (!inHalf) PauseMouse(gui);
            return inHalf;
        }
        public static void DragEnded(InventoryGui gui, int slot)
        {
            // A GUI with no recorded drag has nothing to restore. Otherwise the raycasters paused
            // for it are re-enabled; destroyed ones compare equal to null and are skipped.
            if (!_owner.Remove(gui)) return;
            System.Collections.Generic.List<UnityEngine.UI.GraphicRaycaster> rays;
            if (_paused.TryGetValue(gui, out rays))
            {
                foreach (var r in rays)
                    if (r != null) r.enabled = true;
                _paused.Remove(gui);
            }
        }
        public static bool MouseOwnsDrag(int slot)
        {
            // Slot 1 maps to Gui2 and every other slot to Gui1; only a recorded drag that was
            // granted counts.
            var gui = slot == 1 ? InvClone.Gui2 : InvClone.Gui1;
            bool inHalf;
            return gui != null && _owner.TryGetValue(gui, out inHalf) && inHalf;
        }

        private static void PauseMouse(InventoryGui gui)
        {
            // With no parent canvas, nothing is paused and no entry is stored, so DragEnded only
            // clears the ownership.
            var canvas = gui.GetComponentInParent<UnityEngine.Canvas>();
            if (canvas == null) return;
            var rays = new System.Collections.Generic.List<UnityEngine.UI.GraphicRaycaster>();
            // Every raycaster under the root canvas is scanned, inactive ones included. Only those
            // that were enabled are switched off and listed, so raycasters already off stay off
            // after the drag.
            foreach (var r in canvas.rootCanvas.GetComponentsInChildren<UnityEngine.UI.GraphicRaycaster>(true))
                if (r.enabled)
                {
                    r.enabled = false;
                    rays.Add(r);
                }
            _paused[gui] = rays;
        }

        private static System.Collections.Generic.Dictionary<InventoryGui, bool>
            _owner = new System.Collections.Generic.Dictionary<InventoryGui, bool>();
        private static System.Collections.Generic.Dictionary<InventoryGui,
            System.Collections.Generic.List<UnityEngine.UI.GraphicRaycaster>>
            _paused = new System.Collections.Generic.Dictionary<InventoryGui,
            System.Collections.Generic.List<UnityEngine.UI.GraphicRaycaster>>();

        /// <summary>
        /// Turns back on every raycaster still paused and forgets all drags, so no UI stays
        /// unclickable.
        /// </summary>
        public static void Reset()
        {
            foreach (var kv in _paused)
                foreach (var r in kv.Value)
                    if (r != null) r.enabled = true;
            _paused.Clear();
            _owner.Clear();
        }
    }
}
