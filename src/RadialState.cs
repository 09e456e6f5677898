using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;
using UI = UnityEngine.UI;

namespace ValheimLocalCoop
{
    // Tracks the game's radial windows and which player owns the currently open one.
    internal static class RadialState
    {
        // Slot of the player that opened the current radial window (0 = P1, 1 = P2).
        public static int Owner;

        // Radial windows found by the scan. Hud.Update's radial pump skips while P2 owns one that is open,
        // so the widget is not driven twice in a frame.
        private static readonly List<Behaviour> _menus = new List<Behaviour>();
        /// <summary>
        /// Canvas groups of radial widgets under Hud's root canvas; their alpha is switched per
        /// render pass.
        /// </summary>
        private static readonly List<CanvasGroup> _groups = new List<CanvasGroup>();
        /// <summary>
        /// Groups this class added itself. Clear destroys only these, and the game's own groups
        /// just get alpha 1 back.
        /// </summary>
        private static readonly List<CanvasGroup> _addedGroups = new List<CanvasGroup>();

        // Radial windows sitting on their own screen-space overlay root canvas are wrapped into the owner's
        // viewport. Windows under Hud's canvas use group visibility alone.
        private static readonly List<HalfWrap> _wraps = new List<HalfWrap>();
        /// <summary>
        /// Owner the wraps were last placed for; -1 after Clear. Reassert moves the wraps only when
        /// this differs from Owner.
        /// </summary>
        private static int _wrapOwner = -1;

        /// <summary>
        /// True when any listed radial window is currently active and enabled; with nothing listed
        /// it is false, so Hud.Update is not skipped.
        /// </summary>
        public static bool Open()
        {
            foreach (Behaviour b in _menus) if (b != null && b.isActiveAndEnabled) return true;
            return false;
        }

        public static void Scan()
        {
            // Clear first so repeated scans do not stack wraps or list groups twice. Clear also
            // resets Owner to 0, so the wraps built below start in P1's viewport.
            Clear();
            // Hud's root canvas: radial widgets under it are handled through canvas group alpha.
            Canvas hudRoot = null;
            if (Hud.instance != null)
            {
                Canvas c = Hud.instance.GetComponentInParent<Canvas>();
                if (c != null) hudRoot = c.rootCanvas;
            }
            var wrapped = new HashSet<Canvas>();
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (mb == null) continue;
                System.Type type = mb.GetType();
                // Widgets are found by type name, matching the patch target scan below.
                if (type.Name.IndexOf("Radial", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // This mod's own types are skipped even when their names contain "Radial".
                if ((type.Namespace ?? "").StartsWith("ValheimLocalCoop")) continue;
                // Inactive parents are included so widgets on disabled objects still resolve their
                // root canvas.
                Canvas nearest = mb.GetComponentInParent<Canvas>(true);
                Canvas canvas = nearest != null ? nearest.rootCanvas : null;
                SplitScreenPlugin.Log.LogInfo("Radial widget: " + type.Name + " on '" + mb.gameObject.name
                    + "' canvas=" + (canvas != null ? canvas.name : "none")
                    + " activeNow=" + mb.isActiveAndEnabled);
                if (!mb.isActiveAndEnabled) _menus.Add(mb);
                if (canvas == null) continue;
                if (canvas == hudRoot)
                {
                    CanvasGroup g = mb.GetComponent<CanvasGroup>();
                    if (g == null)
                    {
                        g = mb.gameObject.AddComponent<CanvasGroup>();
                        _addedGroups.Add(g);
                    }
                    // A group shared by several widgets is listed once, so its alpha is set once
                    // per pass.
                    if (!_groups.Contains(g)) _groups.Add(g);
                    continue;
                }
                // Only screen-space overlay root canvases that are not our own are wrapped, each once.
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay
                    && !canvas.name.StartsWith("SplitScreen") && wrapped.Add(canvas))
                {
                    var wrap = new HalfWrap();
                    wrap.Wrap(canvas.transform as RectTransform, SplitLayout.ViewportFor(Owner), 1f);
                    _wraps.Add(wrap);
                }
            }
            // Record which viewport the wraps were built for.
            _wrapOwner = Owner;
            SplitScreenPlugin.Log.LogInfo("Radial wheels: " + _menus.Count + " window(s), " + _groups.Count
                + " on HUD, " + _wraps.Count + " own canvas(es).");
        }

        public static bool Manages(CanvasGroup g) { return g != null && _groups.Contains(g); }

        public static void Clear()
        {
            foreach (CanvasGroup g in _groups)
                if (g != null) g.alpha = 1f;
            foreach (CanvasGroup g in _addedGroups)
                if (g != null) Object.DestroyImmediate(g);
            foreach (HalfWrap w in _wraps) w.Unwrap();
            _menus.Clear();
            _groups.Clear();
            _addedGroups.Clear();
            _wraps.Clear();
            _wrapOwner = -1;
            Owner = 0;
        }

        // Visible iff the pass belongs to Owner.
        public static void SetPassVisibility(int pass)
        {
            // With Owner 1, pass 0 sets alpha 0 and pass 1 sets alpha 1. The alpha is written only
            // when it differs from the target.
            float want = Owner == pass ? 1f : 0f;
            foreach (CanvasGroup g in _groups)
                if (g != null && !Mathf.Approximately(g.alpha, want)) g.alpha = want;
        }

        // Repark the wrapped canvases into the owner's viewport when Owner changes.
        public static void Reassert()
        {
            // Nothing to move when no canvas was wrapped, or when the wraps already sit in the
            // owner's viewport.
            if (_wraps.Count == 0 || _wrapOwner == Owner) return;
            foreach (HalfWrap w in _wraps) w.SetViewport(SplitLayout.ViewportFor(Owner));
            _wrapOwner = Owner;
        }
    }

    // Drives Valheim's own radial/wheel menus one player at a time: every instance method of a radial type
    // runs in the context of the player that owns the window. The context is decided when the window is
    // opened or activated.
    [HarmonyPatch]
    internal static class RadialContextPatch
    {
        // Name-scan every assembly type, not hardcoded names: the stock radial types vary by version.
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type[] types;
            // GetTypes can throw a LoadException when one type's dependency is unavailable; the usable list
            // is in .Types, so take the intact subset instead of silently losing every patch.
            try { types = typeof(Player).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // Types that failed to load appear as null entries in e.Types.
                types = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(e.Types, x => x != null));
            }
            foreach (System.Type t in types)
            {
                if (t.Name.IndexOf("Radial", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(t))
                {
                    // Only concrete, non-generic instance methods with a body can be patched.
                    bool ok = false;
                    try
                    {
                        // GetMethodBody can throw for some methods; the empty catch then leaves ok
                        // false, so the method is not patched.
                        ok = !m.IsStatic && !m.IsAbstract && !m.ContainsGenericParameters
                            && m.GetMethodBody() != null;
                    }
                    catch { }
                    if (ok) yield return m;
                }
            }
        }

        // State bits so the finalizer releases exactly what THIS prefix raised: bit 1 = player context
        // entered, bit 2 = wheel-mouse mirroring raised.
        static bool Prefix(object __instance, System.Reflection.MethodBase __originalMethod, out int __state)
        {
            __state = 0;
            // Without a joined P2 the original runs unchanged, and a zero state makes the
            // finalizer release nothing.
            if (!LocalPlayerManager.Joined || LocalPlayerManager.Players[1] == null) return true;
            // Copy mode: the copy of a wheel belongs to P2, the original to P1.
            if (RadialCopy.Active)
            {
                bool p2 = RadialCopy.IsCopy(__instance);
                string nm = __originalMethod.Name;
                // Open/Show calls replayed during the P2 mirror pass leave the owner as it is.
                if ((nm.StartsWith("Open") || nm.StartsWith("Show")) && !HudMirror.InP2Pass)
                    RadialCopy.LastOwner = p2 ? 1 : 0;
                // The copy enters P2 unless a slot 1 context is already active. The original
                // enters P1 only when no context is active at all, so an outer context stays as it
                // is.
                if (p2 && (LocalPlayerManager.Depth <= 0 || LocalPlayerManager.ActiveSlot != 1))
                { LocalPlayerManager.Enter(1); __state |= 1; }
                else if (!p2 && LocalPlayerManager.Depth == 0)
                { LocalPlayerManager.Enter(0); __state |= 1; }
                // A keyboard/mouse owner drives the wheel through the virtual stick.
                int owner = p2 ? 1 : 0;
                // Each increment here is undone by the finalizer through bit 2.
                if (SplitScreenPlugin.WheelMouse.Value == WheelMouseMode.VirtualStick
                    && DeviceMap.IsKbm(owner)) { WheelMouseState.Depth++; __state |= 2; }
                return true;
            }
            string mname = __originalMethod.Name;
            if ((mname.StartsWith("Open") || mname.StartsWith("Show") || mname == "Activate")
                && !HudMirror.InP2Pass)
                RadialState.Owner = LocalPlayerManager.Depth > 0 ? LocalPlayerManager.ActiveSlot : 0;
            // P2 is entered only when no context is active; a P1-owned window runs without
            // entering any context.
            if (LocalPlayerManager.Depth == 0 && RadialState.Owner == 1)
            { LocalPlayerManager.Enter(1); __state |= 1; }
            return true;
        }

        /// <summary>
        /// A finalizer also runs when the original throws, so the context depth and the wheel-mouse
        /// depth stay balanced. The exception is returned unchanged.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception, int __state)
        {
            if ((__state & 2) != 0) WheelMouseState.Depth--;
            if ((__state & 1) != 0) LocalPlayerManager.Exit();
            return __exception;
        }
    }

    // While P2 owns an open radial window, the outer Hud.Update (outside any P2 pass or player context)
    // is skipped so the wheel is not driven a second time in the frame.
    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class HudUpdateWheelPatch
    {
        static bool Prefix()
        {
            // The update is skipped only when all of these hold: joined, outside the P2 pass and
            // any player context, copy mode off, and P2 owns an open window.
            return !(LocalPlayerManager.Joined && !HudMirror.InP2Pass
                     && LocalPlayerManager.Depth <= 0)
                || RadialCopy.Active
                || !(RadialState.Owner == 1 && RadialState.Open());
        }
    }
}
