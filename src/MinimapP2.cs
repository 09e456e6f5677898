/*
 * Runs chosen instance methods of the game's Minimap a second time on each Update call, with
 * Player 2 given for every Player parameter, so exploration and markers follow him too. The
 * methods are found once by name through reflection and cached, and their arguments are built from
 * the parameter types. SharedPlayerPinsPatch is a Harmony postfix on ZNet.GetOtherPublicPlayers.
 * It appends a PlayerInfo for each local player that is not the game's own local player and not
 * already listed, writing its fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimLocalCoop
{
    // One shared map. The game runs its map updates for Player 1; while the map is closed, the same
    // update steps run once more for Player 2, so the world around Player 2 is explored as well.
    static class MinimapP2
    {
        /// <summary>
        /// Invoked in this order; a name with no declared instance method on Minimap is simply left
        /// out of _methods.
        /// </summary>
        static readonly string[] Steps = { "UpdateExplore", "UpdateMap", "UpdateDynamicPins", "UpdatePins", "UpdateBiome" };
        static List<MethodInfo> _methods;
        /// <summary>
        /// Set by the first failed invocation; nothing in this class resets it, so Update stays
        /// idle afterwards.
        /// </summary>
        static bool _failed;

        public static void Update()
        {
            if (_failed || Minimap.instance == null) return;
            var p2 = LocalPlayerManager.Players[1];
            if (p2 == null) return;
            // An exception from IsOpen is swallowed, and the steps then still run.
            try { if (Minimap.IsOpen()) return; } catch { }
            if (_methods == null)
            {
                _methods = new List<MethodInfo>();
                foreach (var n in Steps)
                {
                    // FirstOrDefault takes the first declared method with that name, whatever its
                    // parameters; the loop below supplies them by type.
                    var m = AccessTools.GetDeclaredMethods(typeof(Minimap)).FirstOrDefault(x => x.Name == n && !x.IsStatic);
                    if (m != null) _methods.Add(m);
                }
                SplitScreenPlugin.Log.LogInfo("Player 2 minimap: " + string.Join(", ", _methods.Select(x => x.Name).ToArray()));
            }
            foreach (var m in _methods)
            {
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    // Player gets Player 2, float gets this frame's deltaTime, bool gets false,
                    // other value types their default and reference types null. Example: a step
                    // taking (Player, float, bool) is called as (p2, deltaTime, false).
                    var t = ps[i].ParameterType;
                    if (t == typeof(Player)) args[i] = p2;
                    else if (t == typeof(float)) args[i] = Time.deltaTime;
                    else if (t == typeof(bool)) args[i] = false;
                    else args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
                }
                // Invoke wraps errors in TargetInvocationException, hence the InnerException in
                // the log. One failing step disables every step, not just that one.
                try { m.Invoke(Minimap.instance, args); }
                catch (System.Exception e)
                {
                    _failed = true;
                    SplitScreenPlugin.Log.LogError("Player 2 minimap disabled (" + m.Name + " failed): " + (e.InnerException ?? e).Message);
                    return;
                }
            }
        }
    }

    // The list of other public players only knows about the game's own local player. The other player on
    // this machine is added to it, so his position is shared and shown like everyone else's.
    [HarmonyPatch]
    static class SharedPlayerPinsPatch
    {
        /// <summary>
        /// FieldInfos of ZNet.PlayerInfo, looked up on the first postfix call; _id doubles as the
        /// marker that the lookup succeeded.
        /// </summary>
        static FieldInfo _name, _id, _pub, _pos;

        static bool Prepare()
        {
            return TargetMethods().Any();
        }
        /// <summary>
        /// Only the overload of GetOtherPublicPlayers taking one List&lt;ZNet.PlayerInfo&gt; is
        /// patched.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZNet)))
            {
                var ps = m.GetParameters();
                if (m.Name == "GetOtherPublicPlayers" && ps.Length == 1 && ps[0].ParameterType == typeof(List<ZNet.PlayerInfo>)) yield return m;
            }
        }
        /// <summary>
        /// __0 is the list the original method filled; entries are appended to it after it returns.
        /// </summary>
        static void Postfix(List<ZNet.PlayerInfo> __0)
        {
            if (!LocalPlayerManager.Joined || __0 == null) return;
            try
            {
                if (_id == null)
                {
                    var t = typeof(ZNet.PlayerInfo);
                    _name = Refl.Field(t, "m_name"); _id = Refl.Field(t, "m_characterID"); _pub = Refl.Field(t, "m_publicPosition"); _pos = Refl.Field(t, "m_position");
                    // Without the character id field no duplicate test is possible, so nothing is
                    // added, and since _id stays null the lookup is tried again on the next call.
                    if (_id == null) return;
                }
                for (int i = 0; i < 2; i++)
                {
                    var p = LocalPlayerManager.Players[i];
                    // The game's own local player is skipped; only the other local player is added
                    // here.
                    if (p == null || p == Player.m_localPlayer) continue;
                    ZDOID want = p.GetZDOID();
                    // A player whose ZDOID is None has no id to list and is skipped.
                    if (want == ZDOID.None) continue;
                    bool dup = false;
                    // Duplicates are found by comparing the boxed ZDOID in each existing entry
                    // with Equals.
                    for (int k = 0; k < __0.Count; k++) { var e = __0[k]; if (want.Equals(_id.GetValue(e))) { dup = true; break; } }
                    if (dup) continue;
                    // Held as object so that, if PlayerInfo is a struct, each SetValue writes into
                    // this single box rather than into a copy.
                    object info = new ZNet.PlayerInfo();
                    if (_name != null) _name.SetValue(info, p.GetPlayerName());
                    _id.SetValue(info, want);
                    // Marked public so the position is shown like other players' positions; the
                    // position is taken at the time of the call.
                    if (_pub != null) _pub.SetValue(info, true);
                    if (_pos != null) _pos.SetValue(info, p.transform.position);
                    __0.Add((ZNet.PlayerInfo)info);
                }
            }
            catch { }
        }
    }
}
