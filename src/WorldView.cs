/*
 * Extends a single-player world so a second local player is also served. Harmony patches map
 * screen projections into each player's viewport and rerun the game's sector search, ZDO release
 * and local zone creation around Player 2. Other patches switch the profile, trigger callbacks and
 * teleports to the right player. Most patches read shared state from LocalPlayerManager (Joined,
 * Depth, ActiveSlot, Players) and gate on WorldPriority.P2(). WorldPriority's InCreateDestroy and
 * Reentry flags scope the sector search to CreateDestroyObjects and stop re-invoked originals from
 * re-triggering their own postfixes. Grass is handled either by widening the single ClutterSystem
 * distance or by a second ClutterSystem that Tick switches on when the players are far apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    // Postfixes the game's static world-to-screen helpers (Camera, Vector3 -> Vector3) so the
    // returned position lands in the viewport of the player whose camera did the projection.
    [HarmonyPatch]
    internal static class WorldToScreenPatch
    {
        /// <summary>
        /// Harmony calls this to pick targets. It scans the two game assemblies for static methods
        /// whose name contains "WorldToScreen" in any case, that return Vector3, take no ref or out
        /// parameters and start with (Camera, Vector3). It logs each match.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var an = asm.GetName().Name;
                // Only the game's own two assemblies are scanned; every other loaded assembly is
                // skipped.
                if (an != "assembly_valheim" && an != "assembly_utils") continue;
                Type[] types;
                // If some types fail to load, the ones that did load are still scanned instead of
                // dropping the whole assembly.
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException re) { types = re.Types.Where(x => x != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name.IndexOf("WorldToScreen", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (m.ReturnType != typeof(Vector3)) continue;
                        var ps = m.GetParameters();
                        // By-ref parameters are excluded because the postfix binds __0 and __1 by
                        // position as plain values.
                        if (ps.Any(p => p.ParameterType.IsByRef)) continue;
                        if (ps.Length >= 2 && ps[0].ParameterType == typeof(Camera) && ps[1].ParameterType == typeof(Vector3))
                        {
                            SplitScreenPlugin.Log.LogInfo($"Screen-position helper patched: {t.Name}.{m.Name}");
                            yield return m;
                        }
                    }
            }
        }

        // Re-express the game's own screen position (full-buffer pixel coordinates) in the pixel
        // space of the player whose camera did the projection, so existing UI follows that camera.
        static void Postfix(Camera __0, Vector3 __1, ref Vector3 __result)
        {
            // With the split layout inactive, the game's position is returned untouched.
            if (!SplitLayout.Active) return;
            Camera cam = __0;
            Vector3 wp = __1;
            if (cam == null) return;
            int side;
            // The main camera maps to Player 1's side, except while Player 2's context is entered
            // (Depth > 0 with ActiveSlot 1), when it maps to side 1.
            if (cam == SplitLayout.MainCam) side = (LocalPlayerManager.Depth > 0 && LocalPlayerManager.ActiveSlot == 1) ? 1 : 0;
            else if (SecondaryCamera.Instance != null && cam == SecondaryCamera.Instance.Cam) side = 1;
            else return; // unknown camera, leave the game's position alone

            var sp = cam.WorldToScreenPoint(wp);
            // The projection is redone on this camera so the result is normalised to its own pixel
            // rect, whatever the game's helper returned. Max(1) guards against division by zero on
            // a camera with no pixels yet.
            float nx = (sp.x - cam.pixelRect.x) / Mathf.Max(1f, cam.pixelWidth), ny = (sp.y - cam.pixelRect.y) / Mathf.Max(1f, cam.pixelHeight);
            // A point behind the camera or outside its rect gets z = -1, so callers testing z > 0
            // treat it as not visible; otherwise the camera depth is kept.
            bool inCam = sp.z > 0 && nx >= 0 && nx <= 1 && ny >= 0 && ny <= 1;
            var vp = SplitLayout.ViewportFor(side);
            // Example: with viewport (0.5, 0, 0.5, 1) on a 1920x1080 screen and nx = ny = 0.5, x =
            // (0.5 + 0.25) * 1920 = 1440 and y = 540.
            __result = new Vector3((vp.x + nx * vp.width) * Screen.width, (vp.y + ny * vp.height) * Screen.height, inCam ? sp.z : -1f);
        }
    }

    // ------------------------------------------------------------------ world serving priority
    // Extends world streaming to Player 2 and adapts the grass distance to the players' separation.
    internal static class WorldPriority
    {
        public static bool InCreateDestroy;   // set while ZNetScene.CreateDestroyObjects runs
        /// <summary>
        /// Set while a patch re-invokes a game method around Player 2, so the postfixes on that
        /// method return at once instead of running again inside the nested call.
        /// </summary>
        public static bool Reentry;
        /// <summary>
        /// Cached ClutterSystem instance and its distance field, looked up once by reflection;
        /// _nextClutter throttles Tick.
        /// </summary>
        static object _clutter;
        static FieldInfo _clutterDist;
        static float _nextClutter;
        static bool _clutterTried;

        /// <summary>
        /// Returns Player 2 only when he has joined, the world-around-both setting is on and he is
        /// alive; otherwise null, which switches off every Player 2 extension that calls it. The q
        /// != null test uses Unity's object comparison, so a destroyed player also counts as null.
        /// </summary>
        public static Player P2() =>
            LocalPlayerManager.Joined && SplitScreenPlugin.WorldAroundBothPlayers.Value
            && LocalPlayerManager.Players[1] is { } q && q != null && !q.IsDead() ? q : null;

        public static void Tick()
        {
            // Runs at most every 0.5 s of unscaled time, so a paused time scale does not stop it.
            if (Time.unscaledTime < _nextClutter) return;
            _nextClutter = Time.unscaledTime + 0.5f;
            // The reflection lookup happens once; _clutterTried stays true even when it failed,
            // until Restore resets it.
            if (!_clutterTried)
            {
                _clutterTried = true;
                try
                {
                    var t = AccessTools.TypeByName("ClutterSystem");
                    if (t != null)
                    {
                        var f = Refl.Field(t, "m_instance") ?? Refl.Field(t, "instance");
                        var pr = AccessTools.Property(t, "instance");
                        _clutter = f != null ? f.GetValue(null) : pr != null ? pr.GetValue(null, null) : null;
                        _clutterDist = Refl.Field(t, "m_distance");
                        // The base distance is captured only on this first lookup, so later
                        // widening never feeds back into it.
                        if (_clutter != null && _clutterDist != null) _clutterOrig = (float)_clutterDist.GetValue(_clutter);
                    }
                    SplitScreenPlugin.Log.LogInfo($"Grass distance control: {(_clutterOrig > 0 ? "base " + _clutterOrig + " m" : "not available")}");
                }
                catch (Exception e) { SplitScreenPlugin.Log.LogWarning($"Grass distance control unavailable: {e.Message}"); }
            }
            // _clutterOrig stays -1 when the distance could not be read, which disables everything
            // below.
            if (_clutter == null || _clutterDist == null || _clutterOrig <= 0) return;
            var p1 = LocalPlayerManager.Players[0];
            if (GrassCopy.Active)
            {
                // With Player 2's own grass system, switch it on only while he is far from Player 1
                // and keep the base distance.
                var q = P2();
                // The threshold is 90% of the base grass distance. With a base of 80 m, Player 2's
                // grass turns on past 72 m of separation.
                bool p2Far = p1 != null && q != null && Vector3.Distance(p1.transform.position, q.transform.position) > _clutterOrig * 0.9f;
                GrassCopy.SetOn(p2Far);
                // In this mode the original keeps its base distance, which undoes any widening
                // left over from the other branch.
                if (!Mathf.Approximately((float)_clutterDist.GetValue(_clutter), _clutterOrig)) _clutterDist.SetValue(_clutter, _clutterOrig);
            }
            else
            {
                var p2 = LocalPlayerManager.Players[1];
                float sep = 0f;
                // Separation is capped by ExtraGrassDistance (a negative value counts as 0) and
                // stays 0 unless both players exist.
                if (p1 != null && p2 != null) sep = Mathf.Min(Vector3.Distance(p1.transform.position, p2.transform.position), Mathf.Max(0, SplitScreenPlugin.ExtraGrassDistance.Value));
                // Rounding to 8 m steps keeps small moves from rewriting the distance. A
                // separation of 45 m with a cap of 100 rounds to 48, so a base of 80 becomes 128
                // m.
                sep = Mathf.Round(sep / 8f) * 8f;
                float want = _clutterOrig + sep;
                if (!Mathf.Approximately((float)_clutterDist.GetValue(_clutter), want)) _clutterDist.SetValue(_clutter, want);
            }
        }

        /// <summary>
        /// Writes the base distance back and clears the cache, so the next Tick looks up the
        /// ClutterSystem again from scratch.
        /// </summary>
        public static void Restore()
        {
            try { if (_clutter != null && _clutterDist != null && _clutterOrig > 0) _clutterDist.SetValue(_clutter, _clutterOrig); } catch { }
            _clutter = null; _clutterDist = null; _clutterOrig = -1; _clutterTried = false;
        }

        /// <summary>
        /// Appends items from src that are not already in dst, keeping dst's order. Because seen is
        /// updated as it goes, duplicates inside src are also added only once.
        /// </summary>
        public static void Merge(List<ZDO> dst, List<ZDO> src)
        {
            if (dst == null || src == null || src.Count == 0) return;
            var seen = new HashSet<ZDO>(dst);
            foreach (var z in src) if (seen.Add(z)) dst.Add(z);
        }
        static float _clutterOrig = -1;
    }

    // Marks the per-frame object build so FindSectorObjects can also collect around Player 2.
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    internal static class CreateDestroyPatch
    {
        static void Prefix() { WorldPriority.InCreateDestroy = true; }
        /// <summary>
        /// The finalizer clears the flag whether or not CreateDestroyObjects threw, and returns the
        /// exception unchanged so the game still sees it.
        /// </summary>
        static Exception Finalizer(Exception __exception) { WorldPriority.InCreateDestroy = false; return __exception; }
    }

    [HarmonyPatch]
    internal static class FindSectorObjectsPatch
    {
        /// <summary>
        /// Targets each FindSectorObjects overload with at least four value parameters, since the
        /// postfix addresses arguments by index: 0 the zone, 1 an optional int, 3 the result list,
        /// and 4 an optional second list.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZDOMan)))
                if (m.Name == "FindSectorObjects" && m.GetParameters().Length >= 4 &&
                    !m.GetParameters().Any(p => p.ParameterType.IsByRef))
                    yield return m;
        }

        static void Postfix(ZDOMan __instance, MethodBase __originalMethod, object[] __args)
        {
            // Acts only inside CreateDestroyObjects and never during its own nested call.
            if (!WorldPriority.InCreateDestroy || WorldPriority.Reentry) return;
            var p2 = WorldPriority.P2();
            if (p2 == null || __args == null || __args.Length < 4) return;
            object a = ZoneSystem.GetZone(p2.transform.position);
            // Equals compares the boxed zone with the caller's original argument.
            if (a.Equals(__args[0])) return; // same area as the primary: identical result, no retrace
            // Run the search around Player 2 into scratch lists, then merge the extra
            // discoveries into the real lists.
            var extraObjects = new List<ZDO>();
            // A second scratch list is made only when the caller passed one.
            var extraDestroy = (__args.Length > 4 && __args[4] != null) ? new List<ZDO>() : null;
            // The argument array is cloned so the caller's array and lists stay untouched until
            // the merge.
            object[] args = (object[])__args.Clone();
            args[0] = a;
            args[3] = extraObjects;
            if (args.Length > 4) args[4] = extraDestroy;
            int reduce = SplitScreenPlugin.Player2AreaReduction.Value;
            // Player 2's search value can be reduced by the setting but never below 1. For
            // example, 3 with a reduction of 1 gives 2.
            if (reduce > 0 && args[1] is int d) args[1] = Mathf.Max(1, d - reduce);
            WorldPriority.Reentry = true;
            // Reentry keeps this postfix out of the nested call. Any exception from that call is
            // discarded, so the primary result still stands, and finally always clears the flag.
            try { try { __originalMethod.Invoke(__instance, args); } catch { } } finally { WorldPriority.Reentry = false; }
            // The caller's lists gain Player 2's objects without duplicates.
            WorldPriority.Merge(__args[3] as List<ZDO>, extraObjects);
            if (extraDestroy != null) WorldPriority.Merge(__args[4] as List<ZDO>, extraDestroy);
        }
    }

    // Runs ReleaseNearbyZDOS a second time around Player 2 when he is away from the original point.
    [HarmonyPatch]
    internal static class ReleaseNearbyPatch
    {
        /// <summary>
        /// Targets ReleaseNearbyZDOS overloads whose first parameter is a Vector3 position, which
        /// the postfix replaces.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZDOMan)))
                if (m.Name == "ReleaseNearbyZDOS" && m.GetParameters().Length >= 1 &&
                    m.GetParameters()[0].ParameterType == typeof(Vector3))
                    yield return m;
        }

        static void Postfix(ZDOMan __instance, MethodBase __originalMethod, object[] __args)
        {
            if (WorldPriority.Reentry) return;
            var p2 = WorldPriority.P2();
            if (p2 == null || __args == null || __args.Length < 1) return;
            Vector3 p2p = p2.transform.position;
            // The check reads the original position from the caller's arguments.
            if (Vector3.Distance(p2p, (Vector3)__args[0]) < 32f) return; // close enough to the original point
            object[] args = (object[])__args.Clone();
            args[0] = p2p;
            WorldPriority.Reentry = true;
            try { try { __originalMethod.Invoke(__instance, args); } catch { } } finally { WorldPriority.Reentry = false; }
        }
    }

    // Also creates the local zones around Player 2 each frame.
    [HarmonyPatch(typeof(ZoneSystem), "Update")]
    internal static class ZoneUpdatePatch
    {
        /// <summary>
        /// Resolved once when the type is first used; if the method is not found, the postfix does
        /// nothing.
        /// </summary>
        static readonly MethodInfo _create = Refl.Method(typeof(ZoneSystem), "CreateLocalZones", typeof(Vector3));
        /// <summary>
        /// A single argument array is shared across calls and overwritten before each invoke.
        /// </summary>
        static readonly object[] _arg = new object[1];

        static void Postfix(ZoneSystem __instance)
        {
            var p2 = WorldPriority.P2();
            if (p2 == null || _create == null) return;
            _arg[0] = p2.transform.position;
            try { _create.Invoke(__instance, _arg); } catch { }
        }
    }

    // The reference position is not updated while Player 2 is the active view.
    [HarmonyPatch(typeof(ZNet), "SetReferencePosition")]
    internal static class ReferencePositionPatch
    {
        static bool Prefix()
        {
            // Returning false skips the original, so the previous reference position stays in
            // place while Player 2's context is entered.
            return !(LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0 && LocalPlayerManager.ActiveSlot == 1);
        }
    }

    // While Player 2 is the active view, the game gets his profile.
    [HarmonyPatch(typeof(Game), "GetPlayerProfile")]
    internal static class PlayerProfilePatch
    {
        /// <summary>
        /// The result is replaced only when CharacterSlot.Current is set; otherwise Player 1's
        /// profile passes through.
        /// </summary>
        static void Postfix(ref PlayerProfile __result)
        {
            if (LocalPlayerManager.Joined && LocalPlayerManager.Depth > 0 &&
                LocalPlayerManager.ActiveSlot == 1 && CharacterSlot.Current != null)
                __result = CharacterSlot.Current;
        }
    }

    // Trigger callbacks hit by Player 2's body run in Player 2's context.
    [HarmonyPatch]
    internal static class TriggerContextPatch
    {
        /// <summary>
        /// Collects every instance OnTriggerEnter, OnTriggerExit and OnTriggerStay(Collider)
        /// declared on MonoBehaviour types in the game assembly. Only methods with a body are
        /// collected.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type[] types;
            try { types = typeof(Player).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException re) { types = re.Types.Where(x => x != null).ToArray(); }
            foreach (var t in types)
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                {
                    if (m.IsStatic || m.IsAbstract || m.ContainsGenericParameters) continue;
                    if (m.Name != "OnTriggerEnter" && m.Name != "OnTriggerExit" && m.Name != "OnTriggerStay") continue;
                    var ps = m.GetParameters();
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(Collider)) continue;
                    bool body = false;
                    try { body = m.GetMethodBody() != null; } catch { }
                    if (body) yield return m;
                }
            }
        }

        static void Prefix(Collider __0, out bool __state)
        {
            __state = false;
            // Switches only when no context is entered yet (Depth 0), so calls already inside a
            // switched context are left alone.
            if (!LocalPlayerManager.Joined || LocalPlayerManager.Depth > 0 || __0 == null) return;
            var p2 = LocalPlayerManager.Players[1];
            if (p2 == null) return;
            var rb = __0.attachedRigidbody;
            // The collider counts as Player 2's when its attached rigidbody sits on his
            // GameObject.
            if (rb == null || rb.gameObject != p2.gameObject) return;
            LocalPlayerManager.Enter(1);
            // __state carries the decision to the finalizer, so Exit pairs with exactly this
            // Enter.
            __state = true;
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            // Runs even if the callback threw, restoring the previous context.
            if (__state) LocalPlayerManager.Exit();
            return __exception;
        }
    }

    // When Player 2 teleports to a point away from Player 1, the teleport is performed on
    // Player 1 instead, so both players travel together.
    [HarmonyPatch(typeof(Player), "TeleportTo", new Type[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
    internal static class TeleportTogetherPatch
    {
        // Lets the nested TeleportTo call on Player 1 pass straight through this prefix.
        static bool _redirecting;
        static bool Prefix(Player __instance, Vector3 __0, Quaternion __1, bool __2, ref bool __result)
        {
            if (_redirecting || !LocalPlayerManager.Joined) return true;
            var p1 = LocalPlayerManager.Players[0];
            var p2 = LocalPlayerManager.Players[1];
            // Only Player 2's teleports are redirected.
            if (p2 == null || __instance != p2 || p1 == null || p1.IsDead() || p1.IsTeleporting()) return true;
            // Destination near Player 1: teleport Player 2 as usual.
            if (Vector3.Distance(__0, p1.transform.position) < 30f) return true;
            _redirecting = true;
            // Player 1's context is entered around the nested call and exited in finally, together
            // with clearing _redirecting.
            LocalPlayerManager.Enter(0);
            try
            {
                try
                {
                    // Reached through reflection, so this patched method is re-entered;
                    // _redirecting makes that pass go to the original. The result is true only
                    // when the call returns a bool true.
                    var r = LocalPlayerManager.TeleportToMethod.Invoke(p1, new object[] { __0, __1, __2 });
                    __result = r is bool b && b;
                }
                catch (Exception e)
                {
                    SplitScreenPlugin.Log.LogWarning($"Taking Player 1 through the portal failed: {(e.InnerException ?? e).Message}");
                    // finally still runs first, so the context and flag are reset before the
                    // original runs on Player 2.
                    return true; // fall back to vanilla with the original player
                }
            }
            finally { LocalPlayerManager.Exit(); _redirecting = false; }
            SplitScreenPlugin.Log.LogInfo($"Player 2 used a portal/entrance: both players travel together to {__0.ToString("F0")}");
            // Skipping the original means Player 2 himself is not moved by this call.
            return false;
        }
    }

    // ------------------------------------------------------------------ grass for Player 2
    // A second ClutterSystem for Player 2, created either as a copy of the original object or as a
    // new component with the original's serialized fields, and enabled only while Player 2 is far
    // from Player 1.
    internal static class GrassCopy
    {
        /// <summary>
        /// Orig is the game's ClutterSystem component and Copy is Player 2's; Destroy clears both.
        /// </summary>
        public static UnityEngine.Component Orig, Copy;
        public static bool On;
        static UnityEngine.GameObject _go;
        /// <summary>
        /// A snapshot taken from the original object. It is restored after building the copy, on
        /// Destroy, and by TickRestore for a few frames.
        /// </summary>
        static StaticSnapshot _snap;
        static int _restoreFrames;

        /// <summary>
        /// True only when the original, the copy and its GameObject all exist.
        /// </summary>
        public static bool Active { get { return Orig != null && Copy != null && _go != null; } }

        public static void Create()
        {
            // Any earlier copy is torn down first, so Create can be called repeatedly.
            Destroy();
            if (!SplitScreenPlugin.GrassAroundBothPlayers.Value) return;
            var cs = AccessTools.TypeByName("ClutterSystem");
            if (cs == null) return;
            // The instance is read from the static field, falling back to the "instance" property.
            _instField = Refl.Field(cs, "m_instance") ?? Refl.Field(cs, "<instance>k__BackingField") ?? Refl.Field(cs, "instance");
            Component orig = null;
            try { orig = _instField != null ? _instField.GetValue(null) as Component : null;
                  if (orig == null) { PropertyInfo pi = AccessTools.Property(cs, "instance"); if (pi != null) orig = pi.GetValue(null, null) as Component; } } catch { }
            if (orig == null || _instField == null) { SplitScreenPlugin.Log.LogInfo("Grass copy: ClutterSystem not found; using the wider single grass radius."); return; }
            var go = orig.gameObject;
            // Counts non-Transform components; exactly one means the object holds only the grass
            // system.
            bool single = orig.GetComponents<Component>().Count(c => c != null && !(c is Transform)) == 1;
            _snap = StaticSnapshot.Take(go);
            try
            {
                // An object holding only the grass system is copied whole; otherwise a new component
                // is created and the original's serialized fields are copied onto it.
                if (single)
                {
                    // The whole object is cloned under the same parent with local coordinates
                    // kept.
                    _go = UnityEngine.Object.Instantiate(go, go.transform.parent, false);
                    _go.name = go.name + "_P2"; Copy = _go.GetComponent(cs);
                }
                else
                {
                    // The object is kept inactive while fields are copied, so the component's
                    // Awake and OnEnable run only once it carries the original's settings.
                    _go = new UnityEngine.GameObject("ClutterSystem_P2"); _go.SetActive(false);
                    Copy = _go.AddComponent(cs);
                    SecondaryCamera.CopySerializedFields(orig, Copy);
                    _go.SetActive(true);
                }
            }
            catch (Exception e) { SplitScreenPlugin.Log.LogWarning($"Grass copy failed: {e.Message}"); }
            finally { _snap.Restore(); }
            // On failure nothing is left behind and Active stays false.
            if (Copy == null) { if (_go != null) UnityEngine.Object.Destroy(_go); _go = null; return; }
            // On is set true first so SetOn(false) passes its unchanged-state check and actually
            // deactivates the copy; three restore frames are scheduled.
            Orig = orig; On = true; _restoreFrames = 3; SetOn(false);
            SplitScreenPlugin.Log.LogInfo(single ? "Player 2 grass system created (copied object)." : "Player 2 grass system created (new component).");
        }

        public static void SetOn(bool on)
        {
            // No-op when the state is unchanged or no copy exists.
            if (_go == null || On == on) return;
            On = on; _go.SetActive(on);
        }
        /// <summary>
        /// Writes the static instance field; reflection errors are swallowed.
        /// </summary>
        public static void SetInstance(Component c) { try { if (_instField != null) _instField.SetValue(null, c); } catch { } }
        public static Component GetInstance() { try { return _instField != null ? _instField.GetValue(null) as Component : null; } catch { return null; } }
        public static void TickRestore()
        {
            // Restores the snapshot on each of the next calls made at Depth 0, up to the count set
            // in Create.
            if (_restoreFrames > 0 && _snap != null && LocalPlayerManager.Depth == 0) { _restoreFrames--; _snap.Restore(); }
        }
        static FieldInfo _instField;
        public static void Destroy()
        {
            if (_go != null)
            {
                var orig = Orig;
                // Copy is cleared before the object is destroyed, so Active is false from here on.
                Copy = null;
                try { UnityEngine.Object.DestroyImmediate(_go); } catch { }
                if (_snap != null) _snap.Restore();
                // Points the static instance back at the original ClutterSystem.
                if (orig != null) SetInstance(orig);
            }
            _go = null; Orig = null; Copy = null; On = false; _restoreFrames = 0;
        }
    }
}
