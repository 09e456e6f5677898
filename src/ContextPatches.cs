using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimLocalCoop;

/// <summary>
/// On Player.Update/FixedUpdate/LateUpdate/OnDeath and PlayerController.FixedUpdate/LateUpdate, the
/// context of the player owning the instance is entered for the whole method and left afterwards.
/// </summary>
[HarmonyPatch]
internal static class ContextPatches
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var wanted = new List<KeyValuePair<Type, string>>
        {
            new(typeof(Player), "Update"),
            new(typeof(Player), "FixedUpdate"),
            new(typeof(Player), "LateUpdate"),
            new(typeof(Player), "OnDeath"),
            new(typeof(PlayerController), "FixedUpdate"),
            new(typeof(PlayerController), "LateUpdate"),
        };
        foreach (var kv in wanted)
        {
            var m = Refl.DeclaredMethod(kv.Key, kv.Value);
            // A method missing from this game build is skipped with a warning, so the rest of the
            // patches still apply.
            if (m != null) yield return m;
            else SplitScreenPlugin.Log.LogWarning("Not found (skipped): " + kv.Key.Name + "." + kv.Value);
        }
    }

    private static bool Prefix(object __instance, out bool __state)
    {
        // __state records whether a context was entered, so Finalizer calls Exit only when Enter
        // really happened.
        __state = LocalPlayerManager.EnterFor(__instance);
        return true;
    }

    // Leave the context entered in Prefix even when the original method throws.
    private static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state) LocalPlayerManager.Exit();
        // The exception is returned unchanged, so Harmony rethrows it after the context has been
        // left.
        return __exception;
    }
}

/// <summary>
/// No input while a picker is open or while the active slot's menu or backpack is up. In Player 2's
/// context, his input depends on his own life, inventory and radial menu.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class TakeInputPatch
{
    private static bool Prefix(ref bool __result)
    {
        // While a picker is open, no character reads input, whichever context is active.
        if (DevicePicker.Active || CharacterPicker.Active)
        {
            __result = false;
            return false;
        }
        // A slot whose menu takes the input gets none for its character.
        if (LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0 && UiInput.Blocks(LocalPlayerManager.ActiveSlot))
        {
            __result = false;
            return false;
        }
        // An open backpack idles its owner.
        if (LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0 && Backpack.Open[LocalPlayerManager.ActiveSlot])
        {
            __result = false;
            return false;
        }
        // Outside Player 2's context, the game's own TakeInput decides.
        if (!LocalPlayerManager.Joined || LocalPlayerManager.Depth == 0 || LocalPlayerManager.ActiveSlot != 1) return true;

        var p2 = LocalPlayerManager.Players[1];
        // With cloned GUIs, the GUI now installed is Player 2's own. With one shared widget, it
        // blocks Player 2 only when he owns it.
        bool invOpen = InvClone.Active ? InventoryGui.IsVisible()
                                       : (InventoryGui.IsVisible() && LocalPlayerManager.InventoryOwner == 1);
        bool radialOpen = RadialCopy.Active ? RadialCopy.CopyOpen() : (RadialState.Open() && RadialState.Owner == 1);

        // This replaces the original check entirely, so Player 1's open menus never block Player
        // 2.
        __result = p2 != null && !p2.IsDead() && !invOpen && !radialOpen;
        return false;
    }

    // Player 2's radial on the shared radial menu must not cut off Player 1's input.
    private static void Postfix(ref bool __result)
    {
        // Player 1's input is put back on only when the shared radial menu belongs to Player 2 and
        // nothing of Player 1's own is open.
        if (!__result && LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0
            && LocalPlayerManager.ActiveSlot == 0 && !DevicePicker.Active && !CharacterPicker.Active
            && !Backpack.Open[0] && !RadialCopy.Active && RadialState.Open() && RadialState.Owner == 1
            && !Menu.IsVisible() && !Minimap.IsOpen() && !InvClone.IsVisibleSafe(0))
        {
            var p1 = LocalPlayerManager.Players[0];
            if (p1 != null && !p1.IsDead()) { __result = true; return; }
        }

        // The shared-inventory case below applies only with one shared widget and inside Player
        // 1's context.
        if (__result || DevicePicker.Active || CharacterPicker.Active || !LocalPlayerManager.Joined || LocalPlayerManager.Depth == 0
            || LocalPlayerManager.ActiveSlot != 0 || Backpack.Open[0] || InvClone.Active) return;

        // Likewise, Player 2 owning the shared inventory widget leaves Player 1's input on.
        if (InventoryGui.IsVisible() && LocalPlayerManager.InventoryOwner == 1
            && !Menu.IsVisible() && !Minimap.IsOpen())
        {
            var p1 = LocalPlayerManager.Players[0];
            if (p1 != null && !p1.IsDead()) __result = true;
        }
    }
}

/// <summary>With one shared widget, an inventory owned by the other player does not count for this one.</summary>
[HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
internal static class InInventoryEtcPatch
{
    private static void Postfix(ref bool __result)
    {
        if (InvClone.Active) return; // independent widgets: each player's own GUI answers
        // Open menus and the map still block both players; only the inventory widget is ignored
        // for its non-owner.
        if (__result && LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0
            && InventoryGui.IsVisible() && LocalPlayerManager.InventoryOwner != LocalPlayerManager.ActiveSlot
            && !Menu.IsVisible() && !Minimap.IsOpen()) __result = false;
    }
}

/// <summary>
/// Sets the hardware cursor after the game's own capture pass: free for pickers, the keyboard player's
/// menus and backpack, Alt, and the inventory of the keyboard player; locked when a pad player owns it.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class MouseCapturePatch
{
    private static void Postfix()
    {
        if (DevicePicker.Active || CharacterPicker.Active || NameEntry.Active)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }
        // Before Player 2 joins, the game's own cursor handling is left as it is.
        if (!LocalPlayerManager.Joined) return;

        // The keyboard player's open menu or backpack frees the cursor.
        if (UiInput.KbmSlot >= 0 && VMenus.AnyFor(UiInput.KbmSlot))
        {
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return;
        }
        // This is the slot using keyboard and mouse, or -1 when both players use pads.
        int kbmOwner = DeviceMap.IsKbm(0) ? 0 : (DeviceMap.IsKbm(1) ? 1 : -1);
        if (kbmOwner >= 0 && Backpack.Open[kbmOwner])
        {
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return;
        }

        // Holding Alt frees the cursor.
        var kb = Keyboard.current;
        if (kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) && !Menu.IsVisible())
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }

        if (InvClone.Active)
        {
            // When both players use pads, Player 2's open GUI frees the cursor so the mouse can
            // help if MouseUse allows it.
            if (kbmOwner < 0 && MouseUse.HelpAllowed && InvClone.IsVisible(InvClone.Gui2) && !Menu.IsVisible())
            {
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                return;
            }
            // With cloned GUIs, the cursor is changed here only when Player 2 has the keyboard;
            // otherwise the game's handling stands.
            if (kbmOwner != 1) return;
            bool help = InvClone.IsVisible(InvClone.Gui2);
            if (help) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            else if (!Menu.IsVisible() && !Minimap.IsOpen()) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            return;
        }

        // Shared widget owned by a pad player: keep the cursor locked unless a menu or the map is open.
        if (!InventoryGui.IsVisible()) return;
        if (!DeviceMap.IsKbm(LocalPlayerManager.InventoryOwner) && !Menu.IsVisible() && !Minimap.IsOpen())
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}

/// <summary>In Player 2's context a respawn request only schedules Player 2's respawn.</summary>
[HarmonyPatch(typeof(Game), "RequestRespawn")]
internal static class RequestRespawnPatch
{
    private static bool Prefix()
    {
        // Inside Player 2's context, the game's respawn flow, which would act on Player 1, is not
        // run.
        if (LocalPlayerManager.Joined && LocalPlayerManager.ActiveSlot == 1)
        {
            // Tick spawns Player 2 again once this time has passed.
            LocalPlayerManager.RespawnAt = Time.time + SplitScreenPlugin.RespawnDelay.Value;
            return false;
        }
        return true;
    }
}

/// <summary>With one shared widget, the player whose context shows it becomes its owner.</summary>
[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class InventoryShowPatch
{
    private static void Postfix()
    {
        // Show called outside any context leaves the owner unchanged.
        if (LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0 && !InvClone.Active)
            LocalPlayerManager.InventoryOwner = LocalPlayerManager.ActiveSlot;
    }
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class InventoryHidePatch
{
    private static void Postfix()
    {
        // Every Hide path hands the shared widget back to Player 1.
        if (LocalPlayerManager.Joined) LocalPlayerManager.InventoryOwner = 0;
    }
}
