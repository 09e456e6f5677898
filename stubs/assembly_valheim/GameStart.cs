// Stand-in for the game's start-up: what its scenes and prefabs would hold, built in code (the world,
// the main camera and its picture, the HUD, the inventory window, the menus, prefabs and items).
// Not the real game.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GameStart
{
    public static Player Player1 { get { return Game.instance != null ? Game.instance.m_spawned : null; } }
    private static readonly List<GameObject> s_scene = new List<GameObject>();
    private static Sprite s_blank;

    private static int UiLayer { get { return LayerMask.NameToLayer("UI"); } }

    public static RectTransform Ui(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = LayerMask.NameToLayer("UI") };
        var rt = (RectTransform)go.transform;
        if (parent != null) rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor; rt.anchoredPosition = pos; rt.sizeDelta = size;
        return rt;
    }
    private static RectTransform Stretch(string name, Transform parent)
    {
        var rt = Ui(name, parent, Vector2.zero, Vector2.zero, Vector2.zero);
        rt.anchorMax = Vector2.one;
        return rt;
    }
    private static TMP_Text Text(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string text = "")
    {
        var t = Ui(name, parent, anchor, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text; t.raycastTarget = false;
        return t;
    }
    private static Image Img(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var i = Ui(name, parent, anchor, pos, size).gameObject.AddComponent<Image>();
        i.sprite = s_blank;
        return i;
    }
    private static Canvas RootCanvas(string name, int order)
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = LayerMask.NameToLayer("UI") };
        go.SetActive(false);
        var c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = order;
        var s = go.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution = new Vector2(1920, 1080); s.matchWidthOrHeight = 1f;
        go.AddComponent<GraphicRaycaster>();
        s_scene.Add(go);
        return c;
    }
    /// <summary>A cell prefab: an icon (child 0), a selection mark (child 1) and an amount text.</summary>
    private static GameObject CellPrefab(string name)
    {
        var cell = Img(name, null, new Vector2(0, 1), Vector2.zero, new Vector2(64, 64));
        Engine.MakePrefab(cell.gameObject);
        Img("icon", cell.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(56, 56));
        Img("selected", cell.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(68, 68)).gameObject.SetActive(false);
        Text("amount", cell.transform, new Vector2(0.5f, 0f), new Vector2(0, 8), new Vector2(64, 20));
        return cell.gameObject;
    }
    private static RectTransform UiPrefab(string name, Vector2 size)
    {
        var rt = Ui(name, null, Vector2.zero, Vector2.zero, size);
        Engine.MakePrefab(rt.gameObject);
        return rt;
    }

    private static GameObject Prefab(string name, params System.Type[] components)
    {
        var go = Engine.MakePrefab(new GameObject(name));
        foreach (var c in components) go.AddComponent(c);
        return go;
    }

    private static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, float food = 0f)
    {
        var go = Prefab(name, typeof(ItemDrop));
        var d = go.GetComponent<ItemDrop>().m_itemData;
        d.m_shared.m_name = token; d.m_shared.m_itemType = type; d.m_shared.m_maxStackSize = maxStack; d.m_shared.m_food = food;
        d.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32) { name = name + "_icon" }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f)) };
        d.m_dropPrefab = go;
        return go;
    }

    private static Piece.Requirement Req(ObjectDB db, string item, int n) { return new Piece.Requirement { m_resItem = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = n }; }

    private static GameObject Creature(string name, int layer)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Animator));
        go.layer = layer;
        go.AddComponent<Creature>().m_name = name;
        var body = new GameObject("Visual", typeof(SkinnedMeshRenderer));
        body.transform.SetParent(go.transform, false);
        return go;
    }

    /// <summary>Starts the world: the game objects, Player 1's character (created on first run) at the origin.</summary>
    public static Player Start()
    {
        s_blank = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        int character = LayerMask.NameToLayer("character");

        // ---- game systems ----
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        s_scene.Add(main);
        var db = main.AddComponent<ObjectDB>();
        main.AddComponent<ZNet>();
        var scene = main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        var grass = new GameObject("ClutterSystem");
        grass.AddComponent<ClutterSystem>();
        s_scene.Add(grass);
        var es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>(); es.AddComponent<StandaloneInputModule>();
        s_scene.Add(es);

        // ---- items and build pieces ----
        db.m_items.Add(Item("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1));
        var hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        db.m_items.Add(hammer);
        db.m_items.Add(Item("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch, 1));
        db.m_items.Add(Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50));
        db.m_items.Add(Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50));
        db.m_items.Add(Item("Flint", "$item_flint", ItemDrop.ItemData.ItemType.Material, 50));
        db.m_items.Add(Item("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 10f));
        for (int i = 1; i <= 5; i++) db.m_items.Add(Item("Hair" + i, "Hair" + i, ItemDrop.ItemData.ItemType.Customization, 1));
        for (int i = 1; i <= 4; i++) db.m_items.Add(Item("Beard" + i, "Beard" + i, ItemDrop.ItemData.ItemType.Customization, 1));
        var tableGo = Prefab("_HammerPieceTable", typeof(PieceTable));
        var table = tableGo.GetComponent<PieceTable>();
        table.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.Building, Piece.PieceCategory.Furniture });
        table.m_categoryLabels.AddRange(new[] { "$hud_misc", "$hud_crafting", "$hud_building", "$hud_furniture" });
        void AddPiece(string name, string token, Piece.PieceCategory cat, params Piece.Requirement[] reqs)
        {
            var pgo = Prefab(name, typeof(ZNetView), typeof(MeshRenderer));
            var p = pgo.AddComponent<Piece>();
            p.m_name = token; p.m_category = cat; p.m_resources = reqs; p.m_icon = s_blank;
            table.m_pieces.Add(pgo);
        }
        AddPiece("campfire", "$piece_campfire", Piece.PieceCategory.Misc, Req(db, "Stone", 5), Req(db, "Wood", 2));
        AddPiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, Req(db, "Wood", 10));
        AddPiece("wood_wall", "$piece_woodwall", Piece.PieceCategory.Building, Req(db, "Wood", 2));
        AddPiece("wood_floor", "$piece_woodfloor", Piece.PieceCategory.Building, Req(db, "Wood", 2));
        AddPiece("bed", "$piece_bed", Piece.PieceCategory.Furniture, Req(db, "Wood", 8));
        AddPiece("piece_chest", "$piece_chest", Piece.PieceCategory.Furniture, Req(db, "Wood", 10), Req(db, "Flint", 60));
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        // ---- prefabs the world places ----
        var tree = Prefab("Beech", typeof(ZNetView), typeof(MeshRenderer), typeof(CapsuleCollider));
        tree.layer = LayerMask.NameToLayer("static_solid");
        scene.m_prefabs.Add(tree);
        scene.m_prefabs.Add(Creature("Greyling", character));
        foreach (var n in new[] { "Haldor", "Hildir", "BogWitch", "Dverger", "DvergerMage", "Greydwarf", "Wolf_cub", "Boar_piggy", "Hen", "Lox_Calf", "Deer", "Neck", "Hare" })
            scene.m_prefabs.Add(Creature(n, character));
        var smoke = Prefab("vfx_odin_despawn", typeof(ParticleSystem));
        smoke.AddComponent<TimedDestruction>().m_timeout = 2f;
        var odin = Creature("odin", character);
        odin.AddComponent<Odin>().m_despawn.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = smoke } };
        scene.m_prefabs.Add(odin);
        scene.m_prefabs.Add(smoke);
        var sfxGroup = new AudioMixerGroup("SFX");
        var jump = Prefab("sfx_jump", typeof(AudioSource));
        jump.GetComponent<AudioSource>().outputAudioMixerGroup = sfxGroup;
        jump.GetComponent<AudioSource>().spatialBlend = 1f;
        jump.AddComponent<ZSFX>().m_clip = AudioClip.Create("jump", 22050, 1, 44100, false);
        scene.m_prefabs.Add(jump);

        // ---- the player prefab ----
        var playerPrefab = Prefab("Player", typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZNetView), typeof(VisEquipment));
        playerPrefab.layer = character;
        playerPrefab.AddComponent<Player>();
        playerPrefab.AddComponent<PlayerController>();
        var visual = new GameObject("Visual", typeof(SkinnedMeshRenderer), typeof(Animator));
        visual.transform.SetParent(playerPrefab.transform, false);
        var game = main.AddComponent<Game>();
        game.m_playerPrefab = playerPrefab;

        // ---- main camera and the game's picture ----
        var camGo = new GameObject("Main Camera");
        camGo.SetActive(false);
        s_scene.Add(camGo);
        var cam = camGo.AddComponent<Camera>();
        camGo.AddComponent<AudioListener>();
        camGo.AddComponent<GameCamera>();
        var rt = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32) { name = "GameViewRT" };
        rt.Create();
        cam.targetTexture = rt;
        var viewport = RootCanvas("Scaled 3D Viewport", -100);
        viewport.GetComponent<GraphicRaycaster>().enabled = false;
        var raw = Stretch("ViewImage", viewport.transform).gameObject.AddComponent<RawImage>();
        raw.texture = rt; raw.raycastTarget = false;

        // ---- HUD ----
        var hudCanvas = RootCanvas("GUI", 100);
        var hudRoot = Stretch("hud", hudCanvas.transform);
        var hudGo = hudRoot.gameObject;
        var inner = Stretch("hudroot", hudRoot);
        var hud = hudGo.AddComponent<Hud>();
        hud.m_rootObject = inner.gameObject;
        hud.m_healthBar = Img("HealthBar", inner, new Vector2(0, 0), new Vector2(120, 150), new Vector2(40, 200));
        hud.m_healthText = Text("HealthText", inner, new Vector2(0, 0), new Vector2(120, 40), new Vector2(80, 40));
        hud.m_staminaText = Text("StaminaText", inner, new Vector2(0.5f, 0), new Vector2(0, 120), new Vector2(80, 30));
        hud.m_hoverName = Text("HoverText", inner, new Vector2(0.5f, 0.5f), new Vector2(60, -40), new Vector2(300, 40));
        var bar = Ui("HotKeyBar", inner, new Vector2(0, 1), new Vector2(360, -60), new Vector2(600, 70));
        var hotkey = bar.gameObject.AddComponent<HotkeyBar>();
        hotkey.m_elementPrefab = CellPrefab("HotkeyElement");
        hud.m_hotKeyBar = hotkey;
        var wheelRoot = Ui("RadialWheel", inner, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 400));
        var wheel = wheelRoot.gameObject.AddComponent<RadialMenu>();
        var wheelParts = Img("WheelParts", wheelRoot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 400));
        wheel.m_wheel = wheelParts.gameObject;
        wheelParts.gameObject.AddComponent<RadialWheelPart>();
        wheel.m_hint = Img("WheelHint", inner, new Vector2(0.5f, 0f), new Vector2(0, 200), new Vector2(200, 30)).gameObject;
        wheel.m_selectedText = Text("WheelSelection", wheelParts.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300, 40));
        wheel.m_wheel.SetActive(false);
        hud.m_radialMenu = wheel;
        hud.m_buildHud = Stretch("BuildHud", inner).gameObject;
        hud.m_buildHud.SetActive(false);
        hud.m_pieceSelectionWindow = Img("PieceSelection", hud.m_buildHud.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 600)).gameObject;
        hud.m_pieceSelectionWindow.SetActive(false);
        hud.m_buildSelection = Text("BuildSelection", hud.m_pieceSelectionWindow.transform, new Vector2(0.5f, 1f), new Vector2(0, -40), new Vector2(860, 40));
        hud.m_pieceCategoryTabs = Enumerable.Range(0, 4).Select(i =>
        {
            var tab = Img("Tab" + i, hud.m_pieceSelectionWindow.transform, new Vector2(0, 1), new Vector2(100 + i * 200, -90), new Vector2(180, 40));
            Img("Selected", tab.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(184, 44)).gameObject.SetActive(false);
            int index = i;
            var button = tab.gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => hud.SendMessageCategory(index));
            return tab.gameObject;
        }).ToArray();
        hud.m_pieceIconPrefab = CellPrefab("PieceIcon");
        var loading = Stretch("LoadingBlack", hudCanvas.transform);
        Img("Black", loading, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000, 3000)).color = Color.black;
        hud.m_loadingScreen = loading.gameObject.AddComponent<CanvasGroup>();
        hud.m_loadingScreen.alpha = 0f;
        var map = Ui("Minimap", inner, new Vector2(1, 1), new Vector2(-140, -140), new Vector2(240, 240));
        var mm = map.gameObject.AddComponent<Minimap>();
        mm.m_largeRoot = Img("LargeMap", inner, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400, 900)).gameObject;
        mm.m_biomeName = Text("Biome", map, new Vector2(0.5f, 0f), new Vector2(0, -20), new Vector2(240, 30));
        mm.m_pinText = Text("Pins", map, new Vector2(0.5f, 0f), new Vector2(0, -50), new Vector2(240, 30));
        var plates = Stretch("EnemyHud", RootCanvas("EnemyHudCanvas", 99).transform);
        var enemyHud = plates.gameObject.AddComponent<EnemyHud>();
        enemyHud.m_hudRoot = plates;
        var plate = UiPrefab("BaseHud", new Vector2(160, 30));
        Text("Name", plate, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(160, 30));
        enemyHud.m_baseHud = plate.gameObject;

        // ---- inventory window ----
        var invCanvas = RootCanvas("InventoryGui", 110);
        var invRoot = Ui("root", invCanvas.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200, 800));
        var panels = Ui("Panels", invRoot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200, 800));
        panels.gameObject.AddComponent<VerticalLayoutGroup>();
        var playerPanel = Img("Player", panels, new Vector2(0.5f, 0.5f), new Vector2(0, -150), new Vector2(600, 320));
        var grid = Ui("PlayerGrid", playerPanel.transform, new Vector2(0, 1), new Vector2(20, -60), new Vector2(560, 280));
        var invGrid = grid.gameObject.AddComponent<InventoryGrid>();
        invGrid.m_gridRoot = grid;
        invGrid.m_elementPrefab = CellPrefab("InventoryElement");
        invGrid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();
        var crafting = Img("Crafting", invRoot, new Vector2(0, 1), new Vector2(20, -20), new Vector2(300, 400));
        var containerPanel = Img("Container", invRoot, new Vector2(0.5f, 0.5f), new Vector2(0, 200), new Vector2(600, 300));
        var cgrid = Ui("ContainerGrid", containerPanel.transform, new Vector2(0, 1), Vector2.zero, new Vector2(560, 280));
        var containerGrid = cgrid.gameObject.AddComponent<InventoryGrid>();
        containerGrid.m_gridRoot = cgrid; containerGrid.m_elementPrefab = invGrid.m_elementPrefab;
        containerPanel.gameObject.SetActive(false);
        var gui = invCanvas.gameObject.AddComponent<InventoryGui>();
        var recipeRoot = Ui("RecipeList", crafting.transform, new Vector2(0, 1), new Vector2(20, -40), new Vector2(260, 300));
        var recipe = UiPrefab("RecipeElement", new Vector2(340, 30));
        recipe.anchorMin = recipe.anchorMax = new Vector2(0, 1);
        Text("name", recipe, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(340, 30));
        var craftButton = Img("CraftButton", crafting.transform, new Vector2(0.5f, 0f), new Vector2(0, 40), new Vector2(200, 50));
        Text("Text", craftButton.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200, 50), "Craft");
        var drag = Img("DragItem", null, Vector2.zero, Vector2.zero, new Vector2(64, 64));
        Engine.MakePrefab(drag.gameObject);
        gui.m_inventoryRoot = invRoot;
        gui.m_player = (RectTransform)playerPanel.transform;
        gui.m_container = (RectTransform)containerPanel.transform;
        gui.m_crafting = (RectTransform)crafting.transform;
        gui.m_craftingPanel = (RectTransform)crafting.transform;
        gui.m_infoPanel = (RectTransform)Img("Info", invRoot, new Vector2(1, 1), new Vector2(-20, -20), new Vector2(300, 400)).transform;
        gui.m_playerGrid = invGrid;
        gui.m_containerGrid = containerGrid;
        gui.m_playerName = Text("PlayerName", playerPanel.transform, new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(500, 40));
        gui.m_craftButton = craftButton.gameObject.AddComponent<Button>();
        gui.m_craftButton.targetGraphic = craftButton;
        gui.m_recipeListRoot = recipeRoot;
        gui.m_recipeElementPrefab = recipe.gameObject;
        gui.m_dragItemPrefab = drag.gameObject;

        // ---- menu ----
        var menuCanvas = RootCanvas("Menu", 120);
        var menu = menuCanvas.gameObject.AddComponent<Menu>();
        menu.m_root = Img("MenuRoot", menuCanvas.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(500, 400)).gameObject;
        Text("Title", menu.m_root.transform, new Vector2(0.5f, 1f), new Vector2(0, -40), new Vector2(400, 50), "MENU");
        menu.m_root.SetActive(false);

        // ---- the world: a portal, music ----
        var portal = new GameObject("portal_wood", typeof(BoxCollider));
        portal.transform.position = new Vector3(20f, 0f, 20f);
        var box = portal.GetComponent<BoxCollider>();
        box.isTrigger = true; box.size = new Vector3(2f, 4f, 2f);
        portal.AddComponent<TeleportWorld>().m_target = new Vector3(400f, 0f, 400f);
        s_scene.Add(portal);
        var music = new GameObject("Music", typeof(AudioSource));
        var ms = music.GetComponent<AudioSource>();
        ms.outputAudioMixerGroup = new AudioMixerGroup("Music"); ms.loop = true; ms.clip = AudioClip.Create("menu", 44100 * 60, 2, 44100, false); ms.Play();
        s_scene.Add(music);

        // The scene's objects wake up once they are complete, as a loaded scene's do.
        foreach (var go in s_scene) go.SetActive(true);

        // ---- Player 1's character ----
        var profile = new PlayerProfile("player1");
        if (!profile.Load())
        {
            profile.SetName("Ragnar");
            game.SetProfile(profile);
            var fresh = game.SpawnPlayer(Vector3.zero);
            profile.SavePlayerData(fresh);
            profile.Save();
        }
        else
        {
            game.SetProfile(profile);
            game.SpawnPlayer(Vector3.zero);
        }
        return Player1;
    }

    /// <summary>Gives a new character what the game gives one: a club, a hammer, a torch, some wood, stone and berries.</summary>
    public static void GiveStarterItems(Player p)
    {
        var db = ObjectDB.instance;
        if (db == null) return;
        foreach (var (name, n) in new[] { ("Club", 1), ("Hammer", 1), ("Torch", 1), ("Wood", 20), ("Stone", 10), ("Raspberry", 5) })
        {
            var prefab = db.GetItemPrefab(name);
            var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab; it.m_stack = n;
            p.GetInventory().AddItem(it);
        }
    }

    /// <summary>Leaving the world: the game saves its profile (logout), then the scene's objects and every player are removed.</summary>
    public static void Quit()
    {
        if (Game.instance != null && Player1 != null) Game.instance.SavePlayerProfile(true);
        foreach (var p in Player.s_players.ToList()) Object.Destroy(p.gameObject);
        foreach (var go in s_scene) if (go) Object.Destroy(go);
        s_scene.Clear();
    }

    /// <summary>A line per player and per game system, for the host's `show`.</summary>
    public static List<string> Describe()
    {
        var res = new List<string>();
        foreach (var p in Player.s_players.Where(p => p))
            res.Add("player '" + p.GetPlayerName() + "' at " + p.transform.position.ToString("F1") + " health " + p.GetHealth().ToString("F0")
                + (p.IsDead() ? " DEAD" : "") + (p.IsTeleporting() ? " teleporting" : "") + (p == Player.m_localPlayer ? " (local)" : ""));
        if (ZoneSystem.instance != null) res.Add("zones: " + ZoneSystem.instance.ZoneCount + " loaded; objects: " + (ZNetScene.instance != null ? ZNetScene.instance.InstanceCount : 0) + " created of " + (ZDOMan.instance != null ? ZDOMan.instance.Count + ", " + ZDOMan.instance.m_released + " handed to this machine" : "0"));
        foreach (var c in Object.FindObjectsByType<ClutterSystem>(FindObjectsSortMode.None))
            res.Add("grass '" + c.name + "': distance " + c.m_distance.ToString("F0") + " m around " + c.Center.ToString("F0") + ", " + c.PatchCount + " patches");
        foreach (var e in Object.FindObjectsByType<EnemyHud>(FindObjectsSortMode.None))
            res.Add("nameplates '" + e.name + "': " + string.Join(", ", e.PlateNames()));
        var fx = Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None);
        if (fx.Length > 0) res.Add("effects: " + string.Join(", ", fx.Select(e => e.name + " at " + e.transform.position.ToString("F0"))));
        var sounds = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.isPlaying).ToList();
        res.Add("sounds: " + string.Join(", ", sounds.Select(a => a.name + (a.mute ? " (muted)" : "") + " at " + a.transform.position.ToString("F0"))));
        if (Minimap.instance != null) res.Add("minimap: " + Minimap.instance.Describe());
        foreach (var r in Object.FindObjectsByType<RadialMenu>(FindObjectsSortMode.None))
            res.Add("wheel '" + r.name + "': " + (r.IsOpen() ? "open, " + r.m_selectedText.text : "closed") + (r.m_lastPicked != "" ? ", last picked " + r.m_lastPicked : ""));
        return res;
    }
}
