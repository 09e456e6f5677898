/*
 * Dresses a player as a creature. Set clears any current costume, records the choice and can save
 * it, then copies the creature's prefab, strips it down to visual components and parents it to the
 * player. Tick disables, at most every 0.25 seconds of unscaled time, each player renderer that is
 * not under the costume, and Clear destroys the copy and re-enables them. Choices are kept in
 * memory per Player and on disk as name=index lines, which LoadFor reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimLocalCoop {
    /// <summary>
    /// Costumes: a copy of the chosen creature's model, stripped down to its visual components, is
    /// parented to the player, and the player's own renderers are kept hidden while it is worn.
    /// The choice is remembered per character in a small text file.
    /// </summary>
    internal static class Costume {

        /// <summary>
        /// Options and Prefabs are parallel arrays: index i names option i and lists the prefab
        /// names tried for it, and that index is the number stored in the file.
        /// </summary>
        public static readonly string[] Options = {
            "None", "Odin", "Haldor (trader)", "Hildir", "Bog Witch", "Dvergr", "Dvergr mage",
            "Greydwarf", "Greyling", "Wolf cub", "Piglet", "Hen", "Lox calf", "Deer", "Neck", "Hare"
        };
        /// <summary>
        /// Candidate names are tried in order; entry 0 is null and is never looked up, because
        /// FindPrefab rejects index 0.
        /// </summary>
        private static readonly string[][] Prefabs = {
            null,
            new[] { "odin", "Odin" },
            new[] { "Haldor", "haldor" },
            new[] { "Hildir", "hildir" },
            new[] { "BogWitch", "Bogwitch", "bogwitch", "Bog_Witch" },
            new[] { "Dverger", "Dvergr" },
            new[] { "DvergerMage", "DvergrMage" },
            new[] { "Greydwarf" },
            new[] { "Greyling" },
            new[] { "Wolf_cub" },
            new[] { "Boar_piggy" },
            new[] { "Hen", "Chicken" },
            new[] { "Lox_Calf" },
            new[] { "Deer" },
            new[] { "Neck" },
            new[] { "Hare" }
        };

        /// <summary>
        /// Only costumes actually built are kept here, while _choice can also hold an index whose
        /// prefab was missing.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> _worn = new Dictionary<Player, GameObject>();
        private static readonly Dictionary<Player, int> _choice = new Dictionary<Player, int>();
        private static float _nextHide;

        /// <summary>
        /// Index 0 means no costume, so it counts as available without a prefab lookup.
        /// </summary>
        public static bool Available(int idx) {
            return idx == 0 || FindPrefab(idx) != null;
        }

        private static string FilePath => Path.Combine(Paths.ConfigPath, "dev.example.valheim.localcoop.costumes.txt");

        public static int Get(Player p) {
            return p != null && _choice.TryGetValue(p, out var i) ? i : 0;
        }

        /// <summary>
        /// Exact-name lookup runs first. Only if no candidate is found does it scan the scene's
        /// private prefab list, ignoring case. Returns null for index 0 or below, out-of-range
        /// indices, or while ZNetScene has no instance.
        /// </summary>
        private static GameObject FindPrefab(int idx) {
            if (idx <= 0 || idx >= Prefabs.Length || ZNetScene.instance == null) return null;
            foreach (var name in Prefabs[idx]) {
                var p = ZNetScene.instance.GetPrefab(name);
                if (p != null) return p;
            }
            // Names vary between game versions - match case-insensitively.
            try {
                var fi = Refl.Field(typeof(ZNetScene), "m_prefabs");
                if (fi?.GetValue(ZNetScene.instance) is List<GameObject> all) {
                    foreach (var name in Prefabs[idx]) {
                        foreach (var p in all) {
                            if (p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) return p;
                        }
                    }
                }
            } catch { }
            return null;
        }

        public static void Clear(Player p) {
            if (p == null) return;

            if (_worn.TryGetValue(p, out var holder)) {
                if (holder != null) UnityEngine.Object.Destroy(holder);
                _worn.Remove(p);
                // Renderers are re-enabled, inactive ones included, only when a costume was
                // actually worn.
                foreach (var r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            }
            _choice.Remove(p);
        }

        public static void Set(Player p, int idx, string owner) {
            if (p == null) return;
            // Persisting happens before the prefab lookup, so a choice whose prefab is missing is
            // still recorded; a null or empty owner skips the file, which LoadFor relies on to
            // avoid rewriting it.
            Clear(p);
            _choice[p] = idx;
            if (!string.IsNullOrEmpty(owner)) Persist(owner, idx);
            if (idx <= 0) return;

            var prefab = FindPrefab(idx);
            if (prefab == null) {
                SplitScreenPlugin.Log.LogWarning($"Costume '{Options[idx]}' not found in this game version.");
                return;
            }

            // Instantiate into an inactive holder so the copy's components never wake up.
            var holder = new GameObject("SplitScreen_CostumeHolder");
            holder.SetActive(false);
            var costume = UnityEngine.Object.Instantiate(prefab, holder.transform, false);

            // Strip everything but the visual components; several passes because some components
            // cannot be removed while others still depend on them.
            for (int pass = 0; pass < 4; pass++) {
                foreach (var c in costume.GetComponentsInChildren<Component>(true)) {
                    if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is Animator
                        || c is LODGroup || c is ParticleSystem || c is Light) continue;
                    // A component that others still require can fail here; the exception is
                    // dropped and a later pass tries it again.
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            }

            // Animation events are turned off because the components that handled them were
            // stripped.
            foreach (var a in costume.GetComponentsInChildren<Animator>(true)) a.fireEvents = false;

            // Zero local offset and rotation make the copy follow the player's position and
            // facing.
            costume.transform.SetParent(p.transform, false);
            costume.transform.localPosition = Vector3.zero;
            costume.transform.localRotation = Quaternion.identity;
            costume.name = "SplitScreen_Costume";
            // The holder is destroyed only after the costume has been moved under the player.
            UnityEngine.Object.Destroy(holder);

            _worn[p] = costume;
            // Resetting the timer makes the next Tick hide the player's renderers at once.
            _nextHide = 0f;
            SplitScreenPlugin.Log.LogInfo($"Costume '{Options[idx]}' applied.");
        }

        public static void Tick() {
            if (_worn.Count == 0 || Time.unscaledTime < _nextHide) return;
            _nextHide = Time.unscaledTime + 0.25f;
            foreach (var kv in _worn) {
                // An entry whose player or costume was destroyed is skipped but stays in the
                // dictionary.
                if (kv.Key == null || kv.Value == null) continue;
                foreach (var r in kv.Key.GetComponentsInChildren<Renderer>(true)) {
                    if (r.transform.IsChildOf(kv.Value.transform)) continue;
                    r.enabled = false;
                }
            }
        }

        // ----------- persistence --------------------------------------------------------

        private static Dictionary<string, int> ReadAll() {
            var dict = new Dictionary<string, int>();
            try {
                if (File.Exists(FilePath)) {
                    foreach (var raw in File.ReadAllLines(FilePath)) {
                        // Splits at the last '=', so "a=b=3" maps "a=b" to 3; a line with an empty
                        // name or no number is skipped.
                        var cut = raw.LastIndexOf('=');
                        if (cut > 0 && int.TryParse(raw.Substring(cut + 1), out var v)) dict[raw.Substring(0, cut)] = v;
                    }
                }
            } catch { }
            return dict;
        }

        private static void Persist(string owner, int idx) {
            try {
                // Rewrites the whole file from what was read back, with this owner's entry added
                // or replaced; file errors are ignored.
                var data = ReadAll();
                data[owner] = idx;
                File.WriteAllLines(FilePath, data.Select(kv => kv.Key + "=" + kv.Value.ToString()).ToArray());
            } catch { }
        }

        public static void LoadFor(Player p, string owner) {
            if (p == null || string.IsNullOrEmpty(owner)) return;
            // Only stored choices among the options are applied; 0, a negative value or one past
            // the options leaves the player without a costume.
            if (ReadAll().TryGetValue(owner, out var v) && v > 0 && v < Options.Length) Set(p, v, null);
        }
    }
}
