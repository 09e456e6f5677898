using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    // The scripts of the game's build window read player 1's device and
    // cursor. So the Update/LateUpdate of every game script under the build
    // window (except the Hud itself and the hotkey bar) is wrapped in a
    // switch to the menu owner's local player.
    internal static class BuildUiContext
    {
        /// <summary>
        /// A Harmony id of its own, kept apart from the plugin's attribute patches.
        /// </summary>
        static readonly Harmony _h = new Harmony("dev.example.valheim.localcoop.buildui");
        static readonly HashSet<Type> _patched = new HashSet<Type>();
        /// <summary>
        /// Instance id -&gt; whether it sits under a build root. Filled once per object and dropped
        /// by Clear, as ids and roots change between sessions.
        /// </summary>
        static readonly Dictionary<int, bool> _inside = new Dictionary<int, bool>();
        static readonly List<Transform> _roots = new List<Transform>();
        static MethodInfo _pre, _fin;

        /// <summary>Find the build window and wrap every game script under it
        /// (each type once).</summary>
        public static void Setup()
        {
            // Clear drops only the roots and the cache; _patched is kept, so a type patched in an
            // earlier session is not patched twice.
            Clear();
            Hud hud = Hud.instance;
            if (hud == null) return;
            FieldInfo[] roots = { Refl.Field(typeof(Hud), "m_pieceSelectionWindow"),
                                  Refl.Field(typeof(Hud), "m_buildHud") };
            foreach (FieldInfo fi in roots)
            {
                object o = fi != null ? fi.GetValue(hud) : null;
                GameObject go = (o as GameObject) ?? (o is Component ? ((Component)o).gameObject : null);
                if (go != null) _roots.Add(go.transform);
            }
            if (_roots.Count == 0)
            {
                SplitScreenPlugin.Log.LogWarning("Build window not found; build-menu helpers stay shared.");
                return;
            }
            if (_pre == null)
            {
                _pre = Refl.Method(typeof(BuildUiContext), "Prefix");
                _fin = Refl.Method(typeof(BuildUiContext), "Finalizer");
            }
            Assembly asm = typeof(Player).Assembly;
            int patchedNow = 0;
            foreach (Transform root in _roots)
                foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    Type t = mb.GetType();
                    // Only game types; the Hud and the hotkey bar are left out, and each type is
                    // patched once however many instances it has.
                    if (t.Assembly != asm || t == typeof(Hud) || t.Name == "HotkeyBar" || _patched.Contains(t)) continue;
                    _patched.Add(t);
                    foreach (string mn in new[] { "Update", "LateUpdate" })
                    {
                        // Only the method declared on this type, so a base Update shared by
                        // several types is not wrapped more than once.
                        MethodInfo m = Refl.DeclaredMethod(t, mn, Type.EmptyTypes);   // declared only: no duplicates
                        if (m == null || m.IsStatic) continue;
                        try { _h.Patch(m, prefix: new HarmonyMethod(_pre), finalizer: new HarmonyMethod(_fin)); patchedNow++; }
                        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Build UI patch skipped for " + t.Name + "." + mn + ": " + e.Message); }
                    }
                }
            SplitScreenPlugin.Log.LogInfo("Build menu helpers now follow the menu's owner ("
                + _patched.Count + " types, " + patchedNow + " new patches).");
        }

        /// <summary>Between sessions the objects are destroyed with the
        /// scene; the cache must not outlive the ids it was checked with.</summary>
        public static void Clear()
        {
            _roots.Clear();
            _inside.Clear();
        }

        static bool Inside(MonoBehaviour c)
        {
            // With no roots (between sessions) nothing counts as inside, and the patched methods
            // run as usual.
            if (_roots.Count == 0) return false;
            int id = c.GetInstanceID();
            bool v;
            if (_inside.TryGetValue(id, out v)) return v;
            v = false;
            Transform t = c.transform;
            foreach (Transform r in _roots)
                if (r != null && t.IsChildOf(r)) { v = true; break; }
            _inside[id] = v;
            return v;
        }

        static void Prefix(MonoBehaviour __instance, out bool __state)
        {
            __state = false;
            // Depth > 0 means a player switch is already in place; a second one is not nested in
            // it.
            if (!LocalPlayerManager.Joined || LocalPlayerManager.Depth > 0 || LocalPlayerManager.Players[1] == null) return;
            if (!Inside(__instance)) return;
            // __state marks that Enter ran, so the finalizer calls Exit exactly once, even when
            // Update throws.
            LocalPlayerManager.Enter(MenuNav.Owner);
            __state = true;
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) LocalPlayerManager.Exit();
            // The exception, if any, is passed on unchanged; the finalizer only restores the
            // player.
            return __exception;
        }
    }

    /// <summary>
    /// While a menu session is open, of the local players only the menu
    /// owner's pass of UpdateBuildGuiInput runs; player 2's own pass and
    /// remote players' passes run as usual.
    /// </summary>
    [HarmonyPatch]
    static class BuildGuiInputGuardPatch
    {
        /// <summary>
        /// With no UpdateBuildGuiInput on Player, the patch is skipped instead of failing.
        /// </summary>
        static bool Prepare()
        {
            return TargetMethods().Any();
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public |
                                   BindingFlags.NonPublic | BindingFlags.Static |
                                   BindingFlags.DeclaredOnly;
            foreach (MethodInfo m in typeof(Player).GetMethods(f))
                if (!m.IsStatic && m.Name.StartsWith("UpdateBuildGuiInput")) yield return m;
        }

        static bool Prefix(Player __instance)
        {
            if (!LocalPlayerManager.Joined || LocalPlayerManager.Players[1] == null) return true;
            if (!MenuNav.SessionOpen) return true;                // no menu open: normal drive
            // 1 for player 2, 0 for player 1, -1 for any other Player, such as a remote one.
            int idx = __instance == LocalPlayerManager.Players[1] ? 1
                    : __instance == LocalPlayerManager.Players[0] ? 0
                    : -1;
            if (idx == 1) return true;                            // P2's own pass: real device + cursor
            // Of player 1's pass: it runs only when player 1 owns the menu. Remote players always
            // run.
            return idx < 0 || idx == MenuNav.Owner;               // the owner pass; a remote player keeps theirs
        }
    }
}
