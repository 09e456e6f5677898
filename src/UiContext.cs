/*
 * Patches the Update and LateUpdate of game scripts under both inventory canvases so each runs as
 * the player whose canvas holds it. Setup records both InventoryGui instances and their root
 * canvases, then patches each qualifying type once with a shared prefix and finalizer. The prefix
 * maps a script to slot 0 or 1 by canvas ancestry and enters that player's context only while that
 * inventory is visible. After Clear the patches stay in place, but SlotOf answers -1 and the
 * prefix does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    // ── Inventory (+dependent UI) per player ─────────────────────────────
    // The shipped UI scripts all drive the single Player.m_localPlayer.
    // Every Update/LateUpdate of a game script under either inventory canvas
    // is wrapped: while that player's inventory is open, m_localPlayer is
    // swapped to its owner (Enter) for the call and restored after (Exit).
    internal static class UiContext
    {
        private static readonly Harmony _h = new Harmony("dev.example.valheim.localcoop.ui");
        /// <summary>
        /// Clear leaves this set alone, so a type patched by an earlier Setup is never patched
        /// twice.
        /// </summary>
        private static readonly HashSet<Type> _patched = new HashSet<Type>();
        private static Transform _root1, _root2;
        private static MethodInfo _pre, _fin;
        private static InventoryGui _g1, _g2;
        /// <summary>
        /// Per-instance slot cache, emptied by Clear because the roots it was built from may
        /// change.
        /// </summary>
        private static readonly Dictionary<int, int> _slotOf = new Dictionary<int, int>();
        private static int _visFrame = -1;
        private static readonly bool[] _vis = new bool[2];
        // Per-slot "open now" snapshot, refreshed once per frame.
        private static bool Open(int slot)
        {
            // Visibility is computed at most once per frame, however many patched scripts ask.
            if (_visFrame != Time.frameCount)
            {
                _visFrame = Time.frameCount;
                _vis[0] = _g1 != null && InvClone.IsVisible(_g1);
                _vis[1] = _g2 != null && InvClone.IsVisible(_g2);
            }
            return _vis[slot];
        }

        public static void Setup(InventoryGui gui1, InventoryGui gui2)
        {
            Clear();
            var c1 = gui1 != null ? gui1.GetComponentInParent<Canvas>() : null;
            var c2 = gui2 != null ? gui2.GetComponentInParent<Canvas>() : null;
            // If either canvas is missing, Setup leaves everything cleared and patches nothing.
            if (c1 == null || c2 == null) return;
            _root1 = c1.rootCanvas.transform;
            _root2 = c2.rootCanvas.transform;
            _g1 = gui1;
            _g2 = gui2;
            if (_pre == null)
            {
                _pre = Refl.Method(typeof(UiContext), "Prefix");
                _fin = Refl.Method(typeof(UiContext), "Finalizer");
            }
            var gameAsm = typeof(Player).Assembly;
            int added = 0;
            foreach (var root in new[] { _root1, _root2 })
            {
                foreach (var beh in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (beh == null) continue;
                    var t = beh.GetType();
                    // Only game-assembly types are patched; InventoryGui itself is excluded.
                    if (t.Assembly != gameAsm || t == typeof(InventoryGui) || _patched.Contains(t))
                        continue;
                    _patched.Add(t);
                    foreach (var name in new[] { "Update", "LateUpdate" })
                    {
                        // Only non-static, parameterless Update and LateUpdate declared on the
                        // type itself qualify; a failed patch is logged and skipped.
                        var m = Refl.DeclaredMethod(t, name, Type.EmptyTypes);
                        if (m == null || m.IsStatic) continue;
                        try { _h.Patch(m, prefix: new HarmonyMethod(_pre), finalizer: new HarmonyMethod(_fin)); added++; }
                        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("UI context patch skipped for " + t.Name + "." + name + ": " + e.Message); }
                    }
                }
            }
            SplitScreenPlugin.Log.LogInfo("Inventory/crafting helpers now per player ("
                + _patched.Count + " types, " + added + " new patches).");
        }

        public static void Clear()
        {
            _root1 = null;
            _root2 = null;
            _g1 = null;
            _g2 = null;
            _slotOf.Clear();
        }

        // Nearest-ancestor identity, cached per instance.
        private static int SlotOf(MonoBehaviour c)
        {
            if (_root1 == null || _root2 == null) return -1;
            int id = c.GetInstanceID();
            int s;
            if (_slotOf.TryGetValue(id, out s)) return s;
            var tr = c.transform;
            // Root 2 is tested first, and IsChildOf also matches the root itself, so when both
            // GUIs share one root canvas every script maps to slot 1.
            s = tr.IsChildOf(_root2) ? 1 : (tr.IsChildOf(_root1) ? 0 : -1);
            _slotOf[id] = s;
            return s;
        }

        private static void Prefix(MonoBehaviour __instance, out bool __state)
        {
            __state = false;
            // Nothing happens before the players have joined, inside an existing context or
            // without a second player.
            if (!(LocalPlayerManager.Joined && LocalPlayerManager.Depth <= 0)
                || LocalPlayerManager.Players[1] == null) return;
            int s = SlotOf(__instance);
            if (s < 0 || !Open(s)) return;
            LocalPlayerManager.Enter(s);
            __state = true;
        }
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // Exit runs only when the prefix entered, and it runs even if the wrapped Update
            // throws.
            if (__state) LocalPlayerManager.Exit();
            return __exception;
        }
    }
}
