using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimLocalCoop;

// The drag-and-drop icon (InventoryGui.m_dragGo), re-placed after every
// UpdateItemDrag once a second player has joined:
//   - controller drag: over the gamepad-selected slot;
//   - mouse drag: at the mouse, mapped through the owning player's viewport
//     when the canvas renders through a camera.
[HarmonyPatch]
static class DragFollowPatch
{
    // The gamepad-selection query the game itself uses, found by name on the
    // first grid seen.
    private static MethodInfo _padSelected;
    private static bool _looked, _reported;

    private static readonly FieldInfo _drag = Refl.Field(typeof(InventoryGui), "m_dragGo");
    private static readonly FieldInfo _playerGrid = Refl.Field(typeof(InventoryGui), "m_playerGrid");
    private static readonly FieldInfo _containerGrid = Refl.Field(typeof(InventoryGui), "m_containerGrid");

    /// <summary>
    /// The patch is skipped entirely when the drag field or UpdateItemDrag cannot be found.
    /// </summary>
    private static bool Prepare() => _drag != null && TargetMethods().Any();

    private static IEnumerable<MethodBase> TargetMethods()
    {
        var m = Refl.Method(typeof(InventoryGui), "UpdateItemDrag");
        if (m != null) yield return m;
    }

    // All members resolved from whatever grid object carries them.
    private static FieldInfo _gridSel, _gridEls, _gridGroup, _elPos;
    private static MethodInfo _groupActive;

    private static void Look(Component grid)
    {
        // Resolution is done once, from the first grid; later grids are assumed to share its type.
        if (_looked) return;
        _looked = true;
        var t = grid.GetType();
        _padSelected = Refl.Method(t, "GetGamepadSelectedElement");
        _gridSel = Refl.Field(t, "m_selected");
        _gridEls = Refl.Field(t, "m_elements");
        _gridGroup = Refl.Field(t, "m_uiGroup");
        if (_gridGroup != null) _groupActive = Refl.Method(_gridGroup.FieldType, "IsActive");
    }

    private static GameObject ElGo(object el) => Refl.GoOf(el);

    private static int Coord(object v, string n)
    {
        // int.MinValue marks an unreadable coordinate; two unreadable ones compare equal, so an
        // element without readable position may match an unreadable selection.
        if (v == null) return int.MinValue;
        var f = v.GetType().GetField(n);
        if (f != null) return Convert.ToInt32(f.GetValue(v));
        var p = v.GetType().GetProperty(n);
        return p != null ? Convert.ToInt32(p.GetValue(v, null)) : int.MinValue;
    }

    // The selected GameObject: the game's own gamepad query where it exists,
    // otherwise the grid cell its own selection coordinates point at.
    private static GameObject Selected(Component grid)
    {
        GameObject go = null;
        if (_padSelected != null) try { go = ElGo(_padSelected.Invoke(grid, null)); } catch { }
        if (go != null) return go;
        var sel = _gridSel != null ? _gridSel.GetValue(grid) : null;
        var els = _gridEls != null ? _gridEls.GetValue(grid) as IList : null;
        if (sel == null || els == null) return null;
        int x = Coord(sel, "x"), y = Coord(sel, "y");
        foreach (var el in els)
        {
            if (el == null) continue;
            // Re-resolve when the element's type does not carry the cached field.
            if (_elPos == null || !_elPos.DeclaringType.IsAssignableFrom(el.GetType()))
                _elPos = Refl.FieldOrType(el.GetType(), "m_pos", _gridSel.FieldType);
            var pos = _elPos != null ? _elPos.GetValue(el) : null;
            // An element without a position field makes the whole lookup give up instead of
            // skipping it.
            if (pos == null) return null;
            if (Coord(pos, "x") == x && Coord(pos, "y") == y) return ElGo(el);
        }
        return null;
    }

    private static bool GroupActive(Component grid)
    {
        try
        {
            var g = _gridGroup != null ? _gridGroup.GetValue(grid) : null;
            // Without a readable UI group, the grid is treated as active so the selection is still
            // used.
            if (g == null || _groupActive == null) return true;
            return (bool)_groupActive.Invoke(g, null);
        }
        catch { return true; }
    }

    // The gamepad's slot: container grid first, then player grid. A grid whose
    // own UI group is active wins; otherwise the first one with a selection.
    private static GameObject PadSlot(InventoryGui gui)
    {
        GameObject fallback = null;
        foreach (var f in new[] { _containerGrid, _playerGrid })
        {
            if (f == null) continue;
            var grid = f.GetValue(gui) as Component;
            if (grid == null || !grid.gameObject.activeInHierarchy) continue;
            Look(grid);
            var go = Selected(grid);
            if (go == null) continue;
            if (GroupActive(grid)) return go;
            if (fallback == null) fallback = go;
        }
        return fallback;
    }

    private static void Postfix(InventoryGui __instance)
    {
        if (!LocalPlayerManager.Joined) return;
        // InvClone.Gui2 belongs to the second player; every other inventory GUI is treated as the
        // first player's.
        var slot = __instance == InvClone.Gui2 ? 1 : 0;

        var go = _drag.GetValue(__instance) as GameObject;
        if (go == null || !go.activeInHierarchy)
        {
            // A missing or inactive drag icon ends any mouse drag tracked for this player.
            MouseUse.DragEnded(__instance, slot);
            return;
        }
        var t = go.transform;
        if (!MouseUse.DragStarted(__instance, slot))
        {
            var pad = PadSlot(__instance);
            // Logged once per session, so the controller-drag outcome appears without repeating
            // every frame.
            if (!_reported)
            {
                _reported = true;
                SplitScreenPlugin.Log.LogInfo("Drag follow (controller): " +
                    (pad != null ? "following the selected slot"
                                 : "no selected slot found (lookup: " + (_padSelected != null ? "game" : "none") +
                                   ", position " + (_gridSel != null) + ")"));
            }
            if (pad != null)
            {
                t.position = pad.transform.position;
                // Last sibling draws the icon above the slots it sits over.
                t.SetAsLastSibling();
            }
            return;
        }

        var mouse = Mouse.current;
        if (mouse == null) return;
        var pos = mouse.position.ReadValue();
        var canvas = go.GetComponentInParent<Canvas>();
        if (canvas == null) return;
        canvas = canvas.rootCanvas;
        if (canvas.renderMode == RenderMode.ScreenSpaceOverlay || canvas.worldCamera == null)
        {
            // No camera: screen coordinates are the position.
            t.position = new Vector3(pos.x, pos.y, t.position.z);
            return;
        }
        var cam = canvas.worldCamera;
        var old = cam.rect;
        // The camera's rect is narrowed to this player's viewport only for the conversion and
        // restored afterwards, so rendering is untouched.
        cam.rect = SplitLayout.ViewportFor(slot);
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
                canvas.transform as RectTransform, pos, cam, out var world))
            t.position = world;
        cam.rect = old;
    }
}
