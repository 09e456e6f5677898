// Stand-in for the game's character scripts (Character, Humanoid, Player, PlayerController,
// VisEquipment, items and inventories). Not the real game: plain behaviour written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, Helmet, Chest, Legs, Tool, Customization, Torch }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public float m_food;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); return c; }
        public bool IsEquipable() { var t = m_shared.m_itemType; return t == ItemType.OneHandedWeapon || t == ItemType.Shield || t == ItemType.Tool || t == ItemType.Torch || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs; }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public string m_name;
    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }
    public void RemoveAll() { m_inventory.Clear(); }
    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }
    public void RemoveItem(string name, int amount)
    {
        foreach (var it in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, it.m_stack); it.m_stack -= n; amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
            if (amount <= 0) return;
        }
    }

    /// <summary>Puts an item in the first free cell, row by row (stacking onto an equal item first).</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var same = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize);
        if (same != null && same.m_stack + item.m_stack <= same.m_shared.m_maxStackSize) { same.m_stack += item.m_stack; return true; }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); return true; }
        return false;
    }

    /// <summary>Moves (part of) a stack from another inventory, or within this one, to cell x, y.</summary>
    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || !from.m_inventory.Contains(item)) return false;
        var there = GetItemAt(x, y);
        if (there == item) return true;
        amount = Math.Min(amount, item.m_stack);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + amount > there.m_shared.m_maxStackSize)
            {
                if (from != this || amount != item.m_stack) return false;
                there.m_gridPos = item.m_gridPos; item.m_gridPos = new Vector2i(x, y);
                return true;
            }
            there.m_stack += amount;
        }
        else
        {
            var moved = amount == item.m_stack ? item : item.Clone();
            moved.m_stack = amount; moved.m_gridPos = new Vector2i(x, y);
            if (moved == item) { from.m_inventory.Remove(item); m_inventory.Add(item); return true; }
            m_inventory.Add(moved);
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0) from.m_inventory.Remove(item);
        return true;
    }
}

public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public string m_hairItem = "Hair1", m_beardItem = "Beard1";
    public Vector3 m_skinColor = Vector3.one, m_hairColor = new Vector3(0.4f, 0.3f, 0.2f);
    public string m_rightItem = "";
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "Character";
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Rigidbody m_lastGroundBody;
    protected Collider m_lastGroundCollider;
    protected object m_standingOnShip;
    protected bool m_groundContact = true;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward;
    protected bool m_dead;
    protected float m_jumpTime = -10f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public virtual string GetHoverName() { return m_name; }
    public bool IsDead() { return m_dead; }
    public virtual bool IsTeleporting() { return false; }
    public float GetHealth() { return m_health; }
    public float GetMaxHealth() { return 100f; }
    public void SetHealth(float h) { m_health = Mathf.Clamp(h, 0f, GetMaxHealth()); if (m_health <= 0f && !m_dead) Die(); }
    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.6f; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public bool IsJumping() { return Time.time - m_jumpTime < 0.6f; }

    private void Die()
    {
        m_dead = true;
        SendMessageOnDeath();
    }
    protected virtual void SendMessageOnDeath() { }

    /// <summary>Moves the body by the current move direction; a jump lifts it along a short arc.</summary>
    protected void UpdateMotion(float dt)
    {
        if (m_dead) return;
        var p = transform.position + m_moveDir * m_walkSpeed * dt;
        float t = Time.time - m_jumpTime;
        p.y = t < 0.6f ? 1.2f * (1f - (t / 0.3f - 1f) * (t / 0.3f - 1f)) : 0f;
        m_groundContact = p.y <= 0f;
        transform.position = p;
        if (m_moveDir.sqrMagnitude > 0.01f && m_lookDir.sqrMagnitude < 0.01f) m_lookDir = m_moveDir;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Equips or unequips an equipable item; eats food; anything else does nothing.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || inventory == null || !inventory.GetAllItems().Contains(item)) return false;
        if (item.IsEquipable())
        {
            if (item.m_equipped) UnequipItem(item);
            else EquipItem(item);
            return true;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            SetHealth(m_health + item.m_shared.m_food);
            inventory.RemoveItem(item.m_shared.m_name, 1);
            return true;
        }
        return false;
    }

    protected virtual void EquipItem(ItemDrop.ItemData item)
    {
        foreach (var o in m_inventory.GetAllItems().Where(i => i.m_equipped && i.m_shared.m_itemType == item.m_shared.m_itemType)) UnequipItem(o);
        item.m_equipped = true;
        var ve = GetComponent<VisEquipment>();
        if (ve != null) ve.m_rightItem = item.m_shared.m_name;
    }
    protected virtual void UnequipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = false;
        var ve = GetComponent<VisEquipment>();
        if (ve != null && ve.m_rightItem == item.m_shared.m_name) ve.m_rightItem = "";
    }

    /// <summary>The item leaves the inventory and lies on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.GetAllItems().Contains(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        amount = Math.Min(amount, item.m_stack);
        var dropped = item.Clone();
        dropped.m_stack = amount;
        item.m_stack -= amount;
        if (item.m_stack <= 0) inventory.RemoveItem(item);
        var go = new GameObject(item.m_shared.m_name);
        go.transform.position = transform.position + transform.forward * 0.7f;
        go.AddComponent<ItemDrop>().m_itemData = dropped;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private bool m_placeMode;
    private long m_playerID;
    private string m_playerName = "";
    private float m_stamina = 100f;
    private float m_teleportTimer = -1f;
    private Vector3 m_teleportTarget;
    private Quaternion m_teleportRot;
    private GameObject m_hovering;
    private bool m_sleeping;
    private Vector2 m_look;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        gameObject.layer = LayerMask.NameToLayer("character");
        if (m_inventory.GetAllItems().Count == 0) GameStart.GiveStarterItems(this);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Makes this the local player, as the game does for the character it spawns.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
    }

    public string GetPlayerName() { return m_playerName; }
    public void SetPlayerName(string n) { m_playerName = n; m_name = n; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("playerName", n); }
    public long GetPlayerID() { return m_playerID; }
    public void SetPlayerID(long id, string name) { m_playerID = id; SetPlayerName(name); }
    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return 100f; }
    public bool IsSleeping() { return m_sleeping; }
    public bool InPlaceMode() { return m_placeMode; }
    public GameObject GetHoverObject() { return m_hovering; }
    public override bool IsTeleporting() { return m_teleportTimer >= 0f; }

    public void SetControls(Vector3 move, bool jump)
    {
        m_moveDir = move;
        if (jump && m_groundContact && !IsJumping()) { m_jumpTime = Time.time; SfxAt("sfx_jump"); }
    }
    public void Look(Vector2 look)
    {
        m_look += look;
        m_look.y = Mathf.Clamp(m_look.y, -80f, 80f);
        m_lookDir = Quaternion.Euler(-m_look.y, m_look.x, 0f) * Vector3.forward;
        transform.rotation = Quaternion.Euler(0f, m_look.x, 0f);
    }

    private void SfxAt(string name)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab != null) Instantiate(prefab, transform.position, Quaternion.identity);
    }

    private void Update()
    {
        if (m_localPlayer != this) return;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
        UpdateHover();
        if (TakeInputHere())
        {
            for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            if (m_placeMode) UpdateBuildGuiInput();
        }
    }

    private bool TakeInputHere()
    {
        var pc = GetComponent<PlayerController>();
        return pc != null && pc.TakeInput();
    }

    private void UpdateHover()
    {
        m_hovering = null;
        float best = 3f;
        foreach (var c in Engine.Roots.SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>()).OfType<Hoverable>())
        {
            var mb = (MonoBehaviour)c;
            if (mb.gameObject == gameObject) continue;
            var d = mb.transform.position - transform.position;
            if (d.magnitude < best && Vector3.Dot(d.normalized, transform.forward) > 0.5f) { best = d.magnitude; m_hovering = mb.gameObject; }
        }
    }

    private void FixedUpdate()
    {
        if (m_teleportTimer >= 0f)
        {
            m_teleportTimer += Time.fixedDeltaTime;
            if (m_teleportTimer > 1f) { transform.SetPositionAndRotation(m_teleportTarget, m_teleportRot); m_teleportTimer = -1f; }
            return;
        }
        UpdateMotion(Time.fixedDeltaTime);
        if (m_stamina < GetMaxStamina()) m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + 5f * Time.fixedDeltaTime);
    }

    private void LateUpdate()
    {
        if (m_localPlayer != this) return;
        var ls = Hud.instance != null ? Hud.instance.m_loadingScreen : null;
        if (ls == null) return;
        // The black screen fades in (and is shown) while teleporting, and out again after.
        ls.alpha = IsTeleporting() ? 1f : 0f;
        if (IsTeleporting()) ls.gameObject.SetActive(true);
    }

    /// <summary>
    /// distantTeleport is ignored in this stub. The move always happens in FixedUpdate once the
    /// timer passes one second, and a call during a running teleport returns false.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleportTarget = pos; m_teleportRot = rot; m_teleportTimer = 0f;
        return true;
    }

    protected override void SendMessageOnDeath() { OnDeath(); }
    private void OnDeath()
    {
        m_moveDir = Vector3.zero;
        if (m_localPlayer == this && Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    // ---------------- looks ----------------
    private VisEquipment Vis { get { return GetComponent<VisEquipment>(); } }
    public void SetPlayerModel(int index) { Vis.m_modelIndex = index; }
    public void SetHair(string hair) { Vis.m_hairItem = hair; }
    public void SetBeard(string beard) { Vis.m_beardItem = beard; }
    public void SetSkinColor(Vector3 c) { Vis.m_skinColor = c; }
    public void SetHairColor(Vector3 c) { Vis.m_hairColor = c; }

    // ---------------- hotbar and building ----------------

    /// <summary>Uses the item in hotbar slot 1..8 (the inventory's first row).</summary>
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(m_inventory, item, false);
    }

    protected override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        if (item.m_shared.m_buildPieces != null) SetPlaceMode(item.m_shared.m_buildPieces);
    }
    protected override void UnequipItem(ItemDrop.ItemData item)
    {
        base.UnequipItem(item);
        if (item.m_shared.m_buildPieces != null) SetPlaceMode(null);
    }

    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        m_placeMode = buildPieces != null;
        if (!m_placeMode && Hud.instance != null) Hud.instance.HidePieceSelection();
    }
    public void SetSelectedPiece(Piece p) { m_selectedPiece = p; }
    public Piece GetSelectedPiece() { return m_selectedPiece; }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    /// <summary>
    /// The mode argument is ignored in this stub, so only the resource counts in this inventory are
    /// checked. In the game, the mode selects between a full build check and the checks for whether
    /// a piece is known or almost buildable.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var r in piece.m_resources)
            if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false;
        return true;
    }

    /// <summary>The build menu's input: the game's build-menu button opens or closes the piece selection.</summary>
    public void UpdateBuildGuiInput()
    {
        if (Hud.instance == null) return;
        if (ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyBuildMenu")) Hud.instance.TogglePieceSelection();
        if (Hud.IsPieceSelectionVisible() && (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("Menu"))) Hud.instance.HidePieceSelection();
    }
}

/// <summary>Reads the local player's input through ZInput and drives the character.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;
    public float m_mouseSens = 0.2f, m_stickSens = 2f;

    private void Awake() { m_character = GetComponent<Player>(); }

    public bool TakeInput()
    {
        if (Player.m_localPlayer != m_character) return false;
        return !InInventoryEtc() && !Menu.IsVisible();
    }

    public bool InInventoryEtc()
    {
        return InventoryGui.IsVisible() || Minimap.IsOpen() || Hud.IsPieceSelectionVisible();
    }

    private void FixedUpdate()
    {
        if (m_character == null || Player.m_localPlayer != m_character) return;
        if (!TakeInput()) { m_character.SetControls(Vector3.zero, false); return; }
        float x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + ZInput.GetJoyLeftStickX();
        float z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) - ZInput.GetJoyLeftStickY();
        var move = m_character.transform.rotation * new Vector3(x, 0f, z);
        if (move.sqrMagnitude > 1f) move = move.normalized;
        bool jump = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
        m_character.SetControls(move, jump);
    }

    private void LateUpdate()
    {
        if (m_character == null || Player.m_localPlayer != m_character || !TakeInput()) return;
        var md = ZInput.GetMouseDelta() * m_mouseSens;
        var js = ZInput.GetJoyRightStick() * m_stickSens;
        m_character.Look(md + js);
    }
}
