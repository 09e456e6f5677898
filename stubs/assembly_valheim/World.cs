// Stand-in for the game's world and network layer (Game, GameCamera, ZNet, ZNetScene, ZNetView, ZDO,
// ZDOMan, ZoneSystem, ClutterSystem, ZSFX, effects, portals) and its character files (PlayerProfile,
// SaveSystem). Not the real game: a single-machine world with plain behaviour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps a one-process world of objects whose IDs pair a session number with a counter. ZNet's
/// Awake creates the ZDOMan. Each frame, ZoneSystem fills every newly seen 64 m zone around ZNet's
/// reference position with seeded trees and, in every other zone, a Greyling. Each frame, ZNetScene
/// instantiates the named prefab for each object within m_activeArea zones of that position and
/// destroys instances that fall out of range, while ZNet's Update gives unowned nearby objects to
/// its own session. PlayerProfile stores characters as key=value lines that SaveSystem lists and
/// Game loads into each spawned player. Game also replaces a dead local player once a requested
/// respawn delay has passed.
/// </summary>
public struct ZDOID
{
    public long m_userID;
    public uint m_id;
    public ZDOID(long user, uint id) { m_userID = user; m_id = id; }
    public static ZDOID None { get { return new ZDOID(0, 0); } }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.m_userID == b.m_userID && a.m_id == b.m_id; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object o) { return o is ZDOID z && z == this; }
    public override int GetHashCode() { return m_userID.GetHashCode() ^ m_id.GetHashCode(); }
    public override string ToString() { return m_userID + ":" + m_id; }
}

public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public string m_prefab;
    public long m_owner;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public void Set(string key, string value) { m_strings[key] = value; }
    public string GetString(string key, string defaultValue = "") { return m_strings.TryGetValue(key, out var v) ? v : defaultValue; }
    public Vector2i GetSector() { return ZoneSystem.GetZone(m_position); }
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    public long m_sessionID = 1;
    private uint m_nextId = 1;
    private readonly List<ZDO> m_objects = new List<ZDO>();
    public ZDOMan() { instance = this; }
    public static void Clear() { instance = null; }

    public ZDO CreateNewZDO(Vector3 pos, string prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextId++), m_position = pos, m_prefab = prefab };
        m_objects.Add(z);
        return z;
    }
    public void DestroyZDO(ZDO z) { m_objects.Remove(z); }
    public int Count { get { return m_objects.Count; } }

    /// <summary>The objects in the sectors within `area` of `sector`, and (optionally) those within distantArea.</summary>
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var z in m_objects.Where(o => o.m_prefab != null))
        {
            var s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area) { if (!sectorObjects.Contains(z)) sectorObjects.Add(z); }
            else if (distantSectorObjects != null && d <= distantArea && !distantSectorObjects.Contains(z)) distantSectorObjects.Add(z);
        }
    }

    /// <summary>Hands the objects in the active area around a position that nobody owns to the peer `uid`
    /// (a network hand-over in the real game); m_released counts them.</summary>
    public int m_released;
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var near = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(refPosition), ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 1, 0, near);
        foreach (var z in near.Where(z => z.m_owner == 0)) { z.m_owner = uid; m_released++; }
    }
}

public class ZNetView : MonoBehaviour
{
    public string m_prefabName;
    private ZDO m_zdo;
    private void Awake()
    {
        if (ZDOMan.instance != null && m_zdo == null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, null);
    }
    internal void SetZDO(ZDO z) { m_zdo = z; }
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    private Vector3 m_referencePosition;
    private void Awake() { instance = this; new ZDOMan(); }
    private void OnDestroy() { if (instance == this) { instance = null; ZDOMan.Clear(); } }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
    /// <summary>Each frame the objects around the reference position are handed to this machine.</summary>
    private void Update() { if (ZDOMan.instance != null) ZDOMan.instance.ReleaseNearbyZDOS(m_referencePosition, ZDOMan.instance.m_sessionID); }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    /// <summary>The players on the server who show their position: here the one this machine connected with.</summary>
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        var p = Game.instance != null ? Game.instance.m_spawned : null;
        if (p != null) playerList.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID(), m_publicPosition = true, m_position = p.transform.position });
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() { instance = this; }
    /// <summary>The objects it created go with the world.</summary>
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (var nv in m_instances.Values) if (nv) UnityEngine.Object.Destroy(nv.gameObject);
    }
    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p.name == name); }
    public int InstanceCount { get { return m_instances.Count(kv => kv.Value); } }

    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null) { m_instances.Remove(nv.GetZDO()); ZDOMan.instance?.DestroyZDO(nv.GetZDO()); }
        UnityEngine.Object.Destroy(go);
    }

    private void Update() { CreateDestroyObjects(); }

    /// <summary>Creates the objects of the sectors around the reference position and removes those out of range.</summary>
    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return;
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZoneSystem.instance.m_activeArea, 0, near);
        foreach (var z in near)
        {
            if (m_instances.TryGetValue(z, out var have) && have) continue;
            var prefab = GetPrefab(z.m_prefab);
            if (prefab == null) continue;
            var go = Instantiate(prefab, z.m_position, Quaternion.identity);
            go.name = z.m_prefab;
            var nv = go.GetComponent<ZNetView>();
            nv.SetZDO(z);
            m_instances[z] = nv;
        }
        foreach (var kv in m_instances.ToList())
            if (!near.Contains(kv.Key)) { if (kv.Value) UnityEngine.Object.Destroy(kv.Value.gameObject); m_instances.Remove(kv.Key); }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public const float ZoneSize = 64f;
    public int m_activeArea = 2;
    private readonly HashSet<Vector2i> m_zones = new HashSet<Vector2i>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static Vector2i GetZone(Vector3 p) { return new Vector2i(Mathf.FloorToInt((p.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2f) / ZoneSize)); }
    public int ZoneCount { get { return m_zones.Count; } }

    private void Update()
    {
        if (ZNet.instance != null) CreateLocalZones(ZNet.instance.GetReferencePosition());
    }

    /// <summary>Generates the zones around a point once: each new zone places a few objects (trees, a creature).</summary>
    private bool CreateLocalZones(Vector3 refPoint)
    {
        var c = GetZone(refPoint);
        bool created = false;
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++)
            {
                var z = new Vector2i(x, y);
                if (!m_zones.Add(z) || ZDOMan.instance == null) continue;
                created = true;
                var center = new Vector3(x * ZoneSize, 0f, y * ZoneSize);
                var rnd = new System.Random(x * 7919 + y * 104729);
                for (int i = 0; i < 3; i++) ZDOMan.instance.CreateNewZDO(center + new Vector3(rnd.Next(-28, 28), 0f, rnd.Next(-28, 28)), "Beech");
                if ((x + y) % 2 == 0) ZDOMan.instance.CreateNewZDO(center + new Vector3(rnd.Next(-20, 20), 0f, rnd.Next(-20, 20)), "Greyling");
            }
        return created;
    }
}

/// <summary>Grass: patches on an 8 m grid within m_distance of the local player.</summary>
public class ClutterSystem : MonoBehaviour
{
    private static ClutterSystem m_instance;
    public static ClutterSystem instance { get { return m_instance; } }
    public float m_distance = 40f;
    public float m_grassPatchSize = 8f;
    private readonly HashSet<Vector2i> m_patches = new HashSet<Vector2i>();
    private Vector3 m_center;
    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    public int PatchCount { get { return m_patches.Count; } }
    public Vector3 Center { get { return m_center; } }

    private void Update()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        m_center = p.transform.position;
        m_patches.Clear();
        int r = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        for (int y = -r; y <= r; y++)
            for (int x = -r; x <= r; x++)
                if (x * x + y * y <= r * r)
                    m_patches.Add(new Vector2i(Mathf.FloorToInt(m_center.x / m_grassPatchSize) + x, Mathf.FloorToInt(m_center.z / m_grassPatchSize) + y));
    }
}

/// <summary>A sound effect: plays its clip when it wakes up (or when asked), then removes itself.</summary>
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip m_clip;
    private AudioSource m_audioSource;
    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        m_audioSource.clip = m_clip;
        if (m_playOnAwake) Play();
    }
    public void Play() { m_audioSource.Play(); }
    private void Update() { if (!m_audioSource.isPlaying) Destroy(gameObject); }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_start;
    private void Awake() { m_start = Time.time; }
    private void Update() { if (Time.time - m_start >= m_timeout) Destroy(gameObject); }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Instantiates each enabled effect only at basePos and baseRot; baseParent, scale and variant
    /// are ignored in this stub, whereas the game's EffectList uses them to attach, scale and
    /// select variant effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
    }
}

/// <summary>Odin, who leaves in a puff of smoke.</summary>
public class Odin : MonoBehaviour
{
    public EffectList m_despawn = new EffectList();
}

/// <summary>A portal: a trigger box that sends the player whose body enters it to its target.</summary>
public class TeleportWorld : MonoBehaviour
{
    public Vector3 m_target;
    private void OnTriggerEnter(Collider collider)
    {
        var player = collider.GetComponentInParent<Player>();
        if (player == null || player != Player.m_localPlayer) return;
        player.TeleportTo(m_target, player.transform.rotation, true);
    }
}

/// <summary>A creature standing in the world.</summary>
public class Creature : Character, Hoverable
{
    public string GetHoverText() { return m_name; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public float m_distance = 4f;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Follows the local player from behind and above.</summary>
    private void LateUpdate()
    {
        var p = Player.m_localPlayer;
        if (p != null)
        {
            var look = p.GetLookDir();
            transform.position = p.GetEyePoint() - look * m_distance;
            transform.rotation = Quaternion.LookRotation(look);
        }
        UpdateMouseCapture();
    }

    /// <summary>Locks the cursor while playing; frees it while a game menu is up.</summary>
    private void UpdateMouseCapture()
    {
        bool menu = InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Hud.IsPieceSelectionVisible();
        Cursor.lockState = menu ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = menu;
    }
}

public enum FileSource { Local, Cloud }

/// <summary>A character file in characters/: plain "key=value" lines.</summary>
public class PlayerProfile
{
    public static string Folder { get { return Path.Combine(Directory.GetCurrentDirectory(), "characters"); } }
    private readonly string m_filename;
    private FileSource m_fileSource;
    private string m_playerName = "Stranger";
    private long m_playerID;
    private readonly Dictionary<string, string> m_data = new Dictionary<string, string>();

    public PlayerProfile(string filename = null, FileSource fileSource = FileSource.Local)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerID = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0));
    }
    private string FilePath { get { return Path.Combine(Folder, m_filename + ".character"); } }
    public string GetFilename() { return m_filename; }
    public string GetName() { return m_playerName; }
    public void SetName(string name) { m_playerName = name; }
    public long GetPlayerID() { return m_playerID; }
    public void SetMapData(string data) { m_data["map"] = data; }
    public string GetMapData() { return m_data.TryGetValue("map", out var v) ? v : ""; }
    public bool Exists() { return File.Exists(FilePath); }

    public bool Save()
    {
        Directory.CreateDirectory(Folder);
        var lines = new List<string> { "name=" + m_playerName, "id=" + m_playerID.ToString(CultureInfo.InvariantCulture) };
        lines.AddRange(m_data.Select(kv => kv.Key + "=" + kv.Value));
        File.WriteAllLines(FilePath, lines);
        return true;
    }

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        m_data.Clear();
        foreach (var l in File.ReadAllLines(FilePath))
        {
            int eq = l.IndexOf('=');
            if (eq <= 0) continue;
            string k = l.Substring(0, eq), v = l.Substring(eq + 1);
            if (k == "name") m_playerName = v;
            else if (k == "id") m_playerID = long.Parse(v, CultureInfo.InvariantCulture);
            else m_data[k] = v;
        }
        return true;
    }

    private static string F(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }
    private static string V(Vector3 v) { return F(v.x) + "," + F(v.y) + "," + F(v.z); }
    private static float PF(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    private static Vector3 PV(string s) { var p = s.Split(','); return new Vector3(PF(p[0]), PF(p[1]), PF(p[2])); }

    /// <summary>Keeps what the character is made of: health, looks and inventory.</summary>
    public void SavePlayerData(Player player)
    {
        m_data["health"] = F(player.GetHealth());
        var ve = player.GetComponent<VisEquipment>();
        m_data["model"] = ve.m_modelIndex.ToString(CultureInfo.InvariantCulture);
        m_data["hair"] = ve.m_hairItem; m_data["beard"] = ve.m_beardItem;
        m_data["skin"] = V(ve.m_skinColor); m_data["haircolor"] = V(ve.m_hairColor);
        m_data["items"] = string.Join(";", player.GetInventory().GetAllItems().Select(i =>
            i.m_dropPrefab.name + ":" + i.m_stack + ":" + i.m_gridPos.x + ":" + i.m_gridPos.y + ":" + (i.m_equipped ? 1 : 0)));
    }

    public void LoadPlayerData(Player player)
    {
        if (m_data.TryGetValue("health", out var h) && PF(h) > 0f) player.SetHealth(PF(h));
        if (m_data.TryGetValue("model", out var m)) player.SetPlayerModel(int.Parse(m, CultureInfo.InvariantCulture));
        if (m_data.TryGetValue("hair", out var hair)) player.SetHair(hair);
        if (m_data.TryGetValue("beard", out var beard)) player.SetBeard(beard);
        if (m_data.TryGetValue("skin", out var skin)) player.SetSkinColor(PV(skin));
        if (m_data.TryGetValue("haircolor", out var hc)) player.SetHairColor(PV(hc));
        if (m_data.TryGetValue("items", out var items) && ObjectDB.instance != null)
        {
            var inv = player.GetInventory();
            inv.RemoveAll();
            foreach (var part in items.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(':');
                var prefab = ObjectDB.instance.GetItemPrefab(f[0]);
                if (prefab == null) continue;
                var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = prefab;
                it.m_stack = int.Parse(f[1]); it.m_gridPos = new Vector2i(int.Parse(f[2]), int.Parse(f[3]));
                inv.GetAllItems().Add(it);
                if (f[4] == "1") player.UseItem(inv, it, false);
            }
        }
    }
}

public static class SaveSystem
{
    /// <summary>Every character file in characters/.</summary>
    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var res = new List<PlayerProfile>();
        if (!Directory.Exists(PlayerProfile.Folder)) return res;
        foreach (var f in Directory.GetFiles(PlayerProfile.Folder, "*.character").OrderBy(f => f, StringComparer.Ordinal))
        {
            var p = new PlayerProfile(Path.GetFileNameWithoutExtension(f));
            if (p.Load()) res.Add(p);
        }
        return res;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint;
    private PlayerProfile m_playerProfile;
    private float m_respawnAt = -1f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The character the game spawned last (Player 1).</summary>
    public Player m_spawned;
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
    public void SetProfile(PlayerProfile p) { m_playerProfile = p; }

    /// <summary>Spawns the profile's character at the spawn point and makes it the local player.</summary>
    public Player SpawnPlayer(Vector3 pos)
    {
        var go = Instantiate(m_playerPrefab, pos, Quaternion.identity);
        var p = go.GetComponent<Player>();
        m_spawned = p;
        p.SetLocalPlayer();
        p.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(p);
        if (Minimap.instance != null) Minimap.instance.LoadMapData(m_playerProfile.GetMapData());
        return p;
    }

    /// <summary>Saves the local player's character and map into the profile file.</summary>
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        // setLogoutPoint is ignored in this stub, whereas the game records the player's logout
        // point in the profile when it is true.
        var p = Player.m_localPlayer;
        if (p != null) m_playerProfile.SavePlayerData(p);
        if (Minimap.instance != null) Minimap.instance.SaveMapData();
        m_playerProfile.Save();
    }

    public void RequestRespawn(float delay, bool afterDeath = false) { m_respawnAt = Time.time + delay; }

    private void Update()
    {
        ZInput.Tick();
        if (m_respawnAt >= 0f && Time.time >= m_respawnAt)
        {
            m_respawnAt = -1f;
            var dead = Player.m_localPlayer;
            if (dead != null && dead.IsDead())
            {
                ZNetScene.instance.Destroy(dead.gameObject);
                var p = SpawnPlayer(m_spawnPoint);
                p.SetHealth(p.GetMaxHealth());
            }
        }
    }
}
