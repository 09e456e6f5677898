// Stand-in for the Unity player loop: not the real engine. It keeps the scene's objects, sends the
// script messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable,
// OnDestroy, OnTrigger*), clones hierarchies for Instantiate and runs one frame per Step().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Component> All = new List<Component>();
        private static readonly List<Object> _pending = new List<Object>();
        private static readonly HashSet<Component> _awoken = new HashSet<Component>(), _enabled = new HashSet<Component>(), _started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Where exceptions thrown by scripts are reported (Unity logs them and goes on).</summary>
        public static Action<string> Log = Console.WriteLine;

        internal static IEnumerable<Component> AllComponents()
        {
            return All.Where(c => !c._destroyed && !IsPrefab(c._go)).ToList();
        }

        private static bool IsPrefab(GameObject go)
        {
            var t = go.transform; while (t.parent != null) t = t.parent;
            return t.gameObject._isPrefab;
        }

        /// <summary>Marks a hierarchy as an asset: it gets no messages and is found by no search.</summary>
        public static GameObject MakePrefab(GameObject go)
        {
            go._isPrefab = true;
            Roots.Remove(go);
            return go;
        }

        // ---------------- messages ----------------

        internal static MethodInfo Find(Type t, string name, Type arg = null)
        {
            if (_methods.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && x != typeof(MonoBehaviour) && m == null; x = x.BaseType)
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == (arg == null ? 0 : 1));
            return _methods[(t, name)] = m;
        }

        public static void Send(Component c, string message, object arg = null)
        {
            var m = Find(c.GetType(), message, arg == null ? null : typeof(object));
            if (m == null) return;
            try { m.Invoke(c, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Log("[Unity] Exception in " + c.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        internal static void Added(Component c)
        {
            All.Add(c);
            if (c is MonoBehaviour) Sync(c._go);
        }

        /// <summary>Sends Awake / OnEnable / OnDisable to the behaviours under go whose state changed.</summary>
        internal static void Sync(GameObject go)
        {
            if (go == null || IsPrefab(go)) return;
            foreach (var c in go.transform.Walk(true).SelectMany(t => t._go._components).OfType<MonoBehaviour>().ToList())
            {
                if (c._destroyed) continue;
                if (c._go.activeInHierarchy && _awoken.Add(c)) Send(c, "Awake");
                if (c._destroyed) continue;
                bool on = c.isActiveAndEnabled;
                if (on && _enabled.Add(c)) Send(c, "OnEnable");
                else if (!on && _enabled.Remove(c)) Send(c, "OnDisable");
            }
        }

        // ---------------- destroy ----------------

        internal static void DeferDestroy(Object o) { if (!_pending.Contains(o)) _pending.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (var t in go.transform.Walk(true).Reverse().ToList())
                {
                    foreach (var c in t._go._components.ToList()) Teardown(c);
                    t._go._destroyed = true;
                }
                if (go.transform._parent != null) go.transform._parent._children.Remove(go.transform);
                Roots.Remove(go);
            }
            else if (o is Component comp)
            {
                if (comp is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + comp.name + "'.");
                Teardown(comp);
                comp._go._components.Remove(comp);
            }
            else o._destroyed = true;
        }

        private static void Teardown(Component c)
        {
            if (c._destroyed) return;
            if (_enabled.Remove(c)) Send(c, "OnDisable");
            if (_awoken.Contains(c)) Send(c, "OnDestroy");
            c._destroyed = true;
            _awoken.Remove(c); _started.Remove(c);
            All.Remove(c);
        }

        // ---------------- instantiate ----------------

        internal static Object Clone(Object original, Transform parent, Vector3 pos, Quaternion rot, bool setPos)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (!(original is GameObject) && !(original is Component))
            {
                var so = (Object)Activator.CreateInstance(original.GetType(), true);
                so.name = original.name + "(Clone)";
                CopyFields(original, so, map);
                return so;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var copyGo = CopyTree(srcGo, map);
            copyGo.name = srcGo.name + "(Clone)";
            foreach (var kv in map.ToList()) if (kv.Key is Component) CopyFields(kv.Key, kv.Value, map);
            Roots.Add(copyGo);
            if (parent != null) copyGo.transform.SetParent(parent, false);
            if (setPos) copyGo.transform.SetPositionAndRotation(pos, rot);
            foreach (var c in map.Values.OfType<Component>()) All.Add(c);
            Sync(copyGo);
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var t = (Transform)Activator.CreateInstance(src.transform.GetType(), true);
            var go = new GameObject(src.name, t) { layer = src.layer };
            map[src] = go; map[src.transform] = t;
            if (!src.activeSelf) go.SetActive(false);
            foreach (var c in src._components.Skip(1).Where(c => !c._destroyed))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._go = go; go._components.Add(cc); map[c] = cc;
            }
            foreach (var child in src.transform._children)
            {
                var cgo = CopyTree(child._go, map);
                cgo.transform._parent = t; t._children.Add(cgo.transform);
            }
            return go;
        }

        private static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

        /// <summary>Copies the fields Unity would serialize: all of an engine type's own state, a script's
        /// public and [SerializeField] fields; references into the copied hierarchy point at the copies.</summary>
        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Transform) && (f.Name == "_parent" || f.Name == "_children")) continue;
                    if (f.IsInitOnly && !engine) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!engine && (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsNotSerialized)) continue;
                    var v = f.GetValue(src);
                    // A UnityEvent field becomes a new, empty instance, so listeners set in the
                    // source are not copied. Unity serializes persistent listeners and copies them
                    // into the clone.
                    if (v is Events.UnityEventBase) v = Activator.CreateInstance(v.GetType());
                    else v = CopyValue(v, map, engine);
                    f.SetValue(dst, v);
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, bool engine)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, engine), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map, engine));
                return nl;
            }
            // A script field holding a non-serializable class instance is shared by reference with
            // the clone. Unity does not serialize such fields, so in a Unity clone they keep their
            // default value.
            if (engine || !t.IsSerializable) return v;
            var copy = Activator.CreateInstance(t, true);
            CopyFields(v, copy, map);
            return copy;
        }

        // ---------------- the frame ----------------

        /// <summary>Runs one frame: time, input latch, FixedUpdate, Update, LateUpdate, rendering, OnGUI,
        /// triggers, then the deferred destroys.</summary>
        public static void Step()
        {
            Time.Advance();
            InputSystem.InputSystem.Latch();
            foreach (var c in Live()) if (_started.Add(c)) Send(c, "Start");
            Time.inFixedTimeStep = true;
            // Each Step runs FixedUpdate exactly once, while Unity runs it zero or more times per
            // frame depending on the fixed timestep.
            Each("FixedUpdate");
            Time.inFixedTimeStep = false;
            Each("Update");
            Each("LateUpdate");
            Camera.RenderAll();
            GUI.RunPasses(c => Send(c, "OnGUI"), Live);
            // Trigger messages arrive here, after OnGUI. In Unity they arrive in the physics step
            // that follows FixedUpdate, before Update.
            Physics.FireTriggers();
            // Objects destroyed while others are torn down (in OnDestroy) go in the same pass.
            for (var now = _pending.ToList(); now.Count > 0; now = _pending.ToList()) { _pending.Clear(); foreach (var o in now) DestroyNow(o); }
        }

        private static List<MonoBehaviour> Live()
        {
            return All.OfType<MonoBehaviour>().Where(c => !c._destroyed && c.isActiveAndEnabled && !IsPrefab(c._go)).ToList();
        }

        private static void Each(string message)
        {
            foreach (var c in Live())
            {
                if (!c.isActiveAndEnabled) continue;
                if (message == "Update" && !_started.Contains(c)) { _started.Add(c); Send(c, "Start"); }
                Send(c, message);
            }
        }
    }
}
