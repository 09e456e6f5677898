/*
 * Replays sounds that are nearer Player 2's camera than the real audio listener, so Player 2 hears
 * them from where they are around him. Sounds reach Consider either from the Harmony postfix on
 * the game's parameterless Play method or from Tick's scan of all audio sources every 0.2 seconds
 * of unscaled time. Consider copies a source's settings onto a new proxy object placed by Map,
 * mutes the original and records both in a Link. On each call, Tick moves every proxy along with
 * its source and hands finished or out-of-range links to Drop. When Ready fails after an active
 * spell, Clear restores every muted source and destroys every proxy.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimLocalCoop
{
    // Ears that can be told apart. The game draws its sound around the main camera, which faces Player 1's back.
    // Sounds near Player 2 play again from a copy put near him, heard with his heading.
    static class AudioProxy
    {
        /// <summary>
        /// Pairs a muted game source with its proxy. Clip keeps the clip seen at copy time so Tick
        /// can notice the source switching clips, and WasMuted keeps the source's own mute flag for
        /// Drop or Clear to put back.
        /// </summary>
        class Link
        {
            public AudioSource Src, Proxy;
            public AudioClip Clip;
            public bool WasMuted;
        }
        /// <summary>
        /// Keyed by the original source; Consider returns early for any source already here, so a
        /// source gets at most one proxy.
        /// </summary>
        static readonly Dictionary<AudioSource, Link> _links = new Dictionary<AudioSource, Link>();
        /// <summary>
        /// The proxies themselves, so the scan passes them to Consider without a proxy of a proxy
        /// being made.
        /// </summary>
        static readonly HashSet<AudioSource> _proxies = new HashSet<AudioSource>();
        /// <summary>
        /// Scratch list reused by Tick: _links cannot change while it is being enumerated, so
        /// finished keys are gathered here and dropped after the loop.
        /// </summary>
        static readonly List<AudioSource> _dead = new List<AudioSource>();
        /// <summary>
        /// Cached listener, searched for again whenever it is destroyed or disabled.
        /// </summary>
        static AudioListener _listener;
        static float _nextScan;
        /// <summary>
        /// True after a Tick in which Ready succeeded; a later failing Ready then runs Clear once,
        /// and Clear resets this flag so the next failures do not repeat it.
        /// </summary>
        static bool _active;

        /// <summary>
        /// Gate for all proxying: it succeeds only with the option on, Player 2 joined, Depth at
        /// zero, both players present, Player 2 alive, the secondary camera present, the players at
        /// least 4 m apart and an enabled listener found.
        /// </summary>
        static bool Ready(out Transform ears, out Transform cam2, out Player p2)
        {
            ears = null; cam2 = null; p2 = null;
            if (!SplitScreenPlugin.Player2Audio.Value || !LocalPlayerManager.Joined || LocalPlayerManager.Depth != 0) return false;
            var p1 = LocalPlayerManager.Players[0];
            p2 = LocalPlayerManager.Players[1];
            var sec = SecondaryCamera.Instance;
            if (p1 == null || p2 == null || p2.IsDead() || sec == null || sec.Cam == null) return false;
            if (Vector3.Distance(p1.transform.position, p2.transform.position) < 4f) return false;
            if (_listener == null || !_listener.isActiveAndEnabled) _listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
            if (_listener == null) return false;
            ears = _listener.transform;
            cam2 = sec.Cam.transform;
            return true;
        }

        // The same sound, as Player 2's ears would hear it: its offset from his camera is replayed around the real listener.
        static Vector3 Map(Vector3 world, Transform ears, Transform cam2)
        {
            // Example: cam2 at (10,0,0) facing +X and a sound at (10,0,5). The offset (0,0,5)
            // turned by the inverse rotation becomes (-5,0,0), 5 m to his left. With the ears at
            // the origin facing +Z, the proxy lands at (-5,0,0), 5 m to Player 1's left.
            Vector3 local = Quaternion.Inverse(cam2.rotation) * (world - cam2.position);
            return ears.position + ears.rotation * local;
        }

        // Does this sound come over a channel both screens have to share? The game adjusts its music
        // and the big-world ambience for where the listener is. A proxy on that same channel would carry the same
        // adjustment a second time, so it is left to Player 1's ears.
        static bool SharedChannel(AudioSource s)
        {
            // A mostly 2D source sounds the same wherever it sits, so a moved copy would change
            // nothing about where it is heard.
            if (s.spatialBlend < 0.5f) return true; // music, GUI clicks, hum of the wind along the surface
            var g = s.outputAudioMixerGroup;
            if (g == null) return false; // no mixer group: not a shared channel
            string n = g.name.ToLowerInvariant();
            // Matching is by substring on the lowercased group name, so "ui" matches any name
            // containing those two letters.
            return n.Contains("music") || n.Contains("ambien") || n.Contains("gui") || n.Contains("ui");
        }

        /// <summary>
        /// Sources that are proxies, already linked, stopped, disabled, without a clip or on a
        /// shared channel are turned away before the Ready check and the distance test.
        /// </summary>
        public static void Consider(AudioSource s)
        {
            if (s == null || _proxies.Contains(s) || _links.ContainsKey(s)) return;
            if (!s.isActiveAndEnabled || !s.isPlaying || s.clip == null) return;
            if (SharedChannel(s)) return;
            Transform ears, cam2; Player p2;
            if (!Ready(out ears, out cam2, out p2)) return;
            Vector3 pos = s.transform.position;
            float toP1 = Vector3.Distance(pos, ears.position), toCam2 = Vector3.Distance(pos, cam2.position);
            // The sound must be at least 0.5 m nearer cam2 than the listener and within its own
            // maxDistance of cam2. Example: 10 m from the listener and 9.4 m from cam2 qualifies;
            // 9.6 m does not.
            if (toCam2 >= toP1 - 0.5f || toCam2 > s.maxDistance) return; // it is for Player 1's screen
            var go = new GameObject("SplitScreen_P2Sound");
            var p = go.AddComponent<AudioSource>();
            p.playOnAwake = false;
            p.clip = s.clip; p.loop = s.loop;
            p.volume = s.volume; p.pitch = s.pitch; p.panStereo = s.panStereo; p.spatialBlend = s.spatialBlend;
            p.spread = s.spread; p.dopplerLevel = s.dopplerLevel;
            p.minDistance = s.minDistance; p.maxDistance = s.maxDistance;
            p.rolloffMode = s.rolloffMode;
            // The custom rolloff curve is copied separately because copying rolloffMode alone does
            // not carry the curve.
            if (s.rolloffMode == AudioRolloffMode.Custom)
                p.SetCustomCurve(AudioSourceCurveType.CustomRolloff, s.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            p.priority = s.priority;
            p.outputAudioMixerGroup = s.outputAudioMixerGroup;
            p.bypassEffects = s.bypassEffects; p.bypassListenerEffects = s.bypassListenerEffects; p.bypassReverbZones = s.bypassReverbZones;
            p.reverbZoneMix = s.reverbZoneMix;
            go.transform.position = Map(pos, ears, cam2);
            // The proxy starts where the source has got to, so a sound already under way is not
            // heard again from its start. The clamp keeps the time 0.02 s short of the clip's end,
            // and if setting the time throws, the proxy starts from zero.
            try { p.time = Mathf.Clamp(s.time, 0f, Mathf.Max(0f, s.clip.length - 0.02f)); } catch { }
            p.Play();
            var link = new Link { Src = s, Proxy = p, Clip = s.clip, WasMuted = s.mute };
            // The original is muted only after its own mute flag is stored in the Link, so Drop
            // and Clear can restore it.
            s.mute = true;
            _proxies.Add(p);
            _links[s] = link;
        }

        public static void Tick()
        {
            Transform ears, cam2; Player p2;
            if (!Ready(out ears, out cam2, out p2)) { if (_active) Clear(); return; }
            _active = true;
            if (Time.unscaledTime >= _nextScan)
            {
                // Unscaled time keeps the scan going while game time is paused or slowed.
                _nextScan = Time.unscaledTime + 0.2f;
                var all = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
                foreach (var s in all) Consider(s);
            }
            _dead.Clear();
            foreach (var kv in _links)
            {
                var l = kv.Value;
                // A link ends when either object is destroyed, the source stops or is disabled, or
                // the source's clip has changed since the copy.
                bool gone = l.Src == null || l.Proxy == null || !l.Src.isActiveAndEnabled || !l.Src.isPlaying || l.Src.clip != l.Clip;
                if (!gone)
                {
                    Vector3 pos = l.Src.transform.position;
                    float toP1 = Vector3.Distance(pos, ears.position), toCam2 = Vector3.Distance(pos, cam2.position);
                    // Dropping needs the listener to be more than 1.5 m nearer than cam2, a wider
                    // margin than the 0.5 m used for starting, so a sound midway does not flip on
                    // and off with each scan. The 10% slack on maxDistance works the same way.
                    if (toP1 < toCam2 - 1.5f || toCam2 > l.Src.maxDistance * 1.1f) { gone = true; }
                    else
                    {
                        l.Proxy.transform.position = Map(pos, ears, cam2);
                        // Volume and pitch follow the source on each call so fades and pitch
                        // changes carry over; the other settings stay as they were copied.
                        l.Proxy.volume = l.Src.volume;
                        l.Proxy.pitch = l.Src.pitch;
                        // A finished non-looping proxy ends the link; a looping one goes on while
                        // its source plays.
                        if (!l.Proxy.isPlaying && !l.Src.loop) gone = true;
                    }
                }
                if (gone) _dead.Add(kv.Key);
            }
            foreach (var k in _dead) Drop(k);
        }

        /// <summary>
        /// Restores the source's mute flag, removes and destroys the proxy, and forgets the link;
        /// an unknown key does nothing.
        /// </summary>
        static void Drop(AudioSource k)
        {
            Link l;
            if (!_links.TryGetValue(k, out l)) return;
            if (l.Src != null) l.Src.mute = l.WasMuted;
            if (l.Proxy != null) { _proxies.Remove(l.Proxy); UnityEngine.Object.Destroy(l.Proxy.gameObject); }
            _links.Remove(k);
        }

        /// <summary>
        /// Same restore for every link at once, after which _proxies is emptied as a whole.
        /// </summary>
        public static void Clear()
        {
            foreach (var l in _links.Values)
            {
                if (l.Src != null) l.Src.mute = l.WasMuted;
                if (l.Proxy != null) UnityEngine.Object.Destroy(l.Proxy.gameObject);
            }
            _links.Clear();
            _proxies.Clear();
            _active = false;
        }
    }

    // Every sound the game starts for a sound effect gets considered for a Player-2 copy.
    [HarmonyPatch]
    static class SfxStartPatch
    {
        /// <summary>
        /// With no matching method, Harmony skips this patch entirely, for example when no type
        /// named ZSFX exists.
        /// </summary>
        static bool Prepare()
        {
            return TargetMethods().Any();
        }
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // The type is looked up by name at run time, and every declared instance method named
            // Play with no parameters is patched.
            var t = AccessTools.TypeByName("ZSFX");
            if (t == null) yield break;
            foreach (var m in AccessTools.GetDeclaredMethods(t))
                if (!m.IsStatic && m.Name == "Play" && m.GetParameters().Length == 0) yield return m;
        }
        /// <summary>
        /// __instance is the component whose Play just ran. Its AudioSource is offered to Consider
        /// at once instead of waiting for the next scan, and Consider returns on null. Exceptions
        /// are swallowed so the game's own Play is never disturbed.
        /// </summary>
        static void Postfix(Component __instance)
        {
            if (!LocalPlayerManager.Joined || __instance == null) return;
            try
            {
                AudioProxy.Consider(__instance.GetComponent<AudioSource>());
            }
            catch { }
        }
    }
}
