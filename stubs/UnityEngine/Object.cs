// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform ...).
// Not the real Unity: plain C# written from the mod's own calls, enough to run the mod's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        internal int _id = NewId();
        internal static int NewId() { return ++_nextId; }
        internal bool _destroyed;
        private string _name = "";
        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && _destroyed); }
        public override int GetHashCode() { return _id; }

        private static bool Dead(Object o) { return ReferenceEquals(o, null) || o._destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }

        public static void Destroy(Object o) { if (!Dead(o)) Engine.DeferDestroy(o); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) Engine.DestroyNow(o); }
        /// <summary>
        /// The body is empty, so this stub marks nothing, unlike Unity, which keeps the object
        /// alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null, Vector3.zero, Quaternion.identity, false); }
        /// <summary>
        /// worldPositionStays is ignored, so both values make the same call, unlike Unity, which
        /// uses the original's world pose when it is true and places the copy relative to the
        /// parent when it is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Engine.Clone(original, parent, Vector3.zero, Quaternion.identity, false); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Engine.Clone(original, null, position, rotation, true); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, mode); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            // mode is ignored, so the result keeps whatever order Engine.AllComponents yields,
            // unlike Unity, which sorts by instance ID for FindObjectsSortMode.InstanceID.
            return Engine.AllComponents().OfType<T>().Where(c => inactive == FindObjectsInactive.Include
                || ((c as Component).gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))).ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(); }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public int layer;
        internal bool _isPrefab;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        internal GameObject(string name, Transform t) { this.name = name; t._go = this; _components.Add(t); }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            var t = rect ? new RectTransform() : new Transform();
            t._go = this; _components.Add(t);
            Engine.Roots.Add(this);
            foreach (var c in components) if (c != typeof(Transform) && c != typeof(RectTransform)) AddComponent(c);
        }

        public Transform transform { get { return (Transform)_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene(!_isPrefab && Root()._isPrefab == false); } }
        private GameObject Root() { var t = transform; while (t.parent != null) t = t.parent; return t.gameObject; }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c._go = this;
            _components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public Component GetComponent(Type t) { return _components.FirstOrDefault(c => !c._destroyed && t.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return transform.GetComponents<T>(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return transform.GetComponentInParent<T>(includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return transform.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return transform.GetComponentInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject { get { return _go; } }
        public Transform transform { get { return _go.transform; } }
        public override string name { get { return _go.name; } set { _go.name = value; } }

        private IEnumerable<Component> Live() { return _go._components.Where(c => !c._destroyed); }
        public T GetComponent<T>() { return Live().OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return Live().OfType<T>().ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.GetComponent<T>();
                    if (c != null) return c;
                }
            return default(T);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return transform.Walk(includeInactive).SelectMany(t => t._go._components).FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return transform.Walk(includeInactive).SelectMany(t => t._go._components.Where(c => !c._destroyed).OfType<T>()).ToArray();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Engine.Sync(_go);
            }
        }
        public bool isActiveAndEnabled { get { return _enabled && !_destroyed && _go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get { return _parent; } }
        public int childCount { get { return _children.Count; } }
        public Transform GetChild(int i) { return _children[i]; }
        public int GetSiblingIndex() { return _parent == null ? Engine.Roots.IndexOf(_go) : _parent._children.IndexOf(this); }
        public void SetSiblingIndex(int i)
        {
            var list = _parent == null ? null : _parent._children;
            if (list == null) { Engine.Roots.Remove(_go); Engine.Roots.Insert(Mathf.Clamp(i, 0, Engine.Roots.Count), _go); return; }
            list.Remove(this); list.Insert(Mathf.Clamp(i, 0, list.Count), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public IEnumerator GetEnumerator() { return _children.ToList().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            if (_parent != null) _parent._children.Remove(this); else Engine.Roots.Remove(_go);
            _parent = p;
            if (p != null) p._children.Add(this); else Engine.Roots.Add(_go);
            // Only world position and rotation are restored in this stub, unlike Unity, which also
            // changes localScale so the world scale stays the same.
            if (worldPositionStays) { position = wp; rotation = wr; }
            Engine.Sync(_go);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public Vector3 lossyScale
        {
            get { var s = _localScale; for (var t = _parent; t != null; t = t._parent) s = new Vector3(s.x * t._localScale.x, s.y * t._localScale.y, s.z * t._localScale.z); return s; }
        }
        public virtual Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.position + _parent.rotation * Scale(_localPosition, _parent.lossyScale); }
            // The getter multiplies by the parent's lossyScale, but this setter does not divide by
            // it. Under a scaled parent, the value read back differs from the value set, unlike
            // Unity, which converts through the parent's whole transform, scale included.
            set { _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position); }
        }
        private static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value.x, value.y, value.z); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 1e-8f) rotation = Quaternion.LookRotation(d); }

        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !_go.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var t in c.Walk(includeInactive)) yield return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        /// <summary>Size of the parent's rectangle (the screen for a root canvas), in local units.</summary>
        private Vector2 ParentSize()
        {
            var p = parent as RectTransform;
            if (p != null && GetComponent<Canvas>() == null) return p.rect.size;
            var cv = GetComponent<Canvas>();
            float sf = cv != null ? cv.scaleFactor : 1f;
            var px = cv != null ? cv.PixelRect().size : new Vector2(Screen.width, Screen.height);
            return new Vector2(px.x / sf, px.y / sf);
        }
        public Rect rect
        {
            get
            {
                var ps = ParentSize();
                var cv = GetComponent<Canvas>();
                if (cv != null && cv.isRootCanvas) return new Rect(-pivot.x * ps.x, -pivot.y * ps.y, ps.x, ps.y);
                var size = new Vector2((anchorMax.x - anchorMin.x) * ps.x + sizeDelta.x, (anchorMax.y - anchorMin.y) * ps.y + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        /// <summary>On a canvas the position is the pivot's place on the screen, in pixels.</summary>
        public override Vector3 position
        {
            get
            {
                if (!(parent is RectTransform) && GetComponent<Canvas>() == null) return base.position;
                var r = ScreenRect();
                return new Vector3(r.x + pivot.x * r.width, r.y + pivot.y * r.height, 0f);
            }
            set
            {
                var p = parent as RectTransform;
                if (p == null) { base.position = value; return; }
                var cur = position;
                var pr = p.ScreenRect();
                float sx = p.rect.width > 0 ? pr.width / p.rect.width : 1f, sy = p.rect.height > 0 ? pr.height / p.rect.height : 1f;
                anchoredPosition += new Vector2((value.x - cur.x) / sx, (value.y - cur.y) / sy);
            }
        }

        /// <summary>The rectangle in screen pixels (origin bottom-left), from the root canvas down.</summary>
        public Rect ScreenRect()
        {
            var cv = GetComponent<Canvas>();
            if (cv != null && cv.isRootCanvas) return cv.PixelRect();
            var p = parent as RectTransform;
            if (p == null) return new Rect(0, 0, Screen.width, Screen.height);
            var pr = p.ScreenRect();
            float sx = p.rect.width > 0 ? pr.width / p.rect.width : 1f, sy = p.rect.height > 0 ? pr.height / p.rect.height : 1f;
            var r = rect;
            float ax = pr.x + anchorMin.x * pr.width + anchoredPosition.x * sx, ay = pr.y + anchorMin.y * pr.height + anchoredPosition.y * sy;
            float w = r.width * sx * localScale.x, h = r.height * sy * localScale.y;
            float cx = (anchorMax.x - anchorMin.x) * pr.width * pivot.x, cy = (anchorMax.y - anchorMin.y) * pr.height * pivot.y;
            return new Rect(ax + cx - pivot.x * w, ay + cy - pivot.y * h, w, h);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            // cam is ignored and only the rectangle's screen pixels are tested, unlike Unity,
            // which uses the camera to project the point for canvases that are not screen-space
            // overlay.
            return rect.ScreenRect().Contains(screenPoint);
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            // rect and cam are ignored, the screen point is returned with z = 0, and the result is
            // always true, unlike Unity, which casts a ray from cam onto the rectangle's plane and
            // returns false when it misses.
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, 0f);
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid) { _valid = valid; }
        public bool IsValid() { return _valid; }
    }
}
namespace UnityEngine.Rendering { internal class NamespaceHolder { } }
