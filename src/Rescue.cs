/*
 * Recovery helpers for the two local players. Run either discards a dead or missing Player 2 so
 * that he respawns at once, or moves a live one next to Player 1, then calls RepairP1. PullToP1
 * chooses a spot with LandingSpot, moves Player 2 there with Place, and plays a smoke effect at
 * both ends, which FindPuff looks up once. Watchdog polls every half second of unscaled time for a
 * visible loading overlay, a wrong game local player or a disabled main camera. It calls RepairP1
 * once such a problem has lasted more than 2.5 seconds.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimLocalCoop
{
    static class Rescue
    {
        static float _nextWatch;
        /// <summary>
        /// FieldInfo for Hud's m_loadingScreen, read only through LoadingScreen, which checks it
        /// for null first.
        /// </summary>
        static readonly FieldInfo _loadingF = Refl.Field(typeof(Hud), "m_loadingScreen");

        public static void Run()
        {
            // The rescue key: respawn Player 2 or pull him to Player 1, then repair Player 1's view.
            var p2 = LocalPlayerManager.Players[1];
            if (p2 == null || p2.IsDead())
            {
                // A dead Player 2 is removed through ZNetScene and his slot emptied; a missing one
                // only has the slot and RespawnAt reset.
                if (p2 != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(p2.gameObject);
                LocalPlayerManager.Players[1] = null;
                LocalPlayerManager.RespawnAt = 0; // respawn now
            }
            else PullToP1("rescue key");
            RepairP1("rescue key");
        }

        public static void PullToP1(string why)
        {
            var p1 = LocalPlayerManager.Players[0];
            var p2 = LocalPlayerManager.Players[1];
            // Nothing happens when either player is missing or dead.
            if (p1 == null || p2 == null || p1.IsDead() || p2.IsDead()) return;
            Vector3 from = p2.transform.position;
            Vector3 to = LandingSpot(p1);
            // Smoke plays at the departure spot before the move and at the arrival spot after it.
            Puff(from);
            Place(p2, to, p1.transform.rotation);
            Puff(to);
            SplitScreenPlugin.Log.LogInfo($"Player 2 pulled to Player 1 ({why}), was {Vector3.Distance(from, to):F0} m away.");
        }

        // Where Player 2 should appear: behind Player 1, on the ground, not in a wall or on anyone's head.
        public static Vector3 LandingSpot(Player p1)
        {
            Vector3 center = p1.transform.position;
            // solid is what counts as ground for the downward ray; blocked adds the character
            // layers so that a spot inside another character is rejected.
            int solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            int blocked = solid | LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
            // Angles are relative to Player 1's facing: the diagonals behind him first, then the
            // sides, straight behind, the front diagonals and finally straight ahead. All eight
            // are tried at 2.2 m before any at 3.5 m.
            float[] angles = { 135f, -135f, 90f, -90f, 180f, 45f, -45f, 0f };
            foreach (float dist in new[] { 2.2f, 3.5f })
            foreach (float ang in angles)
            {
                // Example: with Player 1 at yaw 0 (facing +Z), angle 135 gives the direction
                // (0.71, 0, -0.71), so at 2.2 m the probe sits 1.56 m to his right and 1.56 m
                // behind him.
                Vector3 dir = Quaternion.Euler(0, p1.transform.eulerAngles.y + ang, 0) * Vector3.forward;
                Vector3 from = center + dir * dist;
                // The ray starts 3 m above the probe point and reaches 8 m, so it finds ground
                // from 3 m above to 5 m below it; triggers are ignored.
                if (!Physics.Raycast(from + Vector3.up * 3f, Vector3.down, out var hit, 8f, solid, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(hit.point.y - center.y) > 2.5f) continue; // a cliff or a floor above / below
                if (hit.rigidbody != null && hit.rigidbody.GetComponentInParent<Character>() != null) continue; // standing on somebody
                Vector3 spot = hit.point + Vector3.up * 0.05f;
                // The capsule spans 0.15 m to 2.0 m above the spot (ends at 0.55 and 1.6 with a
                // 0.4 m radius), so the ground under the spot does not count as blocking, but a
                // wall, roof or character does.
                if (Physics.CheckCapsule(spot + Vector3.up * 0.55f, spot + Vector3.up * 1.6f, 0.4f, blocked, QueryTriggerInteraction.Ignore)) continue;
                return spot;
            }
            // If all 16 probes fail, Player 2 goes 2.5 m to Player 1's right and 0.3 m up, without
            // any checks.
            return center + p1.transform.right * 2.5f + Vector3.up * 0.3f;
        }

        /// <summary>
        /// Writes the pose to both the Rigidbody and the Transform and zeroes both velocities so
        /// that he arrives at rest; SyncTransforms passes the new pose to physics at once instead
        /// of at the next simulation step.
        /// </summary>
        public static void Place(Player p2, Vector3 pos, Quaternion rot)
        {
            // Clear the control script's memory that Player 2 is still standing on whatever it last used to stand on.
            foreach (var fn in _groundFields)
            {
                try
                {
                    var f = Refl.Field(typeof(Character), fn);
                    if (f == null) continue;
                    // Bools are reset to false and reference fields to null, while other
                    // value-type fields stay as they are; a missing field or a failed write is
                    // skipped.
                    if (f.FieldType == typeof(bool)) f.SetValue(p2, false);
                    else if (!f.FieldType.IsValueType) f.SetValue(p2, null);
                }
                catch { }
            }
            var rb = p2.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = pos; rb.rotation = rot;
                rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
            }
            p2.transform.SetPositionAndRotation(pos, rot);
            Physics.SyncTransforms();
        }

        // Odin's despawn effect at the given spot.
        static void Puff(Vector3 pos)
        {
            // Any failure here only logs a warning, so the move in PullToP1 still goes ahead.
            try
            {
                // FindPuff runs at most once, even when it finds nothing.
                if (!_puffTried) { _puffTried = true; FindPuff(); }
                // The effect list from Odin's component is preferred; the loose prefab is only the
                // fallback.
                if (_puffList != null && _puffCreate != null)
                {
                    var ps = _puffCreate.GetParameters();
                    var args = new object[ps.Length];
                    // Create gets the position and the identity rotation; each later parameter
                    // gets its declared default, or else zero or null.
                    args[0] = pos; args[1] = Quaternion.identity;
                    for (int i = 2; i < ps.Length; i++)
                        args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                    _puffCreate.Invoke(_puffList, args);
                }
                else if (_puffPrefab != null) UnityEngine.Object.Instantiate(_puffPrefab, pos, Quaternion.identity);
            }
            catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Smoke effect failed: " + (e.InnerException ?? e).Message); }
        }

        static bool _puffTried;
        static object _puffList;
        static MethodInfo _puffCreate;
        static GameObject _puffPrefab;

        /// <summary>
        /// Tries Odin's own component fields first, then the names of all registered prefabs, and
        /// stops at the first match; if ZNetScene is not up yet, it leaves both empty.
        /// </summary>
        static void FindPuff()
        {
            var znet = ZNetScene.instance;
            if (znet == null) return;
            // 1) The one Odin uses: an EffectList field on one of his components with "despawn" in its name.
            var odin = znet.GetPrefab("odin");
            if (odin != null)
            {
                foreach (var mb in odin.GetComponents<MonoBehaviour>())
                {
                    if (mb == null) continue;
                    foreach (var f in mb.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (f.FieldType.Name != "EffectList" || f.Name.IndexOf("despawn", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var list = f.GetValue(mb);
                        // The first public instance Create whose first two parameters are a
                        // Vector3 and a Quaternion is used.
                        var create = f.FieldType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x =>
                            x.Name == "Create" && x.GetParameters().Length >= 2 &&
                            x.GetParameters()[0].ParameterType == typeof(Vector3) && x.GetParameters()[1].ParameterType == typeof(Quaternion));
                        if (list != null && create != null) { _puffList = list; _puffCreate = create; SplitScreenPlugin.Log.LogInfo("Smoke effect: Odin." + f.Name); return; }
                    }
                }
            }
            // 2) Any effect prefab with a name that sounds like one.
            try
            {
                foreach (var pref in znet.m_prefabs)
                {
                    if (pref == null) continue;
                    string n = pref.name.ToLowerInvariant();
                    // A prefab name must contain "odin" and one of "despawn", "vanish" or "poof".
                    if (n.Contains("odin") && (n.Contains("despawn") || n.Contains("vanish") || n.Contains("poof"))) { _puffPrefab = pref; SplitScreenPlugin.Log.LogInfo("Smoke effect: prefab " + pref.name); return; }
                }
            }
            catch { }
            // With neither found, Puff does nothing from here on.
            SplitScreenPlugin.Log.LogInfo("Smoke effect: Odin's effect not found (teleport without smoke).");
        }

        static CanvasGroup LoadingScreen()
        {
            // Returns null when there is no Hud, no field, a value that is not a CanvasGroup, or
            // any exception.
            try { return Hud.instance != null && _loadingF != null ? _loadingF.GetValue(Hud.instance) as CanvasGroup : null; }
            catch { return null; }
        }

        public static void RepairP1(string why)
        {
            // Only acts at Depth zero, the same condition that Ready and Watchdog use.
            if (LocalPlayerManager.Depth != 0) return;
            LocalPlayerManager.TrackPrimary();
            var p1 = LocalPlayerManager.Players[0];
            // The game's local player is set to Player 1 only when it is empty; a different
            // non-null value is left to TrackPrimary.
            if (Player.m_localPlayer == null && p1 != null) Player.m_localPlayer = p1;
            if (p1 == null) { SplitScreenPlugin.Log.LogWarning($"[watch] repair ({why}): no Player 1 found."); return; }
            // Re-centres the game's reference position on Player 1; an exception here is ignored.
            try { if (ZNet.instance != null) ZNet.instance.SetReferencePosition(p1.transform.position); } catch { }
            bool normal = !p1.IsDead() && !p1.IsTeleporting() && !p1.IsSleeping() ;
            var ls = LoadingScreen();
            // The overlay is hidden only while Player 1 is alive, awake and not teleporting, so a
            // death or teleport screen is left in place.
            if (ls != null && normal) { ls.alpha = 0f; ls.gameObject.SetActive(false); }
            var cam = SplitLayout.MainCam;
            if (cam != null && !cam.enabled) cam.enabled = true;
            // Errors from Reassert are ignored so that the log line below is still written.
            try { SplitLayout.Reassert(); } catch { }
            SplitScreenPlugin.Log.LogInfo($"[watch] Player 1 view repaired ({why}).");
        }

        /// <summary>
        /// -1 while the view is fine; otherwise the unscaled time at which the current broken spell
        /// was first seen.
        /// </summary>
        static float _blackSince = -1f;
        /// <summary>
        /// The last logged note. A warning or an OK line is written only when the note text
        /// changes, so a lasting problem is logged once.
        /// </summary>
        static string _lastNote = "";

        // Runs all the time, cheaply. Only acts when Player 1's view stays broken for a while.
        public static void Watchdog()
        {
            if (Time.unscaledTime < _nextWatch || LocalPlayerManager.Depth != 0) return;
            _nextWatch = Time.unscaledTime + 0.5f;
            try
            {
                var p1 = LocalPlayerManager.Players[0];
                var p2 = LocalPlayerManager.Players[1];
                if (p1 == null) return;
                var ls = LoadingScreen();
                bool overlay = ls != null && ls.gameObject.activeInHierarchy && ls.alpha > 0.5f;
                bool normal = !p1.IsDead() && !p1.IsTeleporting() && !p1.IsSleeping();
                var cam = SplitLayout.MainCam;
                // -1 marks a missing camera, ZNet or Player 2; such values never pass the distance
                // checks below, and the gap then prints as -1.
                float camD = cam != null ? Vector3.Distance(cam.transform.position, p1.transform.position) : -1f;
                float refD = ZNet.instance != null ? Vector3.Distance(ZNet.instance.GetReferencePosition(), p1.transform.position) : -1f;
                float gap = p2 != null ? Vector3.Distance(p1.transform.position, p2.transform.position) : -1f;
                bool followingRight = Player.m_localPlayer == p1;
                var notes = new System.Collections.Generic.List<string>();
                if (overlay && normal) notes.Add("black overlay on while Player 1 is fine");
                if (!followingRight) notes.Add("game's player is " + (Player.m_localPlayer == null ? "none" : Player.m_localPlayer == p2 ? "Player 2" : "another object"));
                if (refD > 48f) notes.Add("loading centre " + refD.ToString("F0") + " m from Player 1");
                if (cam != null && !cam.enabled) notes.Add("main camera disabled");
                if (camD > 40f) notes.Add("main camera " + camD.ToString("F0") + " m from Player 1");
                string note = string.Join("; ", notes.ToArray());
                if (note != _lastNote)
                {
                    _lastNote = note;
                    if (note.Length > 0) SplitScreenPlugin.Log.LogWarning("[watch] " + note + "  (players " + gap.ToString("F0") + " m apart, P1 dead=" + p1.IsDead() + " teleporting=" + p1.IsTeleporting() + ", overlay alpha=" + (ls != null ? ls.alpha.ToString("F2") : "?") + ")");
                    else SplitScreenPlugin.Log.LogInfo("[watch] Player 1 view OK again (players " + gap.ToString("F0") + " m apart).");
                }
                // Only a visible overlay while Player 1 is fine, a wrong game local player or a
                // disabled camera count as broken; the large distances are only logged.
                bool broken = (overlay && normal) || !followingRight || (cam != null && !cam.enabled);
                if (!broken) { _blackSince = -1f; return; }
                // The first broken poll starts the timer, and repair comes at the first poll more
                // than 2.5 s later. At 0.5 s polling this is about 3 s after the first broken
                // poll, after which the timer starts over.
                if (_blackSince < 0f) { _blackSince = Time.unscaledTime; return; }
                if (Time.unscaledTime - _blackSince > 2.5f) { RepairP1("automatic"); _blackSince = -1f; }
            }
            catch { }
        }

        /// <summary>
        /// Character field names cleared by Place; any of them that do not exist are skipped there.
        /// </summary>
        static readonly string[] _groundFields = { "m_lastGroundBody", "m_lastGroundCollider", "m_standingOnShip", "m_groundContact" };
    }
}
