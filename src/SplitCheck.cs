/*
 * Checks, about once a second of unscaled time, that the two local players stay separate, and
 * wraps game update methods in a per-player scope. Tick throttles the check and skips it while a
 * scope is open. Run compares the players' inventories, the inventory each window's player grid
 * shows and HotbarState.Report, rewrites a window title that does not match its player, and logs
 * only when the summary line differs from the last one. The patches open a scope around
 * Hud.Update/LateUpdate for MenuNav.Owner and around HotkeyBar.Update for player 0, closing it in
 * a finalizer. The guard patch cancels UseHotbarItem from outside that player's scope and counts
 * it through Blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimLocalCoop;

// Per-player correctness, checked continuously instead of trusted:
//   1. the two players' inventories are separate objects;
//   2. each open inventory window shows that player's own items - the
//      player grid's m_inventory is his inventory;
//   3. the title over his window carries his name (put right if not);
//   4. the hotbars share no slot objects;
//   5. every input aimed at the other player's hotbar that was blocked is
//      counted.
// The logged line changes only when the state does, so a clean session
// stays quiet.
static class SplitCheck
{
    private static readonly FieldInfo _grid = Refl.Field(typeof(InventoryGui), "m_playerGrid");
    private static readonly FieldInfo _name = Refl.Field(typeof(InventoryGui), "m_playerName");
    /// <summary>
    /// Resolved lazily from the first player grid's runtime type and then reused for both windows.
    /// </summary>
    private static FieldInfo _gridInv;
    private static float _next, _nextBlockLog;
    private static int _blocked;
    private static string _last = "";

    /// <summary>
    /// Counts every call but logs at most once per second of unscaled time. The count in each
    /// logged line includes the calls that were not logged.
    /// </summary>
    public static void Blocked(string what)
    {
        _blocked++;
        if (Time.unscaledTime < _nextBlockLog) return;
        _nextBlockLog = Time.unscaledTime + 1f;
        SplitScreenPlugin.Log.LogWarning("[check] BLOCKED: " + what + " (" + _blocked + " so far)");
    }

    private static InventoryGui GuiFor(int slot)
    {
        if (!InvClone.Active) return null;
        return slot == 0 ? InvClone.Gui1 : InvClone.Gui2;
    }

    /// <summary>
    /// Returns the Inventory the player grid is bound to, or null when any link is missing, which
    /// Run reports as not drawn yet.
    /// </summary>
    private static Inventory Shown(InventoryGui gui)
    {
        if (gui == null || _grid == null) return null;
        var grid = _grid.GetValue(gui) as Component;
        if (grid == null) return null;
        if (_gridInv == null) _gridInv = Refl.Field(grid.GetType(), "m_inventory");
        return _gridInv != null ? _gridInv.GetValue(grid) as Inventory : null;
    }

    private static string Owner(int slot)
    {
        var p = LocalPlayerManager.Players[slot];
        if (p == null) return null;
        // Player 2's expected name comes from CharacterSlot.DisplayName rather than from the
        // Player object.
        return slot == 1 ? CharacterSlot.DisplayName : p.GetPlayerName();
    }

    private static void FixTitle(InventoryGui gui, int slot)
    {
        if (gui == null || _name == null) return;
        var title = _name.GetValue(gui) as TMP_Text;
        var owner = Owner(slot);
        if (title == null || string.IsNullOrEmpty(owner)) return;
        // The comparison ignores case, so a title that differs only in case is left as it is; any
        // other mismatch is replaced outright.
        if (!string.Equals(title.text, owner, StringComparison.OrdinalIgnoreCase)) title.text = owner;
    }

    public static void Tick()
    {
        // Unscaled time keeps the check running while the time scale is zero, and the check is
        // skipped while any player scope is open.
        if (Time.unscaledTime < _next || LocalPlayerManager.Depth != 0) return;
        _next = Time.unscaledTime + 1f;
        Run(false);
    }

    /// <summary>
    /// always forces the line to be logged even when unchanged. The early return when a player is
    /// missing leaves _last as it is, so the first full check afterwards logs only if its line
    /// differs.
    /// </summary>
    public static void Run(bool always)
    {
        try
        {
            var p1 = LocalPlayerManager.Players[0];
            var p2 = LocalPlayerManager.Players[1];
            if (p1 == null || p2 == null) return;
            var parts = new List<string>();
            var failed = false;
            var inv1 = p1.GetInventory();
            var inv2 = p2.GetInventory();
            // A null inventory on either side is reported the same way as a shared one.
            if (inv1 == null || inv2 == null || inv1 == inv2)
            {
                failed = true;
                parts.Add("FAIL: players share one inventory");
            }
            else parts.Add("inventories separate");

            for (var slot = 0; slot < 2; slot++)
            {
                var gui = GuiFor(slot);
                if (gui == null) continue;
                FixTitle(gui, slot);
                var shown = Shown(gui);
                var own = slot == 0 ? inv1 : inv2;
                var other = slot == 0 ? inv2 : inv1;
                var n = slot + 1;
                // Four outcomes per window: not bound yet, own inventory, the other player's (a
                // failure), or any other inventory such as an open container. For example, slot 1
                // showing inv1 gives "FAIL: P2 window shows P1's items".
                if (shown == null) parts.Add("P" + n + " window: not drawn yet");
                else if (shown == own) parts.Add("P" + n + " window shows P" + n + "'s items");
                else if (shown == other)
                {
                    failed = true;
                    parts.Add("FAIL: P" + n + " window shows P" + (slot == 0 ? 2 : 1) + "'s items");
                }
                else parts.Add("P" + n + " window shows a container/other inventory");
            }

            if (HudMirror.Active && HudMirror.Bars.Count > 0)
            {
                var report = HotbarState.Report(HudMirror.Bars, out var ok);
                if (!ok)
                {
                    failed = true;
                    parts.Add("FAIL: hotbars share slots (" + report + ")");
                }
                else parts.Add("hotbars: " + report);
            }

            // The blocked count is cumulative, so each new block changes this part and the next
            // check logs the line again.
            parts.Add(_blocked == 0 ? "no cross-player input" : "cross-player input blocked " + _blocked + "x");
            var line = string.Join("; ", parts.ToArray());
            if (always || line != _last)
            {
                _last = line;
                if (failed) SplitScreenPlugin.Log.LogWarning("[check] " + line);
                else SplitScreenPlugin.Log.LogInfo("[check] OK - " + line);
            }
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("[check] could not run: " + e.Message); }
    }
}

// Hud.Update and Hud.LateUpdate run in the scope of the player who owns the
// menus, whenever a second player has joined and no scope is open yet.
[HarmonyPatch]
static class HudContextPatch
{
    static bool Prepare() => TargetMethods().Any();

    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "Update", "LateUpdate" })
        {
            var m = Refl.DeclaredMethod(typeof(Hud), name, Type.EmptyTypes);
            if (m != null) yield return m;
        }
    }

    /// <summary>
    /// Runs before other prefixes, so the scope is already open when they run.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(out bool __state)
    {
        __state = false;
        // Opens a scope only when none is open, so a Hud update reached from inside a player's
        // scope keeps that scope. __state records whether this prefix must close it.
        if (!LocalPlayerManager.Joined || LocalPlayerManager.Depth > 0 || LocalPlayerManager.Players[1] == null) return;
        LocalPlayerManager.Enter(MenuNav.Owner);
        __state = true;
    }

    /// <summary>
    /// A finalizer runs even when the method throws, so Enter and Exit stay paired. Returning
    /// __exception lets the original exception propagate unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state)
        {
            LocalPlayerManager.Exit();
            // Called only after the scope is closed, and its errors are swallowed so they cannot
            // replace the Hud exception.
            try { MenuNav.CheckSession(); } catch { }
        }
        return __exception;
    }
}

// HotkeyBar.Update runs in P1's scope whenever a second player has joined and
// no scope is open yet.
[HarmonyPatch]
static class HotbarContextPatch
{
    static bool Prepare() => TargetMethods().Any();

    static IEnumerable<MethodBase> TargetMethods()
    {
        var t = AccessTools.TypeByName("HotkeyBar");
        if (t == null) yield break;
        var m = Refl.DeclaredMethod(t, "Update");
        if (m != null) yield return m;
    }

    static void Prefix(out bool __state)
    {
        __state = false;
        if (!LocalPlayerManager.Joined || LocalPlayerManager.Depth > 0 || LocalPlayerManager.Players[1] == null) return;
        // Always player 0's scope, unlike the Hud patch, which uses the menu owner.
        LocalPlayerManager.Enter(0);
        __state = true;
    }

    static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state) LocalPlayerManager.Exit();
        return __exception;
    }
}

// A player's hotbar may only be used from his own scope; outside any scope
// only P1's is allowed. Anything else is blocked and counted.
[HarmonyPatch]
static class HotbarUseGuardPatch
{
    static bool Prepare() => TargetMethods().Any();

    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var m in AccessTools.GetDeclaredMethods(typeof(Player)))
            if (m.Name == "UseHotbarItem" && !m.IsStatic) yield return m;
    }

    /// <summary>
    /// Returning true lets the game's method run, and players in neither local slot are not
    /// guarded. Outside any scope active is -1, which may use only P1's bar. For example, P2's bar
    /// used with no scope open logs "P?'s input tried to use P2's hotbar" and the call is
    /// cancelled.
    /// </summary>
    static bool Prefix(Player __instance)
    {
        if (!LocalPlayerManager.Joined || LocalPlayerManager.Players[1] == null) return true;
        var target = __instance == LocalPlayerManager.Players[1] ? 1
                   : __instance == LocalPlayerManager.Players[0] ? 0 : -1;
        if (target < 0) return true;
        var active = LocalPlayerManager.Depth > 0 ? LocalPlayerManager.ActiveSlot : -1;
        if (active == target || (active < 0 && target == 0)) return true;
        SplitCheck.Blocked("P" + (active + 1 < 1 ? "?" : (active + 1).ToString()) +
                           "'s input tried to use P" + (target + 1) + "'s hotbar");
        return false;
    }
}
