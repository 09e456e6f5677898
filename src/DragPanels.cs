/*
 * Lets the player move inventory panels with the mouse and records static Unity-object references
 * so they can be put back later. Attach collects panels from InventoryGui and registers an entry
 * for each. Update, called once per frame, starts a drag when the middle button or Alt+left is
 * pressed over an active panel, then shifts that entry's holder by the mouse movement until both
 * buttons are released. RemoveAll undoes the holder insertion and position changes and empties the
 * list, so Attach and RemoveAll form a pair around the shared static state. StaticSnapshot
 * captures writable static fields of script types under a GameObject and can write those values
 * back any number of times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx.Bootstrap;


namespace ValheimLocalCoop
{
    internal static class DragPanels
    {
        /// <summary>
        /// Registered entries in the order Attach added them; Update and RemoveAll walk it from the
        /// end, and only RemoveAll clears it.
        /// </summary>
        private static readonly List<Entry> _list = new List<Entry>();
        /// <summary>
        /// Entry being dragged, or null when idle; Update sets it on a press over a panel and
        /// clears it on release or when the holder no longer exists.
        /// </summary>
        private static Entry _drag;
        /// <summary>
        /// Mouse screen position at the previous drag step, so each frame moves the holder by the
        /// delta only.
        /// </summary>
        private static Vector2 _last;

        /// <summary>
        /// Per-panel record holding what is needed to move the panel and later restore its place in
        /// the hierarchy.
        /// </summary>
        private class Entry
        {
            public RectTransform Panel;
            /// <summary>
            /// Transform that is actually moved: the panel itself for Direct entries, otherwise the
            /// inserted holder.
            /// </summary>
            public RectTransform Holder;
            /// <summary>
            /// Original parent and sibling index, captured before any holder is inserted, used by
            /// RemoveAll to put the panel back.
            /// </summary>
            public RectTransform Parent;
            public int Index;
            /// <summary>
            /// True when the parent has a LayoutGroup; such entries get no holder and are only
            /// reset to BasePos on removal.
            /// </summary>
            public bool Direct;
            /// <summary>
            /// Only set for Direct entries, since holder-based entries are restored by re-parenting
            /// instead.
            /// </summary>
            public Vector2 BasePos;
        }

        // InventoryGui fields holding the draggable panels; names missing in this
        // Valheim version are ignored.
        private static readonly string[] Names = new[]
        {
            "m_player", "m_container", "m_crafting", "m_infoPanel", "m_craftingPanel"
        };

        public static void ApplyAll(int owner)
        {
        }

        /// <summary>Finds draggable panels via InventoryGui's instance fields and the
        /// child Image panels of m_inventoryRoot, skipping panels that contain or are
        /// contained in one already found. Panels under a LayoutGroup are moved directly;
        /// all others are put into a stretched holder that is moved instead.</summary>
        public static void Attach(InventoryGui gui)
        {
            if (gui == null) return;
            List<RectTransform> found = new List<RectTransform>();

            foreach (string fn in Names)
            {
                FieldInfo f = Refl.Field(typeof(InventoryGui), fn);
                if (f == null) continue;
                // The field may hold a RectTransform, a GameObject or another Component; each is
                // reduced to its RectTransform, and anything whose transform is not a
                // RectTransform is dropped.
                object v = f.GetValue(gui);
                RectTransform rt = v as RectTransform;
                if (rt == null && v is GameObject) rt = ((GameObject)v).transform as RectTransform;
                if (rt == null && v is Component) rt = ((Component)v).transform as RectTransform;
                // Earlier finds win: a later field pointing at a child or ancestor of a panel
                // already found is skipped, so no panel ends up wrapped inside another dragged
                // panel.
                if (rt != null && !Overlaps(rt, found)) found.Add(rt);
            }
            FieldInfo rootField = Refl.Field(typeof(InventoryGui), "m_inventoryRoot");
            RectTransform invRoot = rootField != null ? rootField.GetValue(gui) as RectTransform : null;
            // Only direct children of the inventory root that carry an Image count as panels.
            if (invRoot != null)
                foreach (Transform child in invRoot)
                {
                    RectTransform rt = child as RectTransform;
                    if (rt != null && rt.GetComponent<Image>() != null && !Overlaps(rt, found))
                        found.Add(rt);
                }

            foreach (RectTransform rt in found) Add(rt);
            SplitScreenPlugin.Log.LogInfo("Draggable panels for '" + gui.name + "': " +
                string.Join(", ", found.Select(r => r.name).ToArray()));
        }

        /// <summary>
        /// True when rt is the same transform as, a descendant of, or an ancestor of any panel
        /// already in the list.
        /// </summary>
        private static bool Overlaps(RectTransform rt, List<RectTransform> found)
        {
            foreach (RectTransform o in found)
                if (rt == o || rt.IsChildOf(o) || o.IsChildOf(rt)) return true;
            return false;
        }

        private static void Add(RectTransform panel)
        {
            RectTransform parent = panel.parent as RectTransform;
            // A panel without a RectTransform parent is not registered.
            if (parent == null) return;
            Entry e = new Entry { Panel = panel, Parent = parent, Index = panel.GetSiblingIndex() };

            if (parent.GetComponent<LayoutGroup>() != null)
            {
                // Under a layout group: move the panel itself
                e.Direct = true;
                e.Holder = panel;
                e.BasePos = panel.anchoredPosition;
            }
            else
            {
                // The holder is stretched over the parent with zero offsets, so its rect equals
                // the parent's and the panel keeps its layout inside it; dragging then only shifts
                // the holder's anchoredPosition. The layer is copied so the holder renders like
                // the panel.
                GameObject holder = new GameObject("SplitScreen_DragHolder", typeof(RectTransform));
                holder.layer = panel.gameObject.layer;
                RectTransform h = holder.GetComponent<RectTransform>();
                h.SetParent(parent, false);
                // The holder takes the panel's sibling index so draw order among siblings is
                // unchanged.
                h.SetSiblingIndex(e.Index);
                h.anchorMin = Vector2.zero;
                h.anchorMax = Vector2.one;
                h.offsetMin = Vector2.zero;
                h.offsetMax = Vector2.zero;
                h.pivot = new Vector2(0.5f, 0.5f);
                // worldPositionStays false keeps the panel's local anchors and offsets, which now
                // resolve against a rect of the same size as before.
                panel.SetParent(h, false);
                e.Holder = h;
            }
            _list.Add(e);
        }
        
        /// <summary>
        /// Runs once per frame; does nothing until Attach has registered at least one entry or when
        /// no mouse is present.
        /// </summary>
        public static void Update()
        {
            if (_list.Count == 0) return;
            Mouse m = Mouse.current;
            if (m == null) return;
            Vector2 p = m.position.ReadValue();

            if (_drag != null)
            {
                // The drag continues while either button is held, so a drag begun with Alt+left
                // goes on after Alt is released.
                if (!m.middleButton.isPressed && !m.leftButton.isPressed) { _drag = null; return; }
                RectTransform h = _drag.Holder;
                if (h == null) { _drag = null; return; }
                // Screen pixels are converted to the parent's local units by its x scale, clamped
                // to avoid division by zero; for example a parent scale of 2 and a 10-pixel mouse
                // move shift the holder by 5 units.
                float s = h.parent != null ? Mathf.Max(0.0001f, h.parent.lossyScale.x) : 1f;
                h.anchoredPosition += (p - _last) / s;
                _last = p;
            }
            else
            {
                Keyboard k = Keyboard.current;
                bool alt = k != null && (k.leftAltKey.isPressed || k.rightAltKey.isPressed);
                // A drag only starts on the frame the middle button, or the left button while Alt
                // is held, goes down.
                if (!(m.middleButton.wasPressedThisFrame || (alt && m.leftButton.wasPressedThisFrame))) return;
                // Topmost first (last one added = rendered on top)
                for (int i = _list.Count - 1; i >= 0; i--)
                {
                    Entry e = _list[i];
                    if (e.Panel == null || !e.Panel.gameObject.activeInHierarchy) continue;
                    // Hit testing uses the panel, not the holder, because a holder covers the
                    // whole parent; the null camera treats the point as overlay screen space.
                    if (RectTransformUtility.RectangleContainsScreenPoint(e.Panel, p, null))
                    {
                        _drag = e;
                        _last = p;
                        break;
                    }
                }
            }
        }

        /// <summary>Returns panels to their original place in the hierarchy and removes holders.</summary>
        public static void RemoveAll()
        {
            // Cleared first so a later Update cannot move a holder that is about to be destroyed.
            _drag = null;

            for (int i = _list.Count - 1; i >= 0; i--)
            {
                Entry e = _list[i];
                try
                {
                    if (e.Direct)
                    {
                        // continue skips the Destroy below, which for a Direct entry would destroy
                        // the panel itself since Holder is the panel.
                        if (e.Panel != null) e.Panel.anchoredPosition = e.BasePos;
                        continue;
                    }
                    if (e.Panel != null && e.Parent != null)
                    {
                        e.Panel.SetParent(e.Parent, false);
                        // The index is clamped to the parent's current last child, because the
                        // parent may now have fewer children than when the index was taken.
                        e.Panel.SetSiblingIndex(Mathf.Min(e.Index, e.Parent.childCount - 1));
                    }
                    // Destroy is deferred to the end of the frame, so the now-empty holder stays
                    // in the hierarchy until then; any exception for one entry is swallowed so the
                    // remaining entries are still restored.
                    if (e.Holder != null) UnityEngine.Object.Destroy(e.Holder.gameObject);
                }
                catch { }
            }
            _list.Clear();
        }
    }

    /// <summary>Snapshot of the static fields holding Unity objects (singleton references)
    /// of all script types below a GameObject. Used when duplicating windows: the copy's
    /// Awake may overwrite those references, restoring the snapshot points them back
    /// at the originals.</summary>
    internal class StaticSnapshot
    {
        /// <summary>
        /// Field and value pairs read at Take time; Restore writes them back in the same order.
        /// </summary>
        private readonly List<KeyValuePair<FieldInfo, object>> _vals = new List<KeyValuePair<FieldInfo, object>>();

        public static StaticSnapshot Take(GameObject root)
        {
            StaticSnapshot s = new StaticSnapshot();
            HashSet<Type> done = new HashSet<Type>();
            // Inactive objects are included so their script types are captured too.
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // Walks up the inheritance chain, stopping at Unity's base classes, so static
                // fields declared on a script's base classes are also captured.
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    // Each type is scanned once, however many components share it or its base
                    // classes.
                    if (!done.Add(t)) continue;
                    string ns = t.Namespace ?? "";
                    // Skip Unity, TextMeshPro and our own types
                    if (ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro") || ns.StartsWith("ValheimLocalCoop"))
                        continue;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Constants and readonly fields are skipped; only fields whose declared
                        // type is a UnityEngine.Object type are recorded, and fields that fail to
                        // read are left out.
                        if (f.IsLiteral || f.IsInitOnly) continue;
                        if (!typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)) continue;
                        try { s._vals.Add(new KeyValuePair<FieldInfo, object>(f, f.GetValue(null))); }
                        catch { }
                    }
                }
            }
            return s;
        }

        public int Count { get { return _vals.Count; } }

        /// <summary>
        /// Each field is set back independently; a failing field is skipped and the rest are still
        /// restored.
        /// </summary>
        public void Restore()
        {
            foreach (KeyValuePair<FieldInfo, object> kv in _vals)
            {
                try { kv.Key.SetValue(null, kv.Value); }
                catch { }
            }
        }
    }
}
