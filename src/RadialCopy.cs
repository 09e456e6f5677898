/*
 * Gives player 2 a separate copy of the game's radial wheel in split screen and decides which
 * player each wheel shows for. Create first calls Destroy. It then finds the wheel manager through
 * a Hud field or a static self-reference, clones the manager's object while a StaticSnapshot
 * guards static state, and records every Hud and Player field that points at the original. SwapTo
 * and Restore redirect those references around a caller's work. SetPass shows or hides the wheels
 * per render pass through CanvasGroup alpha, based on LastOwner, which TrackOwnerFromInput
 * updates. TickRestore keeps the wrapped wheels centred, and Destroy undoes everything Create
 * changed.
 */
namespace ValheimLocalCoop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal static class RadialCopy
{
    private static Component _orig, _copy;
    private static GameObject _src, _root;
    private static StaticSnapshot _snap;
    /// <summary>
    /// Number of remaining TickRestore calls that reapply the snapshot; Create sets it to 3.
    /// </summary>
    private static int _restoreFrames;
    private static FieldInfo _static;
    private static CanvasGroup _origGroup, _copyGroup;
    /// <summary>
    /// True only when Create added the original's CanvasGroup itself, so Destroy removes no group
    /// the game owns.
    /// </summary>
    private static bool _origGroupAdded;
    private static bool _onHud;
    /// <summary>
    /// Player slot, 0 or 1, whose pass shows the wheel in SetPass.
    /// </summary>
    public static int LastOwner = 0;
    /// <summary>
    /// Root canvas of the original wheel and its previous render mode and camera, saved so Destroy
    /// can put them back.
    /// </summary>
    private static Canvas _layer1;
    private static RenderMode _layer1Mode;
    private static Camera _layer1Cam;

    /// <summary>
    /// WheelMouseState.Tick uses this, so the virtual stick runs while any wheel part or active
    /// shared graphic is up.
    /// </summary>
    public static bool AnyVisualActive()
    {
        if (OrigOpen() || CopyOpen()) return true;
        foreach (var g in _shared) if (g != null && g.gameObject.activeInHierarchy) return true;
        return false;
    }

    // The last player to open or use either wheel owns the shared ones.
    public static void TrackOwnerFromInput()
    {
        try
        {
            int kbm = UiInput.KbmSlot;
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k != null && kbm >= 0 && !UiInput.BlockKeyboard
                && (k.gKey.wasPressedThisFrame || k.tKey.wasPressedThisFrame))
                LastOwner = kbm;
            // A pad must hold R3 for at least 0.2 seconds of unscaled time to claim ownership; at
            // 60 fps that is about 12 frames. The timer resets on release, and also for slots
            // without a pad or slots using keyboard and mouse.
            for (int d = 0; d < 2; d++)
            {
                int pad = DeviceMap.PadIndex(d);
                if (pad < 0 || DeviceMap.IsKbm(d)) { _r3Held[d] = 0f; continue; }
                if (Pads.Cur(pad).Has(Pads.R3))
                { _r3Held[d] += UnityEngine.Time.unscaledDeltaTime; if (_r3Held[d] >= 0.2f) LastOwner = d; }
                else _r3Held[d] = 0f;
            }
        }
        catch { }
    }
    /// <summary>
    /// Seconds R3 has been held, indexed by device slot 0 and 1.
    /// </summary>
    private static readonly float[] _r3Held = new float[2];

    public static bool Active => _orig != null && _copy != null && _root != null;
    /// <summary>
    /// Membership test against every component collected under the clone in Create.
    /// </summary>
    public static bool IsCopy(object inst) => inst is Component c && c != null && _copyComps.Contains(c);
    public static bool Manages(CanvasGroup g) => g != null && (g == _origGroup || g == _copyGroup || _shared.Contains(g));
    public static bool OrigOpen()  { foreach (var b in _origMenus)  if (b != null && b.isActiveAndEnabled) return true; return false; }
    public static bool CopyOpen()  { foreach (var b in _copyMenus)  if (b != null && b.isActiveAndEnabled) return true; return false; }

    // A radial manager may keep its current instance in a static field; find that field.
    private static FieldInfo SingletonField(Type t)
    {
        // Picks the first static field, inherited ones included, that is neither const nor
        // readonly and can hold an instance of t; returns null when there is none.
        foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            if (!f.IsLiteral && !f.IsInitOnly && f.FieldType.IsAssignableFrom(t)) return f;
        return null;
    }

    /// <summary>
    /// Matches by type name containing "Radial" in any case, and excludes this mod's own types.
    /// </summary>
    private static bool IsRadialType(Type t) =>
        t != null && t.Name.IndexOf("Radial", StringComparison.OrdinalIgnoreCase) >= 0
        && !(t.Namespace ?? "").StartsWith("ValheimLocalCoop");

    public static void Create()
    {
        // Clears any earlier copy so repeated calls never stack clones or duplicate list entries.
        Destroy();
        var hud = Hud.instance;
        Canvas hudRoot = null;
        if (hud != null) { var hudCanvas = hud.GetComponentInParent<Canvas>(); if (hudCanvas != null) hudRoot = hudCanvas.rootCanvas; }

        var all = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(b => b != null && IsRadialType(b.GetType())).ToList();
        foreach (var b in all)
        {
            var c = b.GetComponentInParent<Canvas>(true);
            SplitScreenPlugin.Log.LogInfo("Radial widget: " + b.GetType().Name + " on '" + b.gameObject.name
                + "' canvas=" + (c != null ? c.rootCanvas.name : "none")
                + " activeNow=" + b.isActiveAndEnabled);
        }

        MonoBehaviour manager = null;
        string where = "";
        // The first Hud instance field declared as a radial component with a non-null value
        // becomes the manager.
        if (hud != null)
            foreach (var f in typeof(Hud).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!typeof(Component).IsAssignableFrom(f.FieldType) || !IsRadialType(f.FieldType)) continue;
                var m = f.GetValue(hud) as MonoBehaviour;
                if (m != null && manager == null) { manager = m; where = "Hud." + f.Name; }
            }
        // Fallback: a radial behaviour that is the current value of its own type's static
        // self-reference.
        if (manager == null)
            foreach (var b in all)
            {
                var sf = SingletonField(b.GetType());
                if (sf != null && sf.GetValue(null) == b) { manager = b; where = "static " + b.GetType().Name + "." + sf.Name; break; }
            }
        // Without a manager nothing is cloned and Active stays false.
        if (manager == null)
        {
            SplitScreenPlugin.Log.LogInfo("Radial copy: no wheel manager found; using the shared-wheel fallback.");
            return;
        }
        var orig = manager.gameObject;

        // A wheel that shares its object with the HUD is not copied.
        bool boundToHud = orig.GetComponentInChildren<Hud>(true) != null || orig.GetComponentsInChildren<Transform>(true).Length > 600;
        if (boundToHud)
        {
            SplitScreenPlugin.Log.LogInfo("Radial copy: the wheel shares its object with the HUD; using the shared-wheel fallback.");
            return;
        }

        _static = SingletonField(manager.GetType());
        // The snapshot is restored in the finally block even if Instantiate throws, so static
        // state changed while cloning is put back.
        _snap = StaticSnapshot.Take(orig);
        GameObject root = null;
        try
        {
            root = UnityEngine.Object.Instantiate(orig, orig.transform.parent, false);
        }
        catch (Exception ex) { SplitScreenPlugin.Log.LogWarning("Radial copy failed: " + ex.Message); }
        finally { _snap.Restore(); }
        if (root == null) return;
        root.name = orig.name + "_P2";

        var copy = root.GetComponent(manager.GetType());
        // Without a manager component on the clone, the clone is discarded and nothing is
        // recorded.
        if (copy == null) { UnityEngine.Object.DestroyImmediate(root); _snap.Restore(); return; }

        _orig = manager; _copy = copy; _src = orig; _root = root;
        _restoreFrames = 3;
        // Every component under the clone is recorded so IsCopy can recognise it later.
        foreach (var c in root.GetComponentsInChildren<Component>(true)) if (c != null) _copyComps.Add(c);

        // Record the HUD fields that point at the original so they can be swapped to the copy.
        if (hud != null)
            foreach (var f in typeof(Hud).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Fields equal to the manager map to the copy and fields equal to its GameObject
                // map to the clone root; the three lists are added to together and stay
                // index-aligned.
                object v; try { v = f.GetValue(hud); } catch { continue; }
                object target = null;
                if (v == (object)manager) target = copy;
                else if (v == (object)orig) target = root;
                if (target == null) continue;
                _hudFields.Add(f); _hudOrig.Add(v); _hudCopy.Add(target);
            }

        // Wheel parts are the radial behaviours disabled at creation time, plus the manager if it
        // is disabled; OrigOpen and CopyOpen report a wheel open once any part becomes active and
        // enabled.
        foreach (var b in orig.GetComponentsInChildren<Behaviour>(true))
            if (b != null && IsRadialType(b.GetType()) && !b.isActiveAndEnabled) _origMenus.Add(b);
        foreach (var b in root.GetComponentsInChildren<Behaviour>(true))
            if (b != null && IsRadialType(b.GetType()) && !b.isActiveAndEnabled) _copyMenus.Add(b);
        if (!manager.isActiveAndEnabled) { _origMenus.Add(manager); _copyMenus.Add((Behaviour)copy); }

        var hc = orig.GetComponentInParent<Canvas>(true);
        _onHud = hc != null && hudRoot != null && hc.rootCanvas == hudRoot;

        _origGroup = orig.GetComponent<CanvasGroup>();
        // Only the original's added group is remembered, because the copy's group is destroyed
        // with the clone root.
        if (_origGroup == null) { _origGroup = orig.AddComponent<CanvasGroup>(); _origGroupAdded = true; }
        _copyGroup = root.GetComponent<CanvasGroup>();
        if (_copyGroup == null) _copyGroup = root.AddComponent<CanvasGroup>();
        // Off the HUD each wheel is wrapped and placed in its own player's viewport, and non-HUD
        // root canvases are switched to overlay; only the original's canvas mode is saved for
        // restoring.
        if (!_onHud)
        {
            var c1 = orig.GetComponentInParent<Canvas>(true);
            var c2 = root.GetComponentInParent<Canvas>(true);
            string was = c1 != null ? c1.rootCanvas.renderMode.ToString() : "none";
            // Every root canvas of the two wheels is switched to Screen Space - Overlay.
            foreach (var c in new[] { c1, c2 })
            {
                var rc = c != null ? c.rootCanvas : null;
                if (rc == null || rc == hudRoot) continue;
                if (rc.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    if (c == c1) { _layer1 = rc; _layer1Mode = rc.renderMode; _layer1Cam = rc.worldCamera; }
                    rc.renderMode = RenderMode.ScreenSpaceOverlay;
                }
            }
            bool sep = c1 != null && c2 != null && c1.rootCanvas != c2.rootCanvas;
            _wrap1.Wrap(orig.transform as RectTransform, SplitLayout.ViewportFor(0), 0.8f);
            _wrap2.Wrap(root.transform as RectTransform, SplitLayout.ViewportFor(1), 0.8f);
            _centred = true;
            Recentre();
            SplitScreenPlugin.Log.LogInfo("Radial layers: was " + was + ", now drawn on screen; separate per player="
                + sep + "; P1 wheel in left half, P2 wheel in right half.");
        }

        // Shared wheel graphics on the HUD get their own alpha group, shown only in the owner's pass.
        if (hudRoot != null)
        {
            // Top of each distinct shared root only.
            var tops = new List<Transform>();
            foreach (var t in hudRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                var nm = t.name;
                if (nm.IndexOf("radial", StringComparison.OrdinalIgnoreCase) < 0
                    && nm.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (t.IsChildOf(orig.transform) || t.IsChildOf(root.transform)) continue;
                if (tops.Any(f => t.IsChildOf(f))) continue;
                tops.RemoveAll(f => f.IsChildOf(t));
                tops.Add(t);
            }
            foreach (var t in tops)
            {
                var cg = t.GetComponent<CanvasGroup>();
                // Groups added here are destroyed in Destroy; groups that already existed only get
                // their alpha reset.
                if (cg == null) { cg = t.gameObject.AddComponent<CanvasGroup>(); _sharedAdded.Add(cg); }
                _shared.Add(cg);
                SplitScreenPlugin.Log.LogInfo("Shared wheel graphic: '" + t.name + "'");
            }
        }

        FixPlayer(LocalPlayerManager.Players[1]);
        SplitScreenPlugin.Log.LogInfo("Player 2 radial wheel created (" + where + ", HUD fields " + _hudFields.Count
            + ", wheel parts " + _origMenus.Count + ", shared graphics " + _shared.Count
            + ", on HUD=" + _onHud + ").");
    }

    // Point any field of the player that references the original at the copy.
    public static void FixPlayer(Player p2)
    {
        // Fields holding the original manager get the copy when their type allows it, and fields
        // holding its GameObject get the clone root. A failing field is skipped without affecting
        // the rest.
        if (!Active || p2 == null) return;
        foreach (var f in typeof(Player).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            try
            {
                var v = f.GetValue(p2);
                if (v == (object)_orig && f.FieldType.IsAssignableFrom(_copy.GetType()))
                    f.SetValue(p2, _copy);
                else if (v == (object)_src && f.FieldType == typeof(GameObject))
                    f.SetValue(p2, _root);
            }
            catch { }
        }
    }

    // Swap which wheel instance the static field and the HUD point at.
    public static object[] SwapTo(bool copy)
    {
        // prev[0] holds the static field's old value and prev[i + 1] the old value of HUD field i;
        // pass it to Restore to undo the swap.
        var prev = new object[1 + _hudFields.Count];
        try
        {
            if (_static != null)
            { prev[0] = _static.GetValue(null); _static.SetValue(null, copy ? _copy : _orig); }
            var hud = Hud.instance;
            if (hud != null)
                for (int i = 0; i < _hudFields.Count; i++)
                { prev[i + 1] = _hudFields[i].GetValue(hud); _hudFields[i].SetValue(hud, copy ? _hudCopy[i] : _hudOrig[i]); }
        }
        catch { }
        return prev;
    }

    public static void Restore(object[] prev)
    {
        if (prev == null) return;
        try
        {
            if (_static != null) _static.SetValue(null, prev[0]);
            var hud = Hud.instance;
            if (hud != null)
                for (int i = 0; i < _hudFields.Count && i + 1 < prev.Length; i++)
                    _hudFields[i].SetValue(hud, prev[i + 1]);
        }
        catch { }
    }

    public static void SetPass(int pass)
    {
        if (!Active) return;
        var own = LastOwner;
        if (_onHud)
        {
            // Each wheel is visible only in its own slot's pass and only while that slot owns it.
            // With LastOwner 1, pass 0 hides both wheels, and pass 1 shows the copy and the shared
            // graphics.
            if (_origGroup != null) _origGroup.alpha = pass == 0 && own == 0 ? 1f : 0f;
            if (_copyGroup != null) _copyGroup.alpha = pass == 1 && own == 1 ? 1f : 0f;
        }
        // Shared graphics follow the owner whether or not the wheels sit on the HUD.
        float a = pass == own ? 1f : 0f;
        foreach (var g in _shared) if (g != null) g.alpha = a;
    }

    public static void Recentre()
    {
        // Does nothing until Create has wrapped the wheels.
        if (!_centred) return;
        Place(_wrap1.Wrapper, SplitLayout.ViewportFor(0));
        Place(_wrap2.Wrapper, SplitLayout.ViewportFor(1));
    }
    /// <summary>
    /// Stretches the wrapper over its parent, then moves its centre to the viewport centre. For a
    /// 1920x1080 parent and a viewport centred at (0.25, 0.5), the target is (-480, 0).
    /// </summary>
    private static void Place(RectTransform w, Rect vp)
    {
        if (w == null) return;
        var p = w.parent as RectTransform;
        if (p == null) return;
        var psz = p.rect.size;
        w.anchorMin = Vector2.zero; w.anchorMax = Vector2.one;
        w.pivot = new Vector2(0.5f, 0.5f); w.sizeDelta = Vector2.zero;
        var target = new Vector2((vp.center.x - 0.5f) * psz.x, (vp.center.y - 0.5f) * psz.y);
        if (w.anchoredPosition != target) w.anchoredPosition = target;
    }

    public static void TickRestore()
    {
        Recentre();
        // Reapplies the snapshot only on calls where LocalPlayerManager.Depth is zero, so the
        // three restores may fall on later frames.
        if (_restoreFrames > 0 && _snap != null && LocalPlayerManager.Depth == 0)
        { _restoreFrames--; _snap.Restore(); }
    }

    public static void Destroy()
    {
        // Unwraps before the clone root is destroyed and restores the saved canvas mode before the
        // references are cleared.
        _centred = false;
        _wrap1.Unwrap();
        _wrap2.Unwrap();
        if (_layer1 != null)
        {
            _layer1.renderMode = _layer1Mode; _layer1.worldCamera = _layer1Cam; _layer1 = null;
        }
        if (_root != null)
        {
            _copy = null;
            try { UnityEngine.Object.DestroyImmediate(_root); }
            catch { }
            if (_snap != null) _snap.Restore();
        }
        if (_origGroup != null)
        {
            _origGroup.alpha = 1f; // never leave the original's wheel hidden
            if (_origGroupAdded) UnityEngine.Object.DestroyImmediate(_origGroup);
        }
        foreach (var g in _shared) if (g != null) g.alpha = 1f;
        foreach (var g in _sharedAdded) if (g != null) UnityEngine.Object.DestroyImmediate(g);
        _shared.Clear(); _sharedAdded.Clear();
        // Points the manager's static field back at the original whatever SwapTo last left in it.
        if (_static != null && _orig != null)
            try { _static.SetValue(null, _orig); }
            catch { }
        _orig = null; _copy = null; _src = null; _root = null; _static = null;
        _hudFields.Clear(); _hudOrig.Clear(); _hudCopy.Clear();
        _copyComps.Clear(); _origMenus.Clear(); _copyMenus.Clear();
        _origGroup = null; _copyGroup = null; _origGroupAdded = false;
        _restoreFrames = 0;
    }

    /// <summary>
    /// These three lists are index-aligned: field, original value and replacement value.
    /// </summary>
    private static readonly List<FieldInfo> _hudFields = new List<FieldInfo>();
    private static readonly List<object> _hudOrig = new List<object>();
    private static readonly List<object> _hudCopy = new List<object>();
    private static readonly HashSet<Component> _copyComps = new HashSet<Component>();
    private static readonly List<Behaviour> _origMenus = new List<Behaviour>();
    private static readonly List<Behaviour> _copyMenus = new List<Behaviour>();
    private static readonly List<CanvasGroup> _shared = new List<CanvasGroup>();
    private static readonly List<CanvasGroup> _sharedAdded = new List<CanvasGroup>();

    /// <summary>
    /// Wrappers for slot 0 (original) and slot 1 (copy); _centred records whether they are in use.
    /// </summary>
    private static readonly HalfWrap _wrap1 = new HalfWrap();
    private static readonly HalfWrap _wrap2 = new HalfWrap();
    private static bool _centred;
}
