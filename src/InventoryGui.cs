/*
 * Gives Player 2 separate copies of Valheim's inventory window and of other singleton UI
 * components, and runs their methods in the owning player's context. InvClone and UiCopy snapshot
 * the static Unity-object fields under a root canvas, instantiate that canvas, restore the
 * snapshot straight away and again on up to three later TickRestore calls made outside any player
 * context, so the static instance keeps pointing at the original. Harmony patches wrap instance
 * methods of InventoryGui, EnemyHud and ClutterSystem in LocalPlayerManager's Enter/Exit calls,
 * and redirect every static GetMainCamera to the secondary camera while slot 1 is the active
 * context. Create must run before the copies are used; Destroy removes them and puts the original
 * instance back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    /// <summary>Second inventory window for Player 2. The root canvas of the original
    /// InventoryGui is instantiated once more; the static singleton references found on it
    /// are snapshotted before and restored after copying, and again for a few frames
    /// afterwards, so that the original window stays the registered instance.
    /// P1 = original (unchanged), P2 = clone. InventoryGui.instance is switched to the
    /// wanted window only temporarily.</summary>
    internal static class InvClone
    {
        /// <summary>
        /// Gui1 is the original window and Gui2 its copy; both are set only by a successful Create
        /// and cleared by Destroy.
        /// </summary>
        public static InventoryGui Gui1;
        public static InventoryGui Gui2;

        /// <summary>
        /// The first name that resolves is used; if none does, SetInstance falls back to the
        /// property setter below.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _instField =
            Refl.Field(typeof(InventoryGui), "m_instance")
            ?? Refl.Field(typeof(InventoryGui), "<instance>k__BackingField")
            ?? Refl.Field(typeof(InventoryGui), "instance");

        // Newer Valheim versions may only expose a "instance" PROPERTY -> setter
        private static readonly System.Reflection.MethodInfo _instSetter =
            AccessTools.Property(typeof(InventoryGui), "instance") != null
                ? AccessTools.Property(typeof(InventoryGui), "instance").GetSetMethod(true)
                : null;

        /// <summary>
        /// True only between a successful Create and the next Destroy.
        /// </summary>
        public static bool Active { get { return Gui2 != null && Gui1 != null; } }

        /// <summary>
        /// Writes the static instance through the field when found, otherwise through the setter;
        /// errors are swallowed, leaving the instance unchanged.
        /// </summary>
        public static void SetInstance(InventoryGui g)
        {
            try
            {
                if (_instField != null) _instField.SetValue(null, g);
                else if (_instSetter != null) { _arg[0] = g; _instSetter.Invoke(null, _arg); }
            }
            catch { }
        }

        /// <summary>
        /// Reused argument array for the setter call, so no array is allocated per switch.
        /// </summary>
        private static readonly object[] _arg = new object[1];

        /// <summary>
        /// Copied canvas root, the snapshot taken before copying, and how many more TickRestore
        /// calls will reapply that snapshot.
        /// </summary>
        private static UnityEngine.GameObject _root2;
        private static StaticSnapshot _snap;
        private static int _restoreFrames;

        /// <summary>.m_instance switched and compared against THIS window only.</summary>
        public static bool IsVisibleSafe(int slot)
        {
            try
            {
                // Slot 1 maps to the copy; every other slot value maps to the original window.
                if (Active) return IsVisible(slot == 1 ? Gui2 : Gui1);
                // Without a copy, the shared window counts as visible for a slot only when it is
                // open and that slot owns it.
                return InventoryGui.IsVisible() && LocalPlayerManager.InventoryOwner == slot;
            }
            catch { return false; }
        }

        /// <summary>
        /// InventoryGui.IsVisible reads the static instance, so the instance is pointed at g for
        /// the call and set back in finally even if the call throws.
        /// </summary>
        public static bool IsVisible(InventoryGui g)
        {
            InventoryGui prev = InventoryGui.instance;
            SetInstance(g);
            try { return InventoryGui.IsVisible(); }
            finally { SetInstance(prev); }
        }

        /// <summary>Removes the content (slot/recipe elements) copied from P1 from the
        /// duplicate window; the empty grid/list and parent hierarchy remain and are
        /// filled again later.</summary>
        private static void PurgeCopiedContent(UnityEngine.GameObject copy)
        {
            int n = 0;
            // Looked up by name; if the type is missing, grids are left untouched and only the
            // recipe list is purged.
            Type gridType = AccessTools.TypeByName("InventoryGrid");

            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                Type t = mb.GetType();

                string[] roots;
                string[] lists;
                string[] ints;
                // Only exact type matches are purged; components of other types are passed over.
                if (t == typeof(InventoryGui))
                {
                    roots = new[] { "m_recipeListRoot" };
                    lists = new[] { "m_recipeList" };
                    ints = new string[0];
                }
                else if (gridType != null && t == gridType)
                {
                    roots = new[] { "m_gridRoot" };
                    lists = new[] { "m_elements" };
                    ints = new[] { "m_width", "m_height" };
                }
                else continue;

                foreach (string rn in roots)
                {
                    System.Reflection.FieldInfo rf = Refl.Field(t, rn);
                    Transform rt = rf != null ? rf.GetValue(mb) as Transform : null;
                    if (rt == null) continue;
                    // Iterates backwards because DestroyImmediate removes each child at once,
                    // which would shift later indexes.
                    for (int i = rt.childCount - 1; i >= 0; i--)
                    {
                        UnityEngine.Object.DestroyImmediate(rt.GetChild(i).gameObject);
                        n++;
                    }
                }
                foreach (string ln in lists)
                {
                    System.Reflection.FieldInfo lf = Refl.Field(t, ln);
                    // The element list is emptied along with the destroyed rows; a field that is
                    // not an IList is left alone.
                    System.Collections.IList l = lf != null ? lf.GetValue(mb) as System.Collections.IList : null;
                    if (l != null) l.Clear();
                }
                foreach (string iFieldName in ints)
                {
                    System.Reflection.FieldInfo f = Refl.Field(t, iFieldName);
                    // Width and height are zeroed only when the field is an int.
                    if (f != null && f.FieldType == typeof(int)) f.SetValue(mb, 0);
                }
            }
            SplitScreenPlugin.Log.LogInfo("Player 2 window: removed " + n +
                " copied slot/recipe rows of Player 1.");
        }

        /// <summary>Instantiate the P1 canvas copy.
        /// Returns false -> fallback on the shared window.</summary>
        public static bool Create()
        {
            // Any earlier copy is removed and the original instance restored before a new copy is
            // made.
            Destroy();

            if (_instField == null && _instSetter == null)
            {
                SplitScreenPlugin.Log.LogWarning(
                    "Can't redirect InventoryGui.instance; using the shared window + backpack.");
                return false;
            }

            InventoryGui gui1 = InventoryGui.instance;
            if (gui1 == null) return false;
            Canvas rootCanvas = gui1.GetComponentInParent<Canvas>();
            if (rootCanvas == null) return false;
            // The whole root canvas is copied, not only the InventoryGui object, so the copy keeps
            // its full UI hierarchy.
            rootCanvas = rootCanvas.rootCanvas;

            // The snapshot is taken before Instantiate because the copied components' Awake runs
            // during Instantiate and may overwrite the static references.
            _snap = StaticSnapshot.Take(rootCanvas.gameObject);
            UnityEngine.GameObject copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(rootCanvas.gameObject,
                    rootCanvas.transform.parent, false);
            }
            catch (Exception ex)
            {
                SplitScreenPlugin.Log.LogError("Inventory copy failed: " + ex.Message);
            }
            finally { _snap.Restore(); }
            if (copy == null) return false;

            copy.name = rootCanvas.gameObject.name + "_P2";
            InventoryGui gui2 = copy.GetComponentInChildren<InventoryGui>(true);
            if (gui2 == null)
            {
                // A copy without an InventoryGui is destroyed immediately and the snapshot applied
                // again, since the destruction may also touch static fields.
                UnityEngine.Object.DestroyImmediate(copy);
                _snap.Restore();
                SplitScreenPlugin.Log.LogWarning("Inventory copy has no InventoryGui; using the shared window + backpack.");
                return false;
            }

            Gui1 = gui1;
            Gui2 = gui2;
            _root2 = copy;
            PurgeCopiedContent(copy);
            // Three more restores on later qualifying frames cover static writes made after
            // Instantiate has returned.
            _restoreFrames = 3;
            SplitScreenPlugin.Log.LogInfo("Player 2 inventory window created ('" + copy.name +
                "'), guarded singletons: " + _snap.Count);
            return true;
        }

        public static void TickRestore()
        {
            // Skipped while a player context is entered, so a temporary instance switch is not
            // undone mid-call; with a count of 3 the snapshot is reapplied on three such calls,
            // then this is a no-op.
            if (_restoreFrames <= 0 || _snap == null || LocalPlayerManager.Depth != 0) return;
            _restoreFrames--;
            _snap.Restore();
        }

        public static void Destroy()
        {
            if (_root2 != null)
            {
                // Prefer the original window as the instance to restore; without one, keep
                // whatever is currently registered.
                InventoryGui restore = Gui1 != null ? Gui1 : InventoryGui.instance;
                // Gui2 is cleared before destroying, so Active is false while the copy's own
                // patched methods run during destruction.
                Gui2 = null;
                try { UnityEngine.Object.DestroyImmediate(_root2); }
                catch (Exception ex)
                {
                    SplitScreenPlugin.Log.LogWarning("Destroying P2 inventory window: " + ex.Message);
                }
                // After destruction the snapshot is reapplied and the instance set explicitly, in
                // case the destroyed copy changed them.
                if (_snap != null) _snap.Restore();
                if (restore != null) SetInstance(restore);
            }
            _root2 = null;
            Gui1 = null;
            Gui2 = null;
            _restoreFrames = 0;
        }
    }

    /// <summary>Runs every InventoryGui instance method in the context of the player
    /// owning that window. Without a clone, Update additionally handles the inventory
    /// buttons and is skipped in the frame marked by the player manager.</summary>
    [HarmonyPatch]
    internal static class InvGuiContextPatch
    {
        /// <summary>
        /// Yields every non-static, non-abstract, non-generic method with a body declared on
        /// InventoryGui; a method whose body cannot be read is left out.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(typeof(InventoryGui)))
            {
                bool ok = false;
                try { ok = !m.IsStatic && !m.IsAbstract && !m.ContainsGenericParameters && m.GetMethodBody() != null; }
                catch { }
                if (ok) yield return m;
            }
        }

        /// <summary>
        /// __state tells the Finalizer whether a player context was entered and must be exited.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, System.Reflection.MethodBase __originalMethod, out bool __state)
        {
            __state = false;
            // Before a second player has joined, every method runs unchanged.
            if (!LocalPlayerManager.Joined) return true;

            bool isUpdate = __originalMethod.Name == "Update";

            // P2's copy without a second player: skip
            if (InvClone.Active && __instance == InvClone.Gui2 && LocalPlayerManager.Players[1] == null)
                return false;

            // Shared window: inventory buttons are handled by the player manager
            if (!InvClone.Active && isUpdate && LocalPlayerManager.Players[1] != null)
                LocalPlayerManager.HandleInventoryButtons();

            // EnterFor reports whether it entered a context; each true must be matched by exactly
            // one Exit.
            __state = LocalPlayerManager.EnterFor(__instance);

            // In the marked frame the shared window's Update is skipped; the context is exited
            // here and __state cleared because Harmony still runs the Finalizer when the original
            // is skipped.
            if (!InvClone.Active && isUpdate && LocalPlayerManager.SkipInventoryGuiFrame == Time.frameCount)
            {
                if (__state) { LocalPlayerManager.Exit(); __state = false; }
                return false;
            }

            return true;
        }
        /// <summary>
        /// Exits even when the original throws, keeping the context depth balanced, and returns the
        /// exception unchanged so it is still rethrown.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) LocalPlayerManager.Exit();
            return __exception;
        }
    }

    /// <summary>Copy of a singleton UI component for Player 2, made like InvClone:
    /// the static singleton references are restored after copying, so the original
    /// stays the registered instance.</summary>
    internal class UiCopy
    {
        /// <summary>
        /// Type whose singleton is copied; when null, every accessor stays null and Create returns
        /// false.
        /// </summary>
        public readonly Type ComponentType;
        public Component Orig;
        public Component Copy;
        /// <summary>
        /// Same roles as the matching fields in InvClone, but held per instance so several
        /// component types can be copied independently.
        /// </summary>
        private UnityEngine.GameObject _root;
        private StaticSnapshot _snap;
        private int _restoreFrames;

        /// <summary>
        /// Static instance field found under one of three names; the property getter and setter are
        /// looked up independently as fallbacks.
        /// </summary>
        private readonly System.Reflection.FieldInfo _field;
        private readonly System.Reflection.MethodInfo _getter;
        private readonly System.Reflection.MethodInfo _setter;
        private readonly object[] _arg = new object[1];

        public UiCopy(Type t)
        {
            ComponentType = t;
            if (t == null) return;
            _field = Refl.Field(t, "m_instance")
                     ?? Refl.Field(t, "<instance>k__BackingField")
                     ?? Refl.Field(t, "instance");
            System.Reflection.PropertyInfo pp = AccessTools.Property(t, "instance");
            if (pp != null)
            {
                _getter = pp.GetGetMethod(true);
                _setter = pp.GetSetMethod(true);
            }
        }

        public bool Active { get { return Orig != null && Copy != null; } }

        /// <summary>
        /// Reads through the field when found, otherwise the getter; returns null on failure or
        /// when the value is not a Component.
        /// </summary>
        public Component GetInstance()
        {
            try
            {
                if (_field != null) return _field.GetValue(null) as Component;
                if (_getter != null) return _getter.Invoke(null, null) as Component;
            }
            catch { }
            return null;
        }

        public void SetInstance(Component c)
        {
            try
            {
                if (_field != null) _field.SetValue(null, c);
                else if (_setter != null) { _arg[0] = c; _setter.Invoke(null, _arg); }
            }
            catch { }
        }

        public bool Create()
        {
            Destroy();
            // Requires a way to write the instance, since restoring it after copying depends on
            // that.
            if (ComponentType == null || (_field == null && _setter == null)) return false;
            Component orig = GetInstance();
            if (orig == null) return false;

            Canvas rootCanvas = orig.GetComponentInParent<Canvas>();
            // Copies the whole root canvas when the component sits under one, otherwise only the
            // component's own GameObject.
            UnityEngine.GameObject host = rootCanvas != null ? rootCanvas.rootCanvas.gameObject : orig.gameObject;
            _snap = StaticSnapshot.Take(host);
            UnityEngine.GameObject copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(host, host.transform.parent, false);
            }
            catch (Exception ex)
            {
                SplitScreenPlugin.Log.LogError(ComponentType.Name + " copy failed: " + ex.Message);
            }
            finally { _snap.Restore(); }
            if (copy == null) return false;

            copy.name = host.name + "_P2";
            // The copy is found by component type, including inactive objects; unlike InvClone, no
            // content is purged.
            Component c2 = copy.GetComponentInChildren(ComponentType, true);
            if (c2 == null)
            {
                UnityEngine.Object.DestroyImmediate(copy);
                _snap.Restore();
                return false;
            }

            Orig = orig;
            Copy = c2;
            _root = copy;
            _restoreFrames = 3;
            SplitScreenPlugin.Log.LogInfo(ComponentType.Name + " copy for Player 2 created ('" + copy.name + "').");
            return true;
        }

        public void TickRestore()
        {
            // Same rule as InvClone.TickRestore: only outside any player context, and at most
            // three times after Create.
            if (_restoreFrames <= 0 || _snap == null || LocalPlayerManager.Depth != 0) return;
            _restoreFrames--;
            _snap.Restore();
        }

        public void Destroy()
        {
            if (_root != null)
            {
                // The original is captured before the fields are cleared so it can be
                // re-registered after the copy is destroyed; destruction errors are ignored.
                Component restore = Orig;
                Copy = null;
                try { UnityEngine.Object.DestroyImmediate(_root); } catch { }
                if (_snap != null) _snap.Restore();
                if (restore != null) SetInstance(restore);
            }
            _root = null;
            Orig = null;
            Copy = null;
            _restoreFrames = 0;
        }
    }

    /// <summary>Player 2 copy of the EnemyHud (nameplates).</summary>
    internal static class NameplateCopy
    {
        /// <summary>
        /// Create is attempted only when the EnemyHud type was found when Ui was built.
        /// </summary>
        public static void Create()
        {
            if (Ui.ComponentType != null) Ui.Create();
            else SplitScreenPlugin.Log.LogWarning("EnemyHud type not found.");
        }

        public static readonly UiCopy Ui = new UiCopy(AccessTools.TypeByName("EnemyHud"));
    }

    /// <summary>Runs the instance methods of the P2 nameplate and grass copies
    /// in Player 2's context.</summary>
    [HarmonyPatch]
    internal static class CopyContextPatch
    {
        /// <summary>
        /// Every non-static, non-abstract, non-generic method with a body declared on EnemyHud or
        /// ClutterSystem; a type that cannot be found is skipped.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string tn in new[] { "EnemyHud", "ClutterSystem" })
            {
                Type t = AccessTools.TypeByName(tn);
                if (t == null) continue;
                foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(t))
                {
                    bool ok = false;
                    try { ok = !m.IsStatic && !m.IsAbstract && !m.ContainsGenericParameters && m.GetMethodBody() != null; }
                    catch { }
                    if (ok) yield return m;
                }
            }
        }

        private static bool Prefix(object __instance, out bool __state)
        {
            __state = false;
            if (!LocalPlayerManager.Joined || __instance == null) return true;
            // Reference comparison against the two copies; every other instance runs without a
            // context switch.
            bool copy = (NameplateCopy.Ui.Active && __instance == (object)NameplateCopy.Ui.Copy) ||
                        (GrassCopy.Active && __instance == (object)GrassCopy.Copy);
            if (!copy) return true;  // the original is always local P1's

            // A copy with no Player 2 does nothing: the original method is skipped.
            if (LocalPlayerManager.Players[1] == null) return false;  // no Player 2: skip
            // Already in P2's own context -> do not re-enter
            if (LocalPlayerManager.Depth > 0 && LocalPlayerManager.ActiveSlot == 1) return true;
            // Enters slot 1 and marks __state so the Finalizer exits exactly once, even if the
            // method throws.
            LocalPlayerManager.Enter(1);
            __state = true;
            return true;
        }
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) LocalPlayerManager.Exit();
            return __exception;
        }
    }

    /// <summary>
    /// Replaces the camera returned by Valheim's static GetMainCamera methods while Player 2's
    /// context is active.
    /// </summary>
    [HarmonyPatch]
    internal static class MainCameraPatch
    {
        /// <summary>
        /// Scans only assembly_valheim and assembly_utils for static, parameterless methods named
        /// GetMainCamera that return a Camera.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = assembly.GetName().Name;
                if (an != "assembly_valheim" && an != "assembly_utils")
                    continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the ones that did load are still searched.
                    types = ex.Types.Where(x => x != null).ToArray();
                }
                foreach (Type type in types)
                {
                    foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static))
                        if (m.Name == "GetMainCamera" && m.ReturnType == typeof(Camera) && m.GetParameters().Length == 0) yield return m;
                }
            }
        }

        /// <summary>
        /// The result is swapped only when joined, inside a context, slot 1 active and a secondary
        /// camera present; in every other case the original camera is returned.
        /// </summary>
        static void Postfix(ref Camera __result)
        {
            if (LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0 && LocalPlayerManager.ActiveSlot == 1 && SecondaryCamera.Instance != null) __result = SecondaryCamera.Instance.Cam;
        }
    }
}
