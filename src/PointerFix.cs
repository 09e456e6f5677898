namespace ValheimLocalCoop;
// ========================================================================
// Pointer fix for split screen.
//
// While split screen is active and the cursor is locked, ZInput's mouse
// position readers are offset by the keyboard-and-mouse player's viewport
// centre, relative to the screen centre.
// ========================================================================
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class PointerFix
{
    // The offset for the keyboard-and-mouse player's viewport, or nothing.
    public static UnityEngine.Vector2 Offset()
    {
        if (SplitScreenPlugin.WheelMouse.Value != WheelMouseMode.PointerFix) return UnityEngine.Vector2.zero;
        if (!LocalPlayerManager.Joined || !SplitLayout.Active) return UnityEngine.Vector2.zero;
        // With an unlocked cursor the real pointer position is used, so no shift is added.
        if (UnityEngine.Cursor.lockState != UnityEngine.CursorLockMode.Locked) return UnityEngine.Vector2.zero;
        int slot = DeviceMap.IsKbm(0) ? 0 : DeviceMap.IsKbm(1) ? 1 : -1;
        if (slot < 0) return UnityEngine.Vector2.zero;
        var vp = SplitLayout.ViewportFor(slot);
        // Offset from screen centre in pixels; for the right half of a 1920 screen, x = (0.75 -
        // 0.5) * 1920 = 480.
        return new UnityEngine.Vector2((vp.center.x - 0.5f) * UnityEngine.Screen.width, (vp.center.y - 0.5f) * UnityEngine.Screen.height);
    }

    // Every static, parameterless ZInput method returning the given type whose
    // name mentions the mouse or pointer position.
    public static IEnumerable<MethodBase> Targets(Type ret)
    {
        foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
        {
            if (!m.IsStatic || m.ReturnType != ret || m.GetParameters().Length != 0) continue;
            var n = m.Name.ToLowerInvariant();
            if (n.Contains("mouseposition") || n.Contains("pointerposition")) yield return m;
        }
    }
}

[HarmonyPatch]
internal static class PointerPatchVector2
{
    /// <summary>
    /// Without a matching method the patch class is skipped instead of failing to apply.
    /// </summary>
    private static bool Prepare() => PointerFix.Targets(typeof(Vector2)).Any();
    private static IEnumerable<MethodBase> TargetMethods() => PointerFix.Targets(typeof(Vector2));
    private static void Postfix(ref Vector2 __result) => __result += PointerFix.Offset();
}

[HarmonyPatch]
internal static class PointerPatchVector3
{
    private static bool Prepare() => PointerFix.Targets(typeof(Vector3)).Any();
    private static IEnumerable<MethodBase> TargetMethods() => PointerFix.Targets(typeof(Vector3));
    /// <summary>
    /// Only x and y are shifted; z stays as the game returned it.
    /// </summary>
    private static void Postfix(ref Vector3 __result) { var o = PointerFix.Offset(); __result += new Vector3(o.x, o.y, 0f); }
}

internal static class WheelMouseState
{
    public static int Depth;
    public static bool On => Depth > 0 && SplitScreenPlugin.WheelMouse.Value == WheelMouseMode.VirtualStick;
    public static UnityEngine.Vector2 Stick;
    // Virtual stick driven by mouse motion while the keyboard-and-mouse player owns an open wheel.
    public static void Tick()
    {
        int kbmSlot = UiInput.KbmSlot;
        bool drive = SplitScreenPlugin.WheelMouse.Value == WheelMouseMode.VirtualStick && kbmSlot >= 0
            && RadialCopy.LastOwner == kbmSlot && RadialCopy.AnyVisualActive();
        // The stick is zeroed whenever the mouse player does not own an open wheel, so no stale
        // deflection is left for the next time one opens.
        if (!drive) { Stick = UnityEngine.Vector2.zero; return; }
        var m = UnityEngine.InputSystem.Mouse.current;
        if (m == null) return;
        // Mouse delta is scaled by 0.02, so 50 pixels of motion moves the stick a full unit;
        // length is then capped at 1.
        Stick = Stick + m.delta.ReadValue() * 0.02f;
        if (Stick.magnitude > 1) Stick = Stick.normalized;
    }
}
