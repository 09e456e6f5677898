/*
 * Cached reflection helpers that find fields and methods, including non-public ones, on a type or
 * any of its base types, and that recover a GameObject from an object that is one, is a Component,
 * or holds one in a field. Field and FieldOrType share one cache keyed by type and lookup, while
 * Method walks the bases without caching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimLocalCoop
{
    // Cached reflection lookups that walk Type.BaseType.
    internal static class Refl
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Misses are cached as null too, so a failed lookup is never repeated.
        /// </summary>
        static readonly Dictionary<string, FieldInfo> _fields = new Dictionary<string, FieldInfo>();

        public static FieldInfo Field(Type t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) return null;
            // The assembly-qualified name keeps same-named types from different assemblies apart.
            var key = t.AssemblyQualifiedName + "|" + name;
            FieldInfo f;
            if (_fields.TryGetValue(key, out f)) return f;
            // Uses DeclaredOnly at each level while climbing BaseType, so private fields of base
            // classes are found; the first level that declares the name wins.
            for (var cur = t; cur != null && f == null; cur = cur.BaseType)
            {
                try { f = cur.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { }
            }
            _fields[key] = f;
            return f;
        }

        /// <summary>
        /// When no field has the given name, falls back to the first instance field on the type or
        /// a base whose type is assignable to want; for example, a field declared as RectTransform
        /// satisfies want = Component.
        /// </summary>
        public static FieldInfo FieldOrType(Type t, string name, Type want)
        {
            var f = Field(t, name);
            if (f != null || t == null || want == null) return f;
            // This key omits the field name and contains a colon, which no field name has, so it
            // cannot collide with a name key.
            var key = t.AssemblyQualifiedName + "|type:" + want.FullName;
            if (_fields.TryGetValue(key, out f)) return f;
            // break leaves only the inner loop; the outer loop then stops because f is set. Static
            // fields are not considered in this fallback.
            for (var cur = t; cur != null && f == null; cur = cur.BaseType)
                foreach (var fi in cur.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (want.IsAssignableFrom(fi.FieldType)) { f = fi; break; }
            _fields[key] = f;
            return f;
        }

        /// <summary>
        /// Looks on the given type only. With args it needs an exact signature match; without args
        /// it returns the first method of that name in reflection order, whichever overload that
        /// is. Reflection errors read as null.
        /// </summary>
        public static MethodInfo DeclaredMethod(Type t, string name, Type[] args = null)
        {
            if (t == null) return null;
            try
            {
                if (args != null)
                    return t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly, null, args, null);
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    if (m.Name == name) return m;
            }
            catch { }
            return null;
        }

        public static MethodInfo Method(Type t, string name, params Type[] args)
        {
            // A call such as Method(t, "X") arrives with an empty params array; turning it into
            // null makes it match by name instead of requiring a parameterless signature.
            if (args != null && args.Length == 0) args = null;
            for (var cur = t; cur != null; cur = cur.BaseType)
            {
                var m = DeclaredMethod(cur, name, args);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// Returns null for null input or when no GameObject can be found.
        /// </summary>
        public static GameObject GoOf(object el)
        {
            if (el == null) return null;
            var asGo = el as GameObject;
            if (asGo != null) return asGo;
            var asC = el as Component;
            if (asC != null) return asC.gameObject;
            var f = FieldOrType(el.GetType(), "m_go", typeof(GameObject));
            if (f != null && f.GetValue(el) is GameObject g) return g;
            // Next tries a RectTransform or any other Component held in a field and returns its
            // gameObject.
            f = FieldOrType(el.GetType(), "m_go", typeof(RectTransform)) ?? FieldOrType(el.GetType(), "m_go", typeof(Component));
            var c = f != null ? f.GetValue(el) as Component : null;
            return c != null ? c.gameObject : null;
        }
    }
}
