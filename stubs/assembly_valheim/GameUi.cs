// Stand-in for the game's UI scripts (Hud, HotkeyBar, InventoryGui, InventoryGrid, Minimap, EnemyHud,
// the radial wheel, Menu, Localization, ObjectDB, pieces). Not the real game: plain behaviour that
// works for Player.m_localPlayer, as the game's own scripts do.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance { get { return m_instance ?? (m_instance = new Localization()); } }
    /// <summary>
    /// In this stub the word table is fixed to these few English entries, so any other token, and
    /// any language but English, comes back untranslated; the game's Localization loads its words
    /// for the chosen language from its translation data.
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "hud_misc", "Misc" }, { "hud_crafting", "Crafting" }, { "hud_building", "Building" }, { "hud_furniture", "Furniture" },
        { "piece_workbench", "Workbench" }, { "piece_woodwall", "Wood wall" }, { "piece_woodfloor", "Wood floor" },
        { "piece_campfire", "Campfire" }, { "piece_bed", "Bed" }, { "piece_chest", "Chest" },
        { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_hammer", "Hammer" }, { "item_club", "Club" },
        { "item_torch", "Torch" }, { "item_raspberries", "Raspberries" }, { "item_flint", "Flint" },
    };
    /// <summary>Replaces every $token with its word (unknown tokens stay as they are).</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
    }
}

public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    public GameObject m_root;
    private void Awake() { m_instance = this; }
    public static bool IsVisible() { return m_instance != null && m_instance.m_root != null && m_instance.m_root.activeSelf; }
    private void Update()
    {
        if (Player.m_localPlayer != null && (ZInput.GetButtonDown("Menu") || ZInput.GetButtonDown("JoyMenu")) && !InventoryGui.IsVisible())
            m_root.SetActive(!m_root.activeSelf);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        return m_items.Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.gameObject.name.StartsWith(startWith)).ToList();
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    [Serializable]
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
    public string m_name = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public static int m_gridWidth = 10;
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory;
    public int[] m_selectedPiece = new int[4];

    private List<Piece> InCategory(Piece.PieceCategory c) { return m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.m_category == c).ToList(); }
    public int GetAvailablePiecesInCategory(Piece.PieceCategory c) { return InCategory(c).Count; }
    public Piece.PieceCategory GetSelectedCategory() { return m_selectedCategory; }
    public void SetCategory(Piece.PieceCategory c) { m_selectedCategory = c; }
    public List<Piece> GetPiecesInSelectedCategory() { return InCategory(m_selectedCategory); }
    public Piece GetSelectedPiece()
    {
        var l = GetPiecesInSelectedCategory();
        int i = m_selectedPiece[(int)m_selectedCategory];
        return i >= 0 && i < l.Count ? l[i] : null;
    }
    public void SetSelected(int index) { m_selectedPiece[(int)m_selectedCategory] = index; }
}

public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;
    public bool IsActive() { return m_active && isActiveAndEnabled; }
}

public class InventoryGrid : MonoBehaviour
{
    [Serializable]
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public GameObject m_selected;
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();
    private int m_width, m_height;
    private Vector2i m_selected;

    public Inventory GetInventory() { return m_inventory; }

    public void UpdateInventory(Inventory inv, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inv;
        UpdateGui(player, dragItem);
    }

    /// <summary>One element per cell, built when the size changes; icons and amounts from the items.</summary>
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_width || h != m_height)
        {
            foreach (var e in m_elements) if (e.m_go != null) Destroy(e.m_go);
            m_elements.Clear();
            m_width = w; m_height = h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot, false);
                    go.SetActive(true);
                    var rt = (RectTransform)go.transform;
                    rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    m_elements.Add(new Element
                    {
                        m_pos = new Vector2i(x, y), m_go = go, m_icon = go.transform.GetChild(0).GetComponent<Image>(),
                        m_amount = go.GetComponentInChildren<TMP_Text>(true), m_selected = go.transform.GetChild(1).gameObject
                    });
                }
        }
        foreach (var e in m_elements)
        {
            var it = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_icon.enabled = it != null && it != dragItem;
            e.m_icon.sprite = it != null ? it.GetIcon() : null;
            e.m_amount.text = it != null && it.m_stack > 1 ? it.m_stack.ToString() : "";
            e.m_selected.SetActive(m_uiGroup != null && m_uiGroup.IsActive() && e.m_pos.x == m_selected.x && e.m_pos.y == m_selected.y);
        }
    }

    public Element GetGamepadSelectedElement()
    {
        return m_uiGroup != null && m_uiGroup.IsActive() ? m_elements.FirstOrDefault(e => e.m_pos.x == m_selected.x && e.m_pos.y == m_selected.y) : null;
    }

    /// <summary>The element a UI raycast hit (the cell or one of its parts), or null.</summary>
    public Element GetElement(GameObject hit)
    {
        return hit == null ? null : m_elements.FirstOrDefault(e => hit.transform.IsChildOf(e.m_go.transform));
    }

    /// <summary>The D-pad moves the selected cell while this grid's group is active.</summary>
    private void Update()
    {
        if (m_uiGroup == null || !m_uiGroup.IsActive() || m_width == 0) return;
        int dx = (ZInput.GetButtonDown("JoyDPadRight") ? 1 : 0) - (ZInput.GetButtonDown("JoyDPadLeft") ? 1 : 0);
        int dy = (ZInput.GetButtonDown("JoyDPadDown") ? 1 : 0) - (ZInput.GetButtonDown("JoyDPadUp") ? 1 : 0);
        m_selected = new Vector2i(Mathf.Clamp(m_selected.x + dx, 0, m_width - 1), Mathf.Clamp(m_selected.y + dy, 0, m_height - 1));
    }
}

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    public static InventoryGui instance { get { return m_instance; } }

    public RectTransform m_inventoryRoot;
    public RectTransform m_player, m_container, m_crafting, m_infoPanel, m_craftingPanel;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_playerName;
    public Button m_craftButton;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public GameObject m_dragGo;
    public GameObject m_dragItemPrefab;
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private ItemDrop.ItemData m_dragItem;
    private bool m_animatorOpen;

    private void Awake() { m_instance = this; m_inventoryRoot.gameObject.SetActive(false); }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() { return m_instance != null && m_instance.m_animatorOpen; }

    public void Show()
    {
        m_animatorOpen = true;
        m_inventoryRoot.gameObject.SetActive(true);
        if (m_playerGrid.m_uiGroup != null) m_playerGrid.m_uiGroup.m_active = true;
        UpdateCraftingPanel();
    }
    public void Hide()
    {
        m_animatorOpen = false;
        m_inventoryRoot.gameObject.SetActive(false);
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; m_dragItem = null; }
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        bool toggle = ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory");
        if (IsVisible())
        {
            if (toggle || ZInput.GetButtonDown("JoyButtonB") || player.IsDead()) { Hide(); return; }
            m_playerName.text = player.GetPlayerName();
            m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (ZInput.GetButtonDown("JoyButtonA")) OnSelectedItem(m_playerGrid.GetGamepadSelectedElement());
            else if (mouse != null && mouse.leftButton.wasPressedThisFrame) OnSelectedItem(m_playerGrid.GetElement(EventSystem.RaycastTop(mouse.position.ReadValue())));
            UpdateItemDrag();
        }
        else if (toggle && !player.IsDead() && !Menu.IsVisible()) Show();
    }

    /// <summary>A, or a left click on a slot: picks up the item there to drag, or puts the dragged one down there.</summary>
    private void OnSelectedItem(InventoryGrid.Element e)
    {
        var inv = Player.m_localPlayer.GetInventory();
        if (e == null) return;
        if (m_dragItem == null)
        {
            m_dragItem = inv.GetItemAt(e.m_pos.x, e.m_pos.y);
            if (m_dragItem != null) { m_dragGo = Instantiate(m_dragItemPrefab, transform, false); m_dragGo.SetActive(true); }
        }
        else
        {
            inv.MoveItemToThis(inv, m_dragItem, m_dragItem.m_stack, e.m_pos.x, e.m_pos.y);
            m_dragItem = null;
            if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        }
    }

    /// <summary>The dragged item follows the mouse.</summary>
    private void UpdateItemDrag()
    {
        if (m_dragGo == null || UnityEngine.InputSystem.Mouse.current == null) return;
        m_dragGo.transform.position = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
    }

    /// <summary>Fills the recipe list with what the local player can craft.</summary>
    private void UpdateCraftingPanel()
    {
        foreach (var r in m_recipeList) Destroy(r);
        m_recipeList.Clear();
        // In this stub the list always holds these two items, whatever the player carries, knows
        // or stands near; the game builds it from the recipes the player has unlocked and the
        // crafting station in use.
        foreach (var name in new[] { "$item_club", "$item_torch" })
        {
            var go = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(170f, -16f - 32f * m_recipeList.Count);
            go.GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize(name);
            m_recipeList.Add(go);
        }
    }
}

public class HotkeyBar : MonoBehaviour
{
    [Serializable]
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public bool m_used;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private readonly List<ElementData> m_elements = new List<ElementData>();
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public int m_selected;

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        if (ZInput.GetButtonDown("JoyHotbarLeft")) m_selected = Mathf.Max(0, m_selected - 1);
        if (ZInput.GetButtonDown("JoyHotbarRight")) m_selected = Mathf.Min(7, m_selected + 1);
        if (ZInput.GetButtonDown("JoyHotbarUse")) player.UseHotbarItem(m_selected + 1);
        m_items.Clear();
        for (int x = 0; x < 8; x++) { var it = player.GetInventory().GetItemAt(x, 0); if (it != null) m_items.Add(it); }
        UpdateIcons(player);
    }

    private void UpdateIcons(Player player)
    {
        if (m_elements.Count != 8)
        {
            foreach (var e in m_elements) Destroy(e.m_go);
            m_elements.Clear();
            for (int i = 0; i < 8; i++)
            {
                var go = Instantiate(m_elementPrefab, transform, false);
                go.SetActive(true);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(i * m_elementSpace, 0f);
                m_elements.Add(new ElementData { m_go = go, m_icon = go.transform.GetChild(0).GetComponent<Image>(), m_amount = go.GetComponentInChildren<TMP_Text>(true) });
            }
        }
        for (int i = 0; i < 8; i++)
        {
            var it = m_items.FirstOrDefault(x => x.m_gridPos.x == i);
            var e = m_elements[i];
            e.m_used = it != null;
            e.m_icon.enabled = it != null;
            e.m_icon.sprite = it != null ? it.GetIcon() : null;
            e.m_amount.text = it == null ? "" : (i + 1) + (it.m_equipped ? "*" : "") + " " + Localization.instance.Localize(it.m_shared.m_name) + (it.m_stack > 1 ? " x" + it.m_stack : "");
        }
    }
}

/// <summary>A part of the radial wheel (the ring of slices), active while the wheel is open.</summary>
public class RadialWheelPart : MonoBehaviour { }

/// <summary>The game's radial wheel (G / T, or the pad's wheel button): its parts and its hint are inactive until it opens.</summary>
public class RadialMenu : MonoBehaviour
{
    public static RadialMenu instance;
    public GameObject m_wheel, m_hint;
    public TMP_Text m_selectedText;
    public string[] m_slices = { "Emote: wave", "Emote: sit", "Emote: cheer", "Emote: point" };
    private int m_selectedSlice = -1;

    private void Awake() { instance = this; m_wheel.SetActive(false); m_hint.SetActive(false); }
    public bool IsOpen() { return m_wheel.activeSelf; }
    public void OpenWheel() { m_wheel.SetActive(true); m_hint.SetActive(true); m_selectedSlice = -1; }
    public string m_lastPicked = "";
    public void CloseWheel()
    {
        if (m_selectedSlice >= 0) m_lastPicked = m_slices[m_selectedSlice];
        m_wheel.SetActive(false); m_hint.SetActive(false);
    }

    /// <summary>Run by Hud.Update for the local player: opens on the wheel buttons, picks a slice by mouse or stick.</summary>
    public void UpdateWheel()
    {
        if (Player.m_localPlayer == null) return;
        bool button = ZInput.GetButtonDown("Radial") || ZInput.GetButtonDown("Emote") || ZInput.GetButtonDown("JoyRadial");
        if (!IsOpen()) { if (button) OpenWheel(); return; }
        if (button || ZInput.GetButtonDown("JoyButtonB")) { CloseWheel(); return; }
        Vector2 dir = ZInput.GetJoyRightStick();
        if (dir.sqrMagnitude < 0.25f && ZInput.IsMouseActive())
        {
            var c = new Vector2(Screen.width / 2f, Screen.height / 2f);
            var m = (Vector2)ZInput.GetMousePosition() - c;
            if (m.magnitude > 40f) dir = m.normalized;
        }
        if (dir.sqrMagnitude >= 0.25f)
        {
            float ang = Mathf.Repeat((float)(Math.Atan2(dir.x, dir.y) * 180.0 / Math.PI), 360f);
            m_selectedSlice = (int)(ang / (360f / m_slices.Length)) % m_slices.Length;
            m_selectedText.text = m_slices[m_selectedSlice];
        }
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyButtonA")) CloseWheel();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;
    public TMP_Text m_healthText, m_staminaText, m_hoverName;
    public Image m_healthBar;
    public HotkeyBar m_hotKeyBar;
    public RadialMenu m_radialMenu;
    public GameObject m_buildHud, m_pieceSelectionWindow, m_pieceIconPrefab;
    public GameObject[] m_pieceCategoryTabs = new GameObject[0];
    public TMP_Text m_buildSelection;
    public CanvasGroup m_loadingScreen;

    private void Awake() { instance = this; m_pieceSelectionWindow.SetActive(false); m_buildHud.SetActive(false); }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Fills the HUD from Player.m_localPlayer.</summary>
    private void Update()
    {
        var p = Player.m_localPlayer;
        m_rootObject.SetActive(p != null);
        if (p == null) return;
        m_healthText.text = Mathf.CeilToInt(p.GetHealth()).ToString();
        m_healthBar.fillAmount = p.GetHealth() / p.GetMaxHealth();
        m_staminaText.text = Mathf.CeilToInt(p.GetStamina()).ToString();
        var hover = p.GetHoverObject();
        var h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? Localization.instance.Localize(h.GetHoverText()) : "";
        m_buildHud.SetActive(p.InPlaceMode());
        if (p.InPlaceMode() && IsPieceSelectionVisible()) UpdatePieceList(p);
        if (m_radialMenu != null) m_radialMenu.UpdateWheel();
    }

    private void LateUpdate()
    {
        var p = Player.m_localPlayer;
        if (p != null && !p.InPlaceMode() && IsPieceSelectionVisible()) HidePieceSelection();
    }

    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_buildHud.activeSelf && instance.m_pieceSelectionWindow.activeSelf; }

    public void TogglePieceSelection()
    {
        if (m_pieceSelectionWindow.activeSelf) HidePieceSelection();
        else
        {
            m_buildHud.SetActive(true); m_pieceSelectionWindow.SetActive(true);
            // The first category tab is selected, so menu navigation has a place to start.
            if (EventSystem.current != null && m_pieceCategoryTabs.Length > 0) EventSystem.current.SetSelectedGameObject(m_pieceCategoryTabs[0]);
        }
    }
    public void HidePieceSelection() { m_pieceSelectionWindow.SetActive(false); }

    public void SendMessageCategory(int index) { OnPieceCategoryClicked(index); }

    /// <summary>Clicked tab: selects the category of the local player's piece table.</summary>
    private void OnPieceCategoryClicked(int index)
    {
        var p = Player.m_localPlayer;
        if (p == null || p.m_buildPieces == null || index < 0 || index >= p.m_buildPieces.m_categories.Count) return;
        p.m_buildPieces.SetCategory(p.m_buildPieces.m_categories[index]);
    }

    /// <summary>Clicked cell: selects that piece for the local player.</summary>
    private void SelectPiece(int index)
    {
        var p = Player.m_localPlayer;
        if (p == null || p.m_buildPieces == null) return;
        p.m_buildPieces.SetSelected(index);
        p.SetSelectedPiece(p.m_buildPieces.GetSelectedPiece());
        HidePieceSelection();
    }

    private void UpdatePieceList(Player p)
    {
        var table = p.m_buildPieces;
        for (int i = 0; i < m_pieceCategoryTabs.Length; i++)
            m_pieceCategoryTabs[i].SetActive(i < table.m_categories.Count);
        var pieces = table.GetPiecesInSelectedCategory();
        var sel = table.GetSelectedPiece();
        m_buildSelection.text = Localization.instance.Localize(table.m_categoryLabels[(int)table.GetSelectedCategory()]) + ": "
            + string.Join(", ", pieces.Select(x => (x == sel ? ">" : "") + Localization.instance.Localize(x.m_name)));
        int dx = (ZInput.GetButtonDown("JoyDPadRight") ? 1 : 0) - (ZInput.GetButtonDown("JoyDPadLeft") ? 1 : 0);
        if (dx != 0 && pieces.Count > 0) table.SetSelected(Mathf.Clamp(table.m_selectedPiece[(int)table.m_selectedCategory] + dx, 0, pieces.Count - 1));
        int dc = (ZInput.GetButtonDown("JoyRBumper") ? 1 : 0) - (ZInput.GetButtonDown("JoyLBumper") ? 1 : 0);
        if (dc != 0) OnPieceCategoryClicked(Mathf.Clamp(table.m_categories.IndexOf(table.GetSelectedCategory()) + dc, 0, table.m_categories.Count - 1));
        if (ZInput.GetButtonDown("JoyButtonA")) SelectPiece(table.m_selectedPiece[(int)table.m_selectedCategory]);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance { get; private set; }
    public const int Size = 64;
    public const float PixelSize = 16f;
    public GameObject m_largeRoot;
    public TMP_Text m_biomeName, m_pinText;
    private bool[] m_explored = new bool[Size * Size];
    private readonly List<string> m_pins = new List<string>();

    private void Awake() { instance = this; m_largeRoot.SetActive(false); }
    public static bool IsOpen() { return instance != null && instance.m_largeRoot.activeSelf; }
    public int ExploredCount() { return m_explored.Count(e => e); }
    public bool IsExplored(Vector3 p)
    {
        int x = Mathf.FloorToInt(p.x / PixelSize) + Size / 2, y = Mathf.FloorToInt(p.z / PixelSize) + Size / 2;
        return x >= 0 && y >= 0 && x < Size && y < Size && m_explored[y * Size + x];
    }

    private void Update()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        float dt = Time.deltaTime;
        UpdateExplore(dt, p);
        UpdateMap(p, dt, true);
        UpdateDynamicPins(dt);
        UpdateBiome(p);
    }

    /// <summary>Explores the cells around the player, on every call.</summary>
    private void UpdateExplore(float dt, Player player)
    {
        var pos = player.transform.position;
        int cx = Mathf.FloorToInt(pos.x / PixelSize) + Size / 2, cy = Mathf.FloorToInt(pos.z / PixelSize) + Size / 2;
        for (int y = cy - 2; y <= cy + 2; y++)
            for (int x = cx - 2; x <= cx + 2; x++)
                if (x >= 0 && y >= 0 && x < Size && y < Size) m_explored[y * Size + x] = true;
    }

    private void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (takeInput && (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap"))) m_largeRoot.SetActive(!m_largeRoot.activeSelf);
    }

    private void UpdateDynamicPins(float dt) { UpdatePins(); }

    private void UpdatePins()
    {
        m_pins.Clear();
        var others = new List<ZNet.PlayerInfo>();
        if (ZNet.instance != null) ZNet.instance.GetOtherPublicPlayers(others);
        foreach (var o in others) m_pins.Add(o.m_name + " " + o.m_position.ToString("F0"));
        m_pinText.text = string.Join(", ", m_pins);
    }

    /// <summary>
    /// In this stub the biome name comes only from the distance to the origin: under 500 units it
    /// reads Meadows, otherwise Black Forest. The game looks the biome up in its generated world,
    /// where biomes are not rings around the origin.
    /// </summary>
    private void UpdateBiome(Player player) { m_biomeName.text = player.transform.position.magnitude < 500f ? "Meadows" : "Black Forest"; }

    /// <summary>Writes the explored map into the profile the game is playing.</summary>
    public void SaveMapData()
    {
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return;
        profile.SetMapData(new string(m_explored.Select(e => e ? '1' : '0').ToArray()));
    }
    public void LoadMapData(string data)
    {
        m_explored = new bool[Size * Size];
        for (int i = 0; data != null && i < data.Length && i < m_explored.Length; i++) m_explored[i] = data[i] == '1';
    }
    public string Describe() { return "explored " + ExploredCount() + " cells; pins: " + (m_pins.Count == 0 ? "none" : string.Join(", ", m_pins)); }
}

/// <summary>Name plates over the characters near the local player's camera.</summary>
public class EnemyHud : MonoBehaviour
{
    private static EnemyHud m_instance;
    public static EnemyHud instance { get { return m_instance; } }
    public GameObject m_baseHud;
    public RectTransform m_hudRoot;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, GameObject> m_huds = new Dictionary<Character, GameObject>();

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    public IEnumerable<string> PlateNames() { return m_huds.Keys.Where(k => k).Select(k => k.m_name); }

    private void Update()
    {
        var p = Player.m_localPlayer;
        var cam = Utils.GetMainCamera();
        if (p == null || cam == null) return;
        foreach (var c in Character.s_characters.ToList())
        {
            if (c == p) continue;
            bool show = c && Vector3.Distance(c.transform.position, p.transform.position) < m_maxShowDistance;
            if (show && !m_huds.ContainsKey(c))
            {
                var go = Instantiate(m_baseHud, m_hudRoot, false);
                go.SetActive(true);
                go.GetComponentInChildren<TMP_Text>(true).text = c.m_name;
                m_huds[c] = go;
            }
            else if (!show && m_huds.TryGetValue(c, out var old)) { Destroy(old); m_huds.Remove(c); }
        }
        foreach (var kv in m_huds.ToList())
        {
            if (!kv.Key) { Destroy(kv.Value); m_huds.Remove(kv.Key); continue; }
            var sp = Utils.WorldToScreenPointScaled(cam, kv.Key.transform.position + Vector3.up * 2f);
            kv.Value.transform.position = new Vector3(sp.x, sp.y, 0f);
            kv.Value.SetActive(sp.z > 0f);
        }
    }
}

public static class Utils
{
    public static Camera GetMainCamera() { return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null; }
    public static Vector3 WorldToScreenPointScaled(Camera cam, Vector3 p) { return cam.WorldToScreenPoint(p); }
}
