// Stand-in for the game's input layer (ZInput). Not the real game: every button name is an
// InputAction bound to control paths, and every device is heard at once, as in the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class ZInput
{
    public class ButtonDef
    {
        public string m_name;
        public InputAction m_action;
        public float m_pressedTime = -1f, m_lastPressed = -100f;
    }

    private static ZInput m_instance;
    public static ZInput instance { get { return m_instance ?? (m_instance = new ZInput()); } }
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private static bool s_gamepadActive;

    private static readonly string[,] Bindings =
    {
        { "Forward", "<Keyboard>/w" }, { "Backward", "<Keyboard>/s" }, { "Left", "<Keyboard>/a" }, { "Right", "<Keyboard>/d" },
        { "Jump", "<Keyboard>/space" }, { "Use", "<Keyboard>/e" }, { "Inventory", "<Keyboard>/tab" }, { "Run", "<Keyboard>/leftShift" },
        { "Crouch", "<Keyboard>/leftCtrl" }, { "Map", "<Keyboard>/m" }, { "Menu", "<Keyboard>/escape" },
        { "Attack", "<Mouse>/leftButton" }, { "SecondaryAttack", "<Mouse>/middleButton" }, { "Block", "<Mouse>/rightButton" },
        { "BuildMenu", "<Mouse>/rightButton" }, { "Radial", "<Keyboard>/g" }, { "Emote", "<Keyboard>/t" },
        { "Hotbar1", "<Keyboard>/digit1" }, { "Hotbar2", "<Keyboard>/digit2" }, { "Hotbar3", "<Keyboard>/digit3" }, { "Hotbar4", "<Keyboard>/digit4" },
        { "Hotbar5", "<Keyboard>/digit5" }, { "Hotbar6", "<Keyboard>/digit6" }, { "Hotbar7", "<Keyboard>/digit7" }, { "Hotbar8", "<Keyboard>/digit8" },
        { "JoyJump", "<Gamepad>/buttonSouth" }, { "JoyDodge", "<Gamepad>/buttonEast" }, { "JoyUse", "<Gamepad>/buttonWest" },
        { "JoyInventory", "<Gamepad>/buttonNorth" }, { "JoyAttack", "<Gamepad>/rightTrigger" }, { "JoySecondaryAttack", "<Gamepad>/rightShoulder" },
        { "JoyBlock", "<Gamepad>/leftTrigger" }, { "JoyAltPlace", "<Gamepad>/leftShoulder" }, { "JoyRun", "<Gamepad>/leftStickPress" },
        { "JoyCrouch", "<Gamepad>/rightStickPress" }, { "JoyMap", "<Gamepad>/select" }, { "JoyMenu", "<Gamepad>/start" },
        { "JoyHotbarLeft", "<Gamepad>/dpad/left" }, { "JoyHotbarRight", "<Gamepad>/dpad/right" }, { "JoyHotbarUse", "<Gamepad>/dpad/up" },
        { "JoyBuildMenu", "<Gamepad>/buttonWest" }, { "JoyRadial", "<Gamepad>/rightStickPress" },
        { "JoyButtonA", "<Gamepad>/buttonSouth" }, { "JoyButtonB", "<Gamepad>/buttonEast" }, { "JoyButtonX", "<Gamepad>/buttonWest" },
        { "JoyButtonY", "<Gamepad>/buttonNorth" }, { "JoyLBumper", "<Gamepad>/leftShoulder" }, { "JoyRBumper", "<Gamepad>/rightShoulder" },
        { "JoyLTrigger", "<Gamepad>/leftTrigger" }, { "JoyRTrigger", "<Gamepad>/rightTrigger" }, { "JoyBack", "<Gamepad>/select" },
        { "JoyStart", "<Gamepad>/start" }, { "JoyLStick", "<Gamepad>/leftStickPress" }, { "JoyRStick", "<Gamepad>/rightStickPress" },
        { "JoyDPadUp", "<Gamepad>/dpad/up" }, { "JoyDPadDown", "<Gamepad>/dpad/down" }, { "JoyDPadLeft", "<Gamepad>/dpad/left" },
        { "JoyDPadRight", "<Gamepad>/dpad/right" },
    };

    public ZInput()
    {
        for (int i = 0; i < Bindings.GetLength(0); i++)
            m_buttons[Bindings[i, 0]] = new ButtonDef { m_name = Bindings[i, 0], m_action = new InputAction(Bindings[i, 0], Bindings[i, 1]) };
    }

    public static ButtonDef GetButtonDef(string name) { return instance.m_buttons.TryGetValue(name, out var d) ? d : null; }

    /// <summary>Called once a frame by the game: keeps the hold timers and which kind of device was used last.</summary>
    public static void Tick()
    {
        foreach (var d in instance.m_buttons.Values)
        {
            bool held = d.m_action.IsPressed();
            if (held && d.m_pressedTime < 0f) d.m_pressedTime = Time.time;
            if (!held && d.m_pressedTime >= 0f) { d.m_lastPressed = d.m_pressedTime; d.m_pressedTime = -1f; }
        }
        if (Gamepad.all.Any(p => p.buttonSouth.isPressed || p.leftStick.ReadValue().sqrMagnitude > 0.04f || p.rightStick.ReadValue().sqrMagnitude > 0.04f)) s_gamepadActive = true;
        else if ((Keyboard.current != null && Keyboard.current.anyKey.isPressed) || (Mouse.current != null && Mouse.current.delta.ReadValue().sqrMagnitude > 0f)) s_gamepadActive = false;
    }

    public static bool GetButton(string name) { var d = GetButtonDef(name); return d != null && d.m_action.IsPressed(); }
    public static bool GetButtonDown(string name) { var d = GetButtonDef(name); return d != null && d.m_action.WasPressedThisFrame(); }
    public static bool GetButtonUp(string name) { var d = GetButtonDef(name); return d != null && d.m_action.WasReleasedThisFrame(); }
    public static float GetButtonPressedTimer(string name) { var d = GetButtonDef(name); return d == null || d.m_pressedTime < 0f ? 0f : Time.time - d.m_pressedTime; }
    public static float GetButtonLastPressedTimer(string name) { var d = GetButtonDef(name); return d == null ? 0f : Time.time - (d.m_pressedTime >= 0f ? d.m_pressedTime : d.m_lastPressed); }

    private static Vector2 Stick(System.Func<Gamepad, StickControl> f)
    {
        foreach (var p in Gamepad.all) { var v = f(p).ReadValue(); if (v.sqrMagnitude > 0.0225f) return v; }
        return Vector2.zero;
    }
    private static float Trigger(System.Func<Gamepad, ButtonControl> f) { return Gamepad.all.Select(p => f(p).ReadValue()).DefaultIfEmpty(0f).Max(); }
    public static float GetJoyLeftStickX() { return Stick(p => p.leftStick).x; }
    /// <summary>The game's convention: pushing the stick forward reads negative.</summary>
    public static float GetJoyLeftStickY() { return -Stick(p => p.leftStick).y; }
    public static float GetJoyRightStickX() { return Stick(p => p.rightStick).x; }
    public static float GetJoyRightStickY() { return -Stick(p => p.rightStick).y; }
    public static float GetJoyLTrigger() { return Trigger(p => p.leftTrigger); }
    public static float GetJoyRTrigger() { return Trigger(p => p.rightTrigger); }
    public static Vector2 GetJoyLeftStick() { return Stick(p => p.leftStick); }
    public static Vector2 GetJoyRightStick() { return Stick(p => p.rightStick); }
    public static Vector2 GetMouseDelta() { return Mouse.current == null ? Vector2.zero : Mouse.current.delta.ReadValue(); }
    public static Vector3 GetMousePosition() { return Mouse.current == null ? Vector3.zero : (Vector3)Mouse.current.position.ReadValue(); }
    public static bool IsGamepadActive() { return s_gamepadActive; }
    public static bool IsExclusiveGamepadActive() { return s_gamepadActive && Gamepad.all.Count > 0; }
    public static bool IsMouseActive() { return !s_gamepadActive; }
    public static bool IsGamepadMouseActive() { return false; }
    public static void ChangeInputLayout(int layout) { }
}
