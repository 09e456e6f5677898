/*
 * Keeps two players' hotbar state apart on bar components that both of them use, working by
 * reflection over each bar's type. SwapToP2 saves a bar's writable primitive and enum fields and
 * its List<> fields as P1's, loads P2's saved values and installs P2's lists, hiding P1's slot
 * GameObjects and showing P2's. SwapBackToP1 does the reverse and has an effect on a bar only
 * after a SwapToP2 for that bar. Only objects this class itself deactivated are ever reactivated.
 * Reset destroys P2's slot objects, reactivates the rest and clears all state, while Report counts
 * slot objects found in both sides' lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop;

// The hotbar is ONE set of slot objects shared by both players. While P2 holds
// it, its primitive/enum fields and its entry lists are swapped for P2's own;
// swapping back puts P1's set in place again. P1's slot objects are hidden
// while P2's are shown and the other way round, so the two sides never share
// a slot object - Report checks exactly that.
internal static class HotbarState
{
    /// <summary>
    /// Reflection caches keyed by component type: writable primitive/enum fields, List&lt;&gt;
    /// fields, and the GameObject field used for plain element objects. A null is cached too, so a
    /// type with no GameObject field is not searched again.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo[]> _values = new Dictionary<Type, FieldInfo[]>();
    private static readonly Dictionary<Type, FieldInfo[]> _lists = new Dictionary<Type, FieldInfo[]>();
    private static readonly Dictionary<Type, FieldInfo> _goField = new Dictionary<Type, FieldInfo>();

    private static FieldInfo[] ValueFields(Type t)
    {
        if (_values.TryGetValue(t, out FieldInfo[] a)) return a;
        var l = new List<FieldInfo>();
        // Walks the type and its bases up to but excluding MonoBehaviour, with DeclaredOnly so
        // each inherited field appears once. Readonly fields are left out of the swap. The array
        // order is fixed per type, and SaveValues and LoadValues match values to fields by that
        // index.
        for (var d = t; d != null && d != typeof(MonoBehaviour); d = d.BaseType)
            foreach (var f in d.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                          BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && (f.FieldType.IsPrimitive || f.FieldType.IsEnum)) l.Add(f);
        a = l.ToArray();
        _values[t] = a;
        return a;
    }

    private static FieldInfo[] ListFields(Type t)
    {
        if (_lists.TryGetValue(t, out FieldInfo[] a)) return a;
        var l = new List<FieldInfo>();
        // Only fields whose declared type is a constructed List<T> count, so an array or
        // IList-typed field is not swapped.
        for (var d = t; d != null && d != typeof(MonoBehaviour); d = d.BaseType)
            foreach (var f in d.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                          BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    l.Add(f);
        a = l.ToArray();
        _lists[t] = a;
        return a;
    }

    /// <summary>
    /// Saved field values per bar and per player, stored in ValueFields order.
    /// </summary>
    private static readonly Dictionary<Component, object[]> _p1 = new Dictionary<Component, object[]>();
    private static readonly Dictionary<Component, object[]> _p2 = new Dictionary<Component, object[]>();

    // Each side's entry lists as well as its values.
    private static readonly Dictionary<Component, object[]> _p1Lists = new Dictionary<Component, object[]>();
    private static readonly Dictionary<Component, object[]> _p2Lists = new Dictionary<Component, object[]>();
    /// <summary>
    /// Slot objects this class deactivated. SetShown reactivates only these, so a slot the game
    /// itself turned off stays off.
    /// </summary>
    private static readonly HashSet<GameObject> _hidden = new HashSet<GameObject>();

    // Only an element's own GameObject that lives under this bar counts.
    private static GameObject SlotGo(Component bar, object item)
    {
        var go = ElementGo(item);
        // Returns null for prefab assets (no valid scene), destroyed bars and objects outside the
        // bar, so hiding and destroying only reach objects the bar holds.
        if (go == null || !go.scene.IsValid() || !bar) return null;
        return go.transform.IsChildOf(bar.transform) ? go : null;
    }

    // Elements may be GameObjects, components or plain objects; for the
    // latter the first GameObject-typed field is used, cached per type.
    private static GameObject ElementGo(object item)
    {
        if (item == null) return null;
        if (item is GameObject go) return go;
        if (item is Component c) return c.gameObject;
        var t = item.GetType();
        if (!_goField.TryGetValue(t, out FieldInfo f))
        {
            f = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                 .FirstOrDefault(x => x.FieldType == typeof(GameObject));
            _goField[t] = f;
        }
        return f != null ? f.GetValue(item) as GameObject : null;
    }

    private static void SetShown(Component bar, object list, bool shown)
    {
        // Each argument is one list field's value, and anything that is not an IList is ignored.
        if (!(list is IList items)) return;
        foreach (var item in items)
        {
            var go = SlotGo(bar, item);
            if (go == null) continue;
            if (!shown)
            {
                // Only an active object is recorded, so an object that was already inactive is
                // neither added to _hidden nor turned on later.
                if (go.activeSelf) { go.SetActive(false); _hidden.Add(go); }
            }
            else if (_hidden.Remove(go)) go.SetActive(true);
        }
    }

    private static void SaveValues(Component c, Dictionary<Component, object[]> into)
    {
        var f = ValueFields(c.GetType());
        // Reuses the saved array unless there is none yet or its length differs from the current
        // field count.
        if (!into.TryGetValue(c, out var a) || a.Length != f.Length)
        {
            a = new object[f.Length];
            into[c] = a;
        }
        for (var i = 0; i < f.Length; i++) a[i] = f[i].GetValue(c);
    }

    private static void LoadValues(Component c, Dictionary<Component, object[]> from)
    {
        // With nothing saved for this side yet, as on P2's first swap, the live values stay as
        // they are, so P2 starts from P1's values, m_selected included.
        if (!from.TryGetValue(c, out var a)) return;
        var f = ValueFields(c.GetType());
        // Bounded by both lengths, so a mismatched array loads only the overlapping fields.
        for (var i = 0; i < f.Length && i < a.Length; i++) f[i].SetValue(c, a[i]);
    }

    private static object[] CurrentLists(Component c)
    {
        var f = ListFields(c.GetType());
        var r = new object[f.Length];
        // Captures the List instances themselves, not copies, and SetLists later puts those same
        // instances back.
        for (var i = 0; i < f.Length; i++) r[i] = f[i].GetValue(c);
        return r;
    }

    private static void SetLists(Component c, object[] v)
    {
        var f = ListFields(c.GetType());
        for (var i = 0; i < f.Length && i < v.Length; i++) f[i].SetValue(c, v[i]);
    }

    /// <summary>
    /// Expects P1's state to be live on the bars. An exception ends the loop and is logged, so bars
    /// after the failing one keep P1's state.
    /// </summary>
    public static void SwapToP2(List<KeyValuePair<Component, MethodInfo>> bars)
    {
        try
        {
            foreach (var pair in bars)
            {
                var bar = pair.Key;
                if (!bar) continue;
                SaveValues(bar, _p1);
                LoadValues(bar, _p2);

                var p1Els = CurrentLists(bar);
                // Overwritten on each swap with the lists currently on the bar, which are P1's own
                // after a SwapBackToP1.
                _p1Lists[bar] = p1Els;
                if (!_p2Lists.TryGetValue(bar, out var p2Els))
                {
                    // First swap: P2 gets fresh, empty lists - never a copy of
                    // P1's, so nothing is shared.
                    var f = ListFields(bar.GetType());
                    p2Els = new object[f.Length];
                    for (var i = 0; i < f.Length; i++)
                        p2Els[i] = Activator.CreateInstance(f[i].FieldType);
                    _p2Lists[bar] = p2Els;
                }
                // Each element of p1Els is one list field's value and is passed whole to SetShown.
                foreach (var item in (IList)p1Els) SetShown(bar, item, false);
                foreach (var item in (IList)p2Els) SetShown(bar, item, true);
                SetLists(bar, p2Els);
            }
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Hotbar swap failed: " + e.Message); }
    }

    /// <summary>
    /// Mirrors SwapToP2. P2's live values and lists are saved before P1's are restored, so what the
    /// game changed while P2 held the bar is what P2 gets on the next SwapToP2.
    /// </summary>
    public static void SwapBackToP1(List<KeyValuePair<Component, MethodInfo>> bars)
    {
        try
        {
            foreach (var pair in bars)
            {
                var bar = pair.Key;
                // With no earlier swap to P2 there is nothing of P1's to restore and the live
                // values and lists are P1's own, so the bar is left alone.
                if (!bar || !_p1Lists.ContainsKey(bar)) continue;
                SaveValues(bar, _p2);
                LoadValues(bar, _p1);
                // Retire what is showing now, and put back only P1's own
                // entries.
                var p2Now = CurrentLists(bar);
                // Replaces P2's stored lists with the ones the bar holds now, so any list the bar
                // was given while P2 held it is the one restored next time.
                _p2Lists[bar] = p2Now;
                if (_p1Lists.TryGetValue(bar, out var p1Els))
                {
                    foreach (var item in (IList)p2Now) SetShown(bar, item, false);
                    foreach (var item in (IList)p1Els) SetShown(bar, item, true);
                    SetLists(bar, p1Els);
                }
            }
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Hotbar swap back failed: " + e.Message); }
    }

    /// <summary>
    /// Ends the split. Each P2 slot object still under its bar is removed from _hidden and
    /// destroyed first, so the reactivation pass that follows turns on only the remaining hidden
    /// objects. Errors are swallowed so that Clear always runs.
    /// </summary>
    public static void Reset(List<KeyValuePair<Component, MethodInfo>> bars)
    {
        try
        {
            foreach (var kv in _p2Lists)
                foreach (var list in kv.Value)
                {
                    if (!(list is IList items) || !kv.Key) continue;
                    foreach (var obj in items)
                    {
                        var go = SlotGo(kv.Key, obj);
                        if (go != null) { _hidden.Remove(go); UnityEngine.Object.Destroy(go); }
                    }
                }
            foreach (var go in _hidden) if (go != null) go.SetActive(true);
        }
        catch { }
        Clear();
    }

    /// <summary>
    /// Drops all saved state without touching any GameObject.
    /// </summary>
    public static void Clear()
    {
        _p1.Clear();
        _p2.Clear();
        _p1Lists.Clear();
        _p2Lists.Clear();
        _hidden.Clear();
    }

    // A hotbar's icons are drawn from what it was last told, not from live
    // state, so after a swap one UpdateIcons for the given player puts every
    // icon right.
    private static readonly Dictionary<Type, MethodInfo> _updateIcons = new Dictionary<Type, MethodInfo>();

    /// <summary>
    /// Looks up, once per bar type, a declared UpdateIcons that takes exactly one Player and calls
    /// it with p. Bars without such a method are skipped, and exceptions it throws are swallowed.
    /// </summary>
    public static void RefreshIcons(List<KeyValuePair<Component, MethodInfo>> bars, Player p)
    {
        if (p == null) return;
        foreach (var pair in bars)
        {
            var bar = pair.Key;
            if (!bar) continue;
            if (!_updateIcons.TryGetValue(bar.GetType(), out MethodInfo m))
            {
                m = AccessTools.GetDeclaredMethods(bar.GetType()).FirstOrDefault(
                        x => x.Name == "UpdateIcons" && x.GetParameters().Length == 1 &&
                             x.GetParameters()[0].ParameterType == typeof(Player));
                _updateIcons[bar.GetType()] = m;
            }
            if (m == null) continue;
            try { m.Invoke(bar, new object[] { p }); } catch { }
        }
    }

    /// <summary>
    /// Collects the slot objects under the bar from every list. Null lists, from a side that was
    /// never swapped, give an empty set.
    /// </summary>
    private static HashSet<GameObject> Gos(Component bar, object[] lists)
    {
        var s = new HashSet<GameObject>();
        if (lists == null) return s;
        foreach (var l in lists)
        {
            if (!(l is IList items)) continue;
            foreach (var item in items)
            {
                var go = SlotGo(bar, item);
                if (go != null) s.Add(go);
            }
        }
        return s;
    }

    /// <summary>
    /// Reads m_selected from a side's saved values for Report. Returns "?" when that side has
    /// nothing saved or the type has no such field.
    /// </summary>
    private static string Selected(Component c, Dictionary<Component, object[]> d)
    {
        if (!d.TryGetValue(c, out var a)) return "?";
        var f = ValueFields(c.GetType());
        for (var i = 0; i < f.Length && i < a.Length; i++)
            if (f[i].Name == "m_selected") return Convert.ToString(a[i]);
        return "?";
    }

    /// <summary>
    /// ok turns false as soon as any bar has an object in both sides' sets. For example, P1 with 8
    /// slots and P2 with 8, one of them also in P1's, gives shared 1. Before any swap p2 is null,
    /// so shared is 0.
    /// </summary>
    public static string Report(List<KeyValuePair<Component, MethodInfo>> bars, out bool ok)
    {
        ok = true;
        var sb = new System.Text.StringBuilder();
        foreach (var pair in bars)
        {
            var bar = pair.Key;
            if (!bar) continue;
            _p1Lists.TryGetValue(bar, out var p1);
            _p2Lists.TryGetValue(bar, out var p2);
            var a = Gos(bar, p1);
            var b = Gos(bar, p2);
            var shared = a.Count(b.Contains);
            if (shared > 0) ok = false;
            sb.Append("P1 ").Append(a.Count).Append(" slots (selected ").Append(Selected(bar, _p1))
              .Append("), P2 ").Append(b.Count).Append(" slots (selected ").Append(Selected(bar, _p2))
              .Append("), shared slot objects: ").Append(shared);
        }
        return sb.ToString();
    }
}
