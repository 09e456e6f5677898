// Stand-in for Unity's Input System: not the real package. Devices are plain state that the host sets;
// Latch() (once per frame) moves what was set into what scripts read, so wasPressedThisFrame is true
// on the first frame of a press only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] _a;
        public ReadOnlyArray(T[] a) { _a = a ?? new T[0]; }
        public int Count { get { return _a == null ? 0 : _a.Length; } }
        public T this[int i] { get { return _a[i]; } }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)(_a ?? new T[0])).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        internal readonly List<InputControl> _children = new List<InputControl>();
        internal T Add<T>(string n, T c) where T : InputControl { c.name = n; _children.Add(c); return c; }
        internal virtual void Latch() { foreach (var c in _children) c.Latch(); }
        internal void SetDevice(InputDevice d) { device = d; foreach (var c in _children) c.SetDevice(d); }
        public InputControl Child(string n) { return _children.FirstOrDefault(c => string.Equals(c.name, n, StringComparison.OrdinalIgnoreCase)); }
    }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        private static int _nextId = 1;
        public int deviceId { get; } = _nextId++;
        public string displayName { get; internal set; }
        public bool added { get; internal set; }
        public override string ToString() { return displayName; }
    }

    public class Gamepad : InputDevice
    {
        public ButtonControl buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder,
            leftStickButton, rightStickButton, startButton, selectButton, leftTrigger, rightTrigger;
        public DpadControl dpad;
        public StickControl leftStick, rightStick;
        public Gamepad()
        {
            buttonSouth = Add("buttonSouth", new ButtonControl()); buttonEast = Add("buttonEast", new ButtonControl());
            buttonWest = Add("buttonWest", new ButtonControl()); buttonNorth = Add("buttonNorth", new ButtonControl());
            leftShoulder = Add("leftShoulder", new ButtonControl()); rightShoulder = Add("rightShoulder", new ButtonControl());
            leftStickButton = Add("leftStickPress", new ButtonControl()); rightStickButton = Add("rightStickPress", new ButtonControl());
            startButton = Add("start", new ButtonControl()); selectButton = Add("select", new ButtonControl());
            leftTrigger = Add("leftTrigger", new ButtonControl()); rightTrigger = Add("rightTrigger", new ButtonControl());
            dpad = Add("dpad", new DpadControl()); leftStick = Add("leftStick", new StickControl()); rightStick = Add("rightStick", new StickControl());
        }
        public static ReadOnlyArray<Gamepad> all { get { return new ReadOnlyArray<Gamepad>(InputSystem._devices.OfType<Gamepad>().ToArray()); } }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Keyboard.current is always the last added keyboard. In Unity it also switches to
        /// whichever keyboard last received input.
        /// </summary>
        public static Keyboard current { get { return InputSystem._devices.OfType<Keyboard>().LastOrDefault(); } }
        private readonly Dictionary<KeyCode, KeyControl> _keys = new Dictionary<KeyCode, KeyControl>();
        private readonly List<char> _text = new List<char>();
        public event Action<char> onTextInput;
        public AnyKeyControl anyKey { get; }
        public Keyboard()
        {
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                if (k != KeyCode.None && k < KeyCode.Mouse0) _keys[k] = Add(KeyName(k), new KeyControl { keyCode = k });
            anyKey = new AnyKeyControl(this) { name = "anyKey" };
        }
        private static string KeyName(KeyCode k)
        {
            string n = k.ToString();
            if (n.StartsWith("Alpha")) return "digit" + n.Substring(5);
            if (n.EndsWith("Arrow")) return char.ToLowerInvariant(n[0]) + n.Substring(1, n.Length - 6) + "Arrow";
            if (k == KeyCode.Return) return "enter";
            if (k == KeyCode.KeypadEnter) return "numpadEnter";
            if (n.StartsWith("Left") || n.StartsWith("Right")) return char.ToLowerInvariant(n[0]) + n.Substring(1).Replace("Control", "Ctrl");
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }
        public KeyControl Key(KeyCode k) { return _keys.TryGetValue(k, out var c) ? c : null; }
        internal IEnumerable<KeyControl> Keys { get { return _keys.Values; } }
        /// <summary>Characters typed; delivered through onTextInput at the next frame's input update.</summary>
        public void SendText(string s) { _text.AddRange(s); }
        internal override void Latch()
        {
            base.Latch();
            var t = _text.ToList(); _text.Clear();
            foreach (var ch in t) onTextInput?.Invoke(ch);
        }
        public KeyControl spaceKey { get { return Key(KeyCode.Space); } }
        public KeyControl enterKey { get { return Key(KeyCode.Return); } }
        public KeyControl numpadEnterKey { get { return Key(KeyCode.KeypadEnter); } }
        public KeyControl escapeKey { get { return Key(KeyCode.Escape); } }
        public KeyControl backspaceKey { get { return Key(KeyCode.Backspace); } }
        public KeyControl upArrowKey { get { return Key(KeyCode.UpArrow); } }
        public KeyControl downArrowKey { get { return Key(KeyCode.DownArrow); } }
        public KeyControl leftArrowKey { get { return Key(KeyCode.LeftArrow); } }
        public KeyControl rightArrowKey { get { return Key(KeyCode.RightArrow); } }
        public KeyControl leftShiftKey { get { return Key(KeyCode.LeftShift); } }
        public KeyControl rightShiftKey { get { return Key(KeyCode.RightShift); } }
        public KeyControl leftAltKey { get { return Key(KeyCode.LeftAlt); } }
        public KeyControl rightAltKey { get { return Key(KeyCode.RightAlt); } }
        public KeyControl f9Key { get { return Key(KeyCode.F9); } }
        public KeyControl f10Key { get { return Key(KeyCode.F10); } }
        public KeyControl aKey { get { return Key(KeyCode.A); } }
        public KeyControl dKey { get { return Key(KeyCode.D); } }
        public KeyControl eKey { get { return Key(KeyCode.E); } }
        public KeyControl gKey { get { return Key(KeyCode.G); } }
        public KeyControl qKey { get { return Key(KeyCode.Q); } }
        public KeyControl sKey { get { return Key(KeyCode.S); } }
        public KeyControl tKey { get { return Key(KeyCode.T); } }
        public KeyControl wKey { get { return Key(KeyCode.W); } }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public Pointer() { position = Add("position", new Vector2Control()); delta = Add("delta", new DeltaControl()); }
    }
    public class Mouse : Pointer
    {
        /// <summary>
        /// Mouse.current is always the last added mouse. Unity also makes a mouse current when it
        /// receives input.
        /// </summary>
        public static Mouse current { get { return InputSystem._devices.OfType<Mouse>().LastOrDefault(); } }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public DeltaControl scroll { get; }
        public Mouse()
        {
            leftButton = Add("leftButton", new ButtonControl()); rightButton = Add("rightButton", new ButtonControl());
            middleButton = Add("middleButton", new ButtonControl()); scroll = Add("scroll", new DeltaControl());
        }
        /// <summary>Moves the pointer; the movement shows in delta on the next input update.</summary>
        public void MoveTo(Vector2 p) { delta.Set(p - position.Pending); position.Set(p); }
    }

    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> _devices = new List<InputDevice>();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static ReadOnlyArray<InputDevice> devices { get { return new ReadOnlyArray<InputDevice>(_devices.ToArray()); } }

        public static T AddDevice<T>(string displayName = null) where T : InputDevice, new()
        {
            var d = new T { displayName = displayName ?? typeof(T).Name, added = true };
            d.name = typeof(T).Name;
            d.SetDevice(d);
            _devices.Add(d);
            onDeviceChange?.Invoke(d, InputDeviceChange.Added);
            return d;
        }
        public static void RemoveDevice(InputDevice d)
        {
            if (!_devices.Remove(d)) return;
            d.added = false;
            onDeviceChange?.Invoke(d, InputDeviceChange.Removed);
        }
        /// <summary>Removes every device (a fresh start for the host).</summary>
        public static void Reset() { foreach (var d in _devices.ToList()) RemoveDevice(d); onDeviceChange = null; }
        internal static void Latch() { foreach (var d in _devices.ToList()) d.Latch(); }
    }

    public static class InputControlPath
    {
        /// <summary>Finds a control by a path such as "&lt;Gamepad&gt;/buttonSouth" or "&lt;Gamepad&gt;/dpad/up" on the given device.</summary>
        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            // The indexInPath argument is ignored. Only the form "<Layout>/child/child" is
            // understood, with the layout matched against this class's name or a base class name.
            if (control == null || string.IsNullOrEmpty(path)) return null;
            var parts = path.Split('/');
            if (!parts[0].StartsWith("<") || !parts[0].EndsWith(">")) return null;
            string layout = parts[0].Substring(1, parts[0].Length - 2);
            bool fits = false;
            for (var t = control.GetType(); t != null && t != typeof(object); t = t.BaseType) fits |= t.Name == layout;
            if (!fits && layout != "*") return null;
            InputControl c = control;
            for (int i = 1; i < parts.Length && c != null; i++) c = c.Child(parts[i]);
            return c == control ? null : c;
        }
    }

    public struct InputBinding
    {
        public string path;
        public bool isComposite;
        public string effectivePath { get { return path; } }
    }

    public class InputAction
    {
        public string name;
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        public InputAction(string name = null, string binding = null) { this.name = name; if (binding != null) AddBinding(binding); }
        public void AddBinding(string path) { _bindings.Add(new InputBinding { path = path }); }
        public ReadOnlyArray<InputBinding> bindings { get { return new ReadOnlyArray<InputBinding>(_bindings.ToArray()); } }
        /// <summary>The bound controls on every connected device.</summary>
        public IEnumerable<InputControl> controls
        {
            get
            {
                // Composite bindings are skipped and never resolved to controls, unlike Unity,
                // which resolves their parts.
                foreach (var b in _bindings.Where(b => !b.isComposite))
                    foreach (var d in InputSystem._devices)
                    {
                        var c = InputControlPath.TryFindControl(d, b.effectivePath);
                        if (c != null) yield return c;
                    }
            }
        }
        /// <summary>
        /// These queries read every connected device directly, with no Enable() call needed. In
        /// Unity a disabled action reports no presses.
        /// </summary>
        public bool IsPressed() { return controls.OfType<ButtonControl>().Any(c => c.isPressed); }
        public bool WasPressedThisFrame() { return controls.OfType<ButtonControl>().Any(c => c.wasPressedThisFrame); }
        public bool WasReleasedThisFrame() { return controls.OfType<ButtonControl>().Any(c => c.wasReleasedThisFrame) && !IsPressed(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        public ReadOnlyArray<InputDevice>? devices { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private float _set, _cur, _prev;
        internal float Pending { get { return _set; } }
        internal float Previous { get { return _prev; } }
        /// <summary>The host's injection: the value scripts read from the next input update on.</summary>
        public void Set(float v) { _set = v; }
        public override float ReadValue() { return _cur; }
        internal override void Latch() { _prev = _cur; _cur = _set; }
    }
    public class ButtonControl : AxisControl
    {
        public bool isPressed { get { return ReadValue() >= 0.5f; } }
        public bool wasPressedThisFrame { get { return isPressed && Previous < 0.5f; } }
        public bool wasReleasedThisFrame { get { return !isPressed && Previous >= 0.5f; } }
    }
    public class KeyControl : ButtonControl { public KeyCode keyCode; }
    public class AnyKeyControl : ButtonControl
    {
        private readonly Keyboard _kb;
        internal AnyKeyControl(Keyboard kb) { _kb = kb; device = kb; }
        public override float ReadValue() { return _kb.Keys.Any(k => k.isPressed) ? 1f : 0f; }
        public new bool wasPressedThisFrame { get { return _kb.Keys.Any(k => k.wasPressedThisFrame); } }
    }
    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }
        public Vector2Control() { x = Add("x", new AxisControl()); y = Add("y", new AxisControl()); }
        internal Vector2 Pending { get { return new Vector2(x.Pending, y.Pending); } }
        public void Set(Vector2 v) { x.Set(v.x); y.Set(v.y); }
        public override Vector2 ReadValue() { return new Vector2(x.ReadValue(), y.ReadValue()); }
    }
    /// <summary>
    /// No dead-zone processing is applied, whereas Unity's gamepad sticks apply a stick dead zone
    /// by default.
    /// </summary>
    public class StickControl : Vector2Control { }
    /// <summary>Accumulates what the host moves between two input updates; reads zero again after it.</summary>
    public class DeltaControl : Vector2Control
    {
        private Vector2 _sum;
        public new void Set(Vector2 v) { _sum += v; }
        internal override void Latch() { base.Set(_sum); _sum = Vector2.zero; base.Latch(); }
    }
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        public DpadControl() { up = Add("up", new ButtonControl()); down = Add("down", new ButtonControl()); left = Add("left", new ButtonControl()); right = Add("right", new ButtonControl()); }
        /// <summary>
        /// Diagonals give (1, 1) and similar values here. Unity normalizes the d-pad vector to
        /// length 1.
        /// </summary>
        public override Vector2 ReadValue() { return new Vector2((right.isPressed ? 1 : 0) - (left.isPressed ? 1 : 0), (up.isPressed ? 1 : 0) - (down.isPressed ? 1 : 0)); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The Input System's UI module: navigation is driven by the actions asset's devices.</summary>
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        public InputActionAsset actionsAsset;
        /// <summary>
        /// The body is empty, so this module sends no pointer or navigation events. Unity's module
        /// processes them every update.
        /// </summary>
        internal override void Process(EventSystems.EventSystem es) { }
    }
}
