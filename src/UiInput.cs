/*
 * Holds a device value with keyboard-and-mouse and none flags, an id and a name, plus the setting
 * enums FrameMode, HudMode, P1Device, P2HudMode, SplitMode and WheelMouseMode. Each enum member
 * has an explicit value, so reordering members does not change the numbers.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimLocalCoop
{
    /// <summary>An input device: keyboard and mouse, none, or a numbered device with a name.</summary>
    internal struct Dev
    {
        public bool Kbm, None;
        public int Id;
        public string Name;
    }

    public enum FrameMode
    {
        GameFramebuffer = 0,
        ScreenRect = 1,
    }

    public enum HudMode
    {
        FitToViewport = 0,
        LeaveFullScreen = 1,
    }

    public enum P1Device
    {
        KeyboardMouse = 0,
        Gamepad0 = 1,
    }

    public enum P2HudMode
    {
        Mirror = 0,
        Simple = 1,
    }

    public enum SplitMode
    {
        SideBySide = 0,
        TopBottom = 1,
    }

    public enum WheelMouseMode
    {
        PointerFix = 0,
        Off = 1,
        VirtualStick = 2,
    }
}
