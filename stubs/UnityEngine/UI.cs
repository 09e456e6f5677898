// Stand-in for Unity's UI (uGUI, UnityEvents, the EventSystem), TextMeshPro and IMGUI.
// Not the real thing: nothing is drawn; texts and images are kept as state that the host's `show` reads,
// and the EventSystem raycasts the mouse against the graphics' screen rectangles.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction a) { _calls.Add(a); }
        public void RemoveListener(UnityAction a) { _calls.Remove(a); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) { _calls.Add(a); }
        public void RemoveListener(UnityAction<T0> a) { _calls.Remove(a); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke(T0 v) { foreach (var c in _calls.ToList()) c(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData e); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData e); }

    public class PointerEventData
    {
        public Vector2 position, delta;
        public GameObject pointerEnter, pointerPress;
    }

    public class UIBehaviour : MonoBehaviour { }

    /// <summary>Reads the legacy axes and buttons: the keyboard and every connected pad, as Unity's input manager does.</summary>
    public class BaseInput : UIBehaviour
    {
        public virtual float GetAxisRaw(string axisName)
        {
            var k = Keyboard.current;
            float v = 0f;
            if (axisName == "Horizontal")
            {
                if (k != null) v = (k.rightArrowKey.isPressed || k.dKey.isPressed ? 1f : 0f) - (k.leftArrowKey.isPressed || k.aKey.isPressed ? 1f : 0f);
                foreach (var p in Gamepad.all) if (v == 0f) v = p.dpad.right.isPressed ? 1f : p.dpad.left.isPressed ? -1f : p.leftStick.ReadValue().x;
            }
            else if (axisName == "Vertical")
            {
                if (k != null) v = (k.upArrowKey.isPressed || k.wKey.isPressed ? 1f : 0f) - (k.downArrowKey.isPressed || k.sKey.isPressed ? 1f : 0f);
                foreach (var p in Gamepad.all) if (v == 0f) v = p.dpad.up.isPressed ? 1f : p.dpad.down.isPressed ? -1f : p.leftStick.ReadValue().y;
            }
            return v;
        }
        public virtual bool GetButtonDown(string buttonName)
        {
            var k = Keyboard.current;
            if (buttonName == "Submit") return (k != null && (k.enterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame)) || Gamepad.all.Any(p => p.buttonSouth.wasPressedThisFrame);
            if (buttonName == "Cancel") return (k != null && k.escapeKey.wasPressedThisFrame) || Gamepad.all.Any(p => p.buttonEast.wasPressedThisFrame);
            return false;
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public BaseInput inputOverride;
        private BaseInput _default;
        public BaseInput input { get { return inputOverride != null ? inputOverride : (_default != null ? _default : (_default = GetComponent<BaseInput>() ?? gameObject.AddComponent<BaseInput>())); } }
        internal abstract void Process(EventSystem es);
    }

    /// <summary>Moves the selection between Selectables on the input's axes and presses the selected one on Submit.</summary>
    public class StandaloneInputModule : BaseInputModule
    {
        private Vector2 _lastAxis;
        internal override void Process(EventSystem es)
        {
            var axis = new Vector2(input.GetAxisRaw("Horizontal"), input.GetAxisRaw("Vertical"));
            var dir = new Vector2(Math.Abs(axis.x) >= 0.5f ? Math.Sign(axis.x) : 0, Math.Abs(axis.y) >= 0.5f ? Math.Sign(axis.y) : 0);
            // A held direction moves the selection once and waits for release or a new direction,
            // unlike Unity's StandaloneInputModule, which repeats the move after its repeat delay
            // while the input is held.
            if (dir != Vector2.zero && dir != _lastAxis) es.Move(dir);
            _lastAxis = dir;
            // Only a Button on the selected object is pressed, unlike Unity, which sends a submit
            // event that any ISubmitHandler on it receives.
            if (input.GetButtonDown("Submit") && es.currentSelectedGameObject != null)
                es.currentSelectedGameObject.GetComponent<UI.Button>()?.Press();
        }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public BaseInputModule currentInputModule { get { return GetComponent<BaseInputModule>(); } }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject go) { currentSelectedGameObject = go; }
        private readonly List<GameObject> _hovered = new List<GameObject>();
        private GameObject _press, _drag;
        private Vector2 _lastPos;

        private void OnEnable() { current = this; }
        private void OnDisable() { if (current == this) current = null; }

        internal void Move(Vector2 dir)
        {
            var all = Object.FindObjectsByType<UI.Selectable>(FindObjectsSortMode.None).Where(s => s.interactable && !Canvas.Hidden(s.transform)).ToList();
            var cur = currentSelectedGameObject != null ? currentSelectedGameObject.GetComponent<UI.Selectable>() : null;
            // Nothing selected: nothing to move from. A selectable with navigation None stays put.
            if (cur == null || !cur.isActiveAndEnabled || cur.navigation.mode == UI.Navigation.Mode.None) return;
            var from = ((RectTransform)cur.transform).ScreenRect().center;
            // Every mode other than None is treated as Automatic and the nearest rectangle centre
            // in the direction wins, unlike Unity, which limits Horizontal and Vertical modes to
            // their own axis and follows the assigned targets for Explicit.
            var next = all.Where(s => s != cur).Select(s => (s, d: ((RectTransform)s.transform).ScreenRect().center - from))
                .Where(x => x.d.x * dir.x + x.d.y * dir.y > 0.1f).OrderBy(x => x.d.sqrMagnitude).Select(x => x.s).FirstOrDefault();
            if (next != null) currentSelectedGameObject = next.gameObject;
        }

        /// <summary>The topmost raycast target under a screen point, over every root canvas that has an enabled GraphicRaycaster.</summary>
        public static GameObject RaycastTop(Vector2 pos)
        {
            GameObject top = null;
            foreach (var cv in Canvas.Roots())
            {
                var gr = cv.GetComponent<UI.GraphicRaycaster>();
                if (gr == null || !gr.enabled) continue;
                foreach (var g in cv.GetComponentsInChildren<UI.Graphic>())
                    if (g.enabled && g.raycastTarget && !Canvas.Hidden(g.transform) && !Blocked(g.transform) && g.rectTransform.ScreenRect().Contains(pos)) top = g.gameObject;
            }
            return top;
        }
        private static bool Blocked(Transform t)
        {
            for (; t != null; t = t.parent) { var cg = t.GetComponent<CanvasGroup>(); if (cg != null && !cg.blocksRaycasts) return true; }
            return false;
        }

        private static T Handler<T>(GameObject go) where T : class
        {
            for (var t = go == null ? null : go.transform; t != null; t = t.parent)
            {
                var h = t.GetComponents<T>().FirstOrDefault(c => !(c is Behaviour b) || b.isActiveAndEnabled);
                if (h != null) return h;
            }
            return null;
        }

        private void Update()
        {
            var m = Mouse.current;
            if (m != null)
            {
                var pos = m.position.ReadValue();
                var ev = new PointerEventData { position = pos, delta = pos - _lastPos };
                _lastPos = pos;
                var top = RaycastTop(pos);
                var chain = new List<GameObject>();
                for (var t = top == null ? null : top.transform; t != null; t = t.parent) chain.Add(t.gameObject);
                foreach (var go in _hovered.Where(g => g && !chain.Contains(g)).ToList())
                    foreach (var h in go.GetComponents<IPointerExitHandler>()) h.OnPointerExit(ev);
                foreach (var go in chain.Where(g => !_hovered.Contains(g)))
                    foreach (var h in go.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(ev);
                _hovered.Clear(); _hovered.AddRange(chain);
                ev.pointerEnter = top;
                // Drag events follow any movement while the button is held, with no pixel
                // threshold, unlike Unity's EventSystem, which starts a drag only after the
                // pointer moves past pixelDragThreshold.
                if (m.leftButton.wasPressedThisFrame)
                {
                    _press = (Handler<IPointerClickHandler>(top) as Component)?.gameObject;
                    _drag = (Handler<IDragHandler>(top) as Component)?.gameObject;
                    Handler<IPointerDownHandler>(top)?.OnPointerDown(ev);
                }
                else if (m.leftButton.isPressed && _drag && ev.delta != Vector2.zero)
                    foreach (var h in _drag.GetComponents<IDragHandler>()) h.OnDrag(ev);
                if (m.leftButton.wasReleasedThisFrame)
                {
                    var click = (Handler<IPointerClickHandler>(top) as Component)?.gameObject;
                    if (click != null && click == _press) foreach (var h in click.GetComponents<IPointerClickHandler>()) { ev.pointerPress = click; h.OnPointerClick(ev); }
                    _press = _drag = null;
                }
            }
            currentInputModule?.Process(this);
        }
    }
}

namespace UnityEngine.UI
{

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f, fillAmount = 1f;
        public bool preserveAspect;
    }
    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock
        {
            get { return new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f), selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f }; }
        }
    }
    public struct SpriteState { }
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// The transition, colors and spriteState are stored but never applied, unlike Unity's
        /// Selectable, which tints or swaps the target graphic on highlight, press, select and
        /// disable.
        /// </summary>
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public SpriteState spriteState;
        public Graphic targetGraphic;
        public bool interactable = true;
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
    }
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public void OnPointerClick(PointerEventData e) { Press(); }
        internal void Press() { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
    }
    public class Slider : Selectable, IPointerDownHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : Events.UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform fillRect, handleRect;
        public Direction direction;
        public float minValue, maxValue = 1f;
        private float _value;
        public float value
        {
            get { return _value; }
            set { float v = Mathf.Clamp(value, minValue, maxValue); if (v == _value) return; _value = v; onValueChanged.Invoke(v); }
        }
        public void OnPointerDown(PointerEventData e) { FromPointer(e.position); }
        public void OnDrag(PointerEventData e) { FromPointer(e.position); }
        private void FromPointer(Vector2 p)
        {
            var r = ((RectTransform)transform).ScreenRect();
            // direction is ignored, so the value always grows from the left edge to the right
            // edge, and fillRect and handleRect are not moved. Unity's Slider reverses for
            // RightToLeft, uses the vertical axis for BottomToTop and TopToBottom, and lays out
            // the fill and handle.
            if (r.width > 0) value = minValue + Mathf.Clamp01((p.x - r.x) / r.width) * (maxValue - minValue);
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight, scaleFactor = 1f;
        internal float Factor()
        {
            // screenMatchMode is ignored, so Expand and Shrink scale as MatchWidthOrHeight does.
            // Unity uses the smaller of the width and height ratios for Expand and the larger for
            // Shrink.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            var px = GetComponent<Canvas>().PixelRect().size;
            float lw = (float)Math.Log(px.x / referenceResolution.x, 2), lh = (float)Math.Log(px.y / referenceResolution.y, 2);
            return (float)Math.Pow(2, lw + (lh - lw) * matchWidthOrHeight);
        }
    }
    public class GraphicRaycaster : UIBehaviour { }
    public class LayoutGroup : UIBehaviour { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public class HorizontalLayoutGroup : LayoutGroup { }
    public class GridLayoutGroup : LayoutGroup { }
}

namespace TMPro
{
    using UnityEngine;
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, MidlineLeft, Midline, Right, BottomLeft, Bottom }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public class TMP_FontAsset : ScriptableObject { public TMP_FontAsset() { Resources.Assets.Add(this); } }
    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;
        public static TMP_FontAsset defaultFontAsset { get { return _default ?? (_default = new TMP_FontAsset { name = "LiberationSans SDF" }); } }
    }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin, fontSizeMax = 72f;
        public bool enableAutoSizing, richText = true;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public float alpha { get { return color.a; } set { color = new Color(color.r, color.g, color.b, value); } }
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public void Use() { type = EventType.Used; }
    }
    public class GUIContent
    {
        public string text;
        public GUIContent(string t = "") { text = t; }
        public static GUIContent none { get { return new GUIContent(""); } }
    }
    public class GUIStyleState { public Color textColor; }
    public class GUIStyle
    {
        public bool richText, wordWrap;
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o) { richText = o.richText; wordWrap = o.wordWrap; fontSize = o.fontSize; alignment = o.alignment; normal = new GUIStyleState { textColor = o.normal.textColor }; }
    }
    public class GUISkin { public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(); }

    /// <summary>Immediate-mode GUI: calls are recorded (in screen coordinates, origin top-left) during the Repaint pass.</summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        /// <summary>What the last Repaint pass drew.</summary>
        public static readonly List<string> Drawn = new List<string>();
        private static readonly List<string> _drawing = new List<string>();
        private static readonly GUISkin _skin = new GUISkin();
        private static readonly Stack<Vector2> _groups = new Stack<Vector2>();
        private static bool _inGui;
        public static Color color = Color.white;
        public static GUISkin skin { get { if (!_inGui) throw new ArgumentException("You can only call GUI functions from inside OnGUI."); return _skin; } }

        private static Vector2 Offset { get { return _groups.Count == 0 ? Vector2.zero : _groups.Peek(); } }
        private static Rect Abs(Rect r) { return new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height); }
        private static void Record(string what, Rect r, string text)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) _drawing.Add(what + " " + Abs(r) + (text == null ? "" : " \"" + text.Replace("\n", "\\n") + "\""));
        }

        public static void Box(Rect r, GUIContent c) { Record("box", r, c.text); }
        public static void Label(Rect r, string text) { Record("label", r, text); }
        public static void Label(Rect r, string text, GUIStyle s) { Record("label", r, text); }
        public static void DrawTexture(Rect r, Texture t) { Record("texture", r, null); }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { Record("texture", r, null); }
        public static bool Button(Rect r, string text)
        {
            Record("button", r, text);
            var e = Event.current;
            // The button reports a click on MouseDown inside its rectangle, unlike Unity's
            // GUI.Button, which returns true when the mouse is released over it.
            if (e != null && e.type == EventType.MouseDown && r.Contains(e.mousePosition)) { e.Use(); return true; }
            return false;
        }
        /// <summary>Inside a group or window, drawing is offset by its corner and the event's mouse position is relative to it.</summary>
        public static void BeginGroup(Rect r) { var at = Offset; _groups.Push(at + new Vector2(r.x, r.y)); MoveMouse(Offset - at); }
        public static void EndGroup() { if (_groups.Count == 0) return; var at = Offset; _groups.Pop(); MoveMouse(Offset - at); }
        private static void MoveMouse(Vector2 by) { if (Event.current != null) Event.current.mousePosition -= by; }
        public static Rect Window(int id, Rect r, WindowFunction f, string title)
        {
            Record("window", r, title);
            BeginGroup(r);
            try { f(id); } finally { EndGroup(); }
            return r;
        }
        /// <summary>
        /// The body is empty, so windows never move and Window returns the rect it was given,
        /// unlike Unity, where dragging the given area moves the window and Window returns the new
        /// position.
        /// </summary>
        public static void DragWindow(Rect r) { }

        internal static void RunPasses(Action<Component> send, Func<List<MonoBehaviour>> live)
        {
            // Only MouseDown, Layout and Repaint events are produced, unlike Unity, whose OnGUI
            // also receives MouseUp, MouseDrag, key, scroll-wheel and other events.
            var types = new List<EventType>();
            var m = Mouse.current;
            if (m != null && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame || m.middleButton.wasPressedThisFrame))
                types.Add(EventType.MouseDown);
            types.Add(EventType.Layout); types.Add(EventType.Repaint);
            _drawing.Clear();
            _inGui = true;
            try
            {
                foreach (var t in types)
                {
                    var pos = m == null ? Vector2.zero : m.position.ReadValue();
                    Event.current = new Event
                    {
                        type = t, mousePosition = new Vector2(pos.x, Screen.height - pos.y),
                        button = m == null ? 0 : m.leftButton.wasPressedThisFrame ? 0 : m.rightButton.wasPressedThisFrame ? 1 : 2
                    };
                    foreach (var c in live()) { _groups.Clear(); var keep = Event.current; send(c); Event.current = keep.type == t || keep.type == EventType.Used ? keep : Event.current; }
                }
            }
            finally { _inGui = false; Event.current = null; }
            Drawn.Clear(); Drawn.AddRange(_drawing);
        }
    }
}
