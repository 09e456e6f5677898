/*
 * Gives player 2 a build menu of their own next to the game's single one. BuildTheme reads the
 * look of the game's build window once and keeps VTheme values for anything it cannot find.
 * P2Tables makes and tracks player 2's private PieceTable copies, and P2PlaceModePatch sends
 * player 2's SetPlaceMode calls to those copies. P2Build.Tick runs each frame: it re-attaches the
 * copy about once a second, reads player 2's input while the menu is Active, and sends categories,
 * pieces and the selection to P2BuildView only when one of them changed. Reset destroys the copies
 * and the view, so the next session starts from fresh copies.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using TMPro;
using System.Reflection.Emit;

namespace ValheimLocalCoop
{
    // ---- The build menu, for player 2 --------------------------------
    //
    // The game draws ONE build menu, and it shows player 1's pieces.
    // Player 2 gets a copy of their own PieceTable, per tool, and a menu of
    // their own that shows and handles that copy.
    //
    // The styling is hardcoded, no config. It is harvested from the game's
    // OWN build menu (Hud's m_pieceSelectionWindow / m_pieceCategoryTabs /
    // m_pieceIconPrefab), falling back to the game's Valheim look.
    internal static class BuildTheme
    {
        /// <summary>
        /// One Image's appearance: sprite, draw type, tint and pixels-per-unit multiplier. A null
        /// Sprite makes Apply use its fallback colour instead.
        /// </summary>
        internal struct Look { public Sprite Sprite; public Image.Type Type; public Color Color; public float Ppu; }

        /// <summary>
        /// Set before anything is read, so the game UI is examined once per run; later calls return
        /// at once, even if nothing was found the first time.
        /// </summary>
        public static bool Harvested;
        /// <summary>
        /// Selected stays default, with no sprite, unless the icon prefab has a child image whose
        /// name contains "select".
        /// </summary>
        public static Look Panel, Tab, TabSelected, Slot, Selected;
        public static TMP_FontAsset Font, TitleFont;
        public static Material FontMat, TitleMat;
        public static Color TextColor, TitleColor;

        static Look From(Image i)
        {
            return new Look
            {
                Sprite = i.sprite, Type = i.type,
                Color = i.color, Ppu = i.pixelsPerUnitMultiplier
            };
        }

        static Look Of(Sprite sp, Image.Type t, Color c, float ppu)
        {
            return new Look { Sprite = sp, Type = t, Color = c, Ppu = ppu };
        }

        /// <summary>
        /// Looks the field up on o's runtime type and accepts a GameObject value or any Component,
        /// returning that component's GameObject; a null object, a missing field or any other value
        /// gives null.
        /// </summary>
        static GameObject GoField(object o, string name)
        {
            FieldInfo f = o == null ? null : Refl.Field(o.GetType(), name);
            object v = f != null ? f.GetValue(o) : null;
            return v as GameObject ?? (v is Component ? ((Component)v).gameObject : null);
        }

        public static void Harvest()
        {
            if (Harvested) return;
            Harvested = true;

            // Every slot is preset from VTheme first, so each later match only overrides the part
            // it found, and an exception part-way keeps the earlier matches.
            VTheme.Harvest();
            // Everything falls back to the game's own Valheim look
            // (built once in VTheme.Harvest).
            Panel = Of(VTheme.PanelSprite, VTheme.PanelType, VTheme.PanelColor, VTheme.PanelPpu);
            Tab = Of(VTheme.ButtonSprite, VTheme.ButtonType, VTheme.ButtonColor, VTheme.ButtonPpu);
            TabSelected = Tab;
            Slot = Of(VTheme.SlotSprite, VTheme.SlotType, VTheme.SlotColor, VTheme.SlotPpu);
            Selected = default(Look);
            Font = VTheme.Font;
            FontMat = VTheme.FontMat;
            TitleFont = VTheme.TitleFont;
            TitleMat = VTheme.TitleMat;
            TextColor = VTheme.TextColor;
            TitleColor = VTheme.TitleColor;

            List<string> got = new List<string>();

            try
            {
                Hud hud = Hud.instance;

                // PANEL: the build window's own frame (its largest and smallest text are looked up too).
                GameObject win = GoField(hud, "m_pieceSelectionWindow");
                if (win != null)
                {
                    // When the window root has no sprite image, the largest sliced image under it
                    // by rect area is used; for example, 400x300 (120000) beats 64x64 (4096).
                    Image bg = win.GetComponent<Image>();
                    if (bg == null || bg.sprite == null)
                    {
                        float best = 0f;
                        foreach (Image im in win.GetComponentsInChildren<Image>(true))
                        {
                            if (im.sprite == null || im.type != Image.Type.Sliced) continue;
                            Rect r = im.rectTransform.rect;
                            float a = r.width * r.height;
                            if (a > best) { best = a; bg = im; }
                        }
                    }
                    if (bg != null && bg.sprite != null) { Panel = From(bg); got.Add("panel"); }

                    TMP_Text title = null, small = null;
                    // Title takes the largest font size and body text the smallest; with a single
                    // text both point at it, and on equal sizes the first one found is kept,
                    // because the comparisons are strict.
                    foreach (TMP_Text t in win.GetComponentsInChildren<TMP_Text>(true))
                    {
                        if (t == null || t.font == null) continue;
                        if (title == null || t.fontSize > title.fontSize) title = t;
                        if (small == null || t.fontSize < small.fontSize) small = t;
                    }
                    if (title != null) { TitleFont = title.font; TitleMat = title.fontSharedMaterial; TitleColor = title.color; got.Add("title"); }
                    if (small != null) { Font = small.font; FontMat = small.fontSharedMaterial; TextColor = small.color; got.Add("text"); }
                }

                // TAB: a real category button of that window; the visible plate may be a child of it.
                GameObject tab = null;
                // Prefers the first entry of the category tab array, then falls back to any Button
                // under the window, including inactive ones.
                FieldInfo ft = hud != null ? Refl.Field(hud.GetType(), "m_pieceCategoryTabs") : null;
                GameObject[] tabs = ft != null ? ft.GetValue(hud) as GameObject[] : null;
                if (tabs != null && tabs.Length > 0) tab = tabs[0];
                if (tab == null && win != null)
                {
                    Button any = win.GetComponentInChildren<Button>(true);
                    if (any != null) tab = any.gameObject;
                }
                if (tab != null)
                {
                    // The tab's own Image, or else its first child Image, gives the normal look; a
                    // different child image whose name contains "select" (any case) gives the
                    // selected look.
                    Image ti = tab.GetComponent<Image>() ?? tab.GetComponentInChildren<Image>(true);
                    if (ti != null && ti.sprite != null) { Tab = From(ti); TabSelected = Tab; got.Add("tab"); }
                    foreach (Image im in tab.GetComponentsInChildren<Image>(true))
                        if (im != ti && im.sprite != null && im.gameObject.name.IndexOf("select", StringComparison.OrdinalIgnoreCase) >= 0)
                        { TabSelected = From(im); got.Add("tab-selected"); break; }
                }

                // AND THE ICON PLATE: the prefab the build grid copies.
                GameObject icon = GoField(hud, "m_pieceIconPrefab");
                if (icon != null)
                {
                    Image ii = icon.GetComponent<Image>();
                    // The icon prefab's root image is the cell plate; a "select"-named child, if
                    // any, becomes the highlight drawn on the chosen cell.
                    if (ii != null && ii.sprite != null) { Slot = From(ii); got.Add("slot"); }
                    foreach (Image im in icon.GetComponentsInChildren<Image>(true))
                        if (im != ii && im.sprite != null && im.gameObject.name.IndexOf("select", StringComparison.OrdinalIgnoreCase) >= 0)
                        { Selected = From(im); got.Add("selected"); break; }
                }
            }
            catch (Exception e)
            {
                // Whatever was harvested before the exception stays in place; the rest keeps its
                // VTheme preset.
                SplitScreenPlugin.Log.LogWarning("Reading the build menu's look failed (F10 style used): " + e.Message);
            }
            // got names only the parts actually taken from the game, so an empty list means every
            // look is the preset one.
            SplitScreenPlugin.Log.LogInfo("Player 2 build menu style from the game: " + (got.Count > 0 ? string.Join(", ", got.ToArray()) : "none (F10 style)"));
        }

        // Give a window a background look at runtime.
        public static Image Apply(RectTransform rt, Look l, Color fallback)
        {
            // Adds a new Image to the window; raycastTarget is off so the background does not
            // catch pointer events meant for the controls above it.
            Image im = rt.gameObject.AddComponent<Image>();
            im.raycastTarget = false;
            if (l.Sprite != null)
            {
                im.sprite = l.Sprite;
                im.type = l.Type;
                im.color = l.Color;
                // The multiplier is copied only when positive; zero leaves the Image's own
                // default.
                if (l.Ppu > 0f) im.pixelsPerUnitMultiplier = l.Ppu;
            }
            else im.color = fallback;
            return im;
        }

        /// <summary>
        /// Builds the text through VUi, then overrides font, material and colour with the harvested
        /// title or body style; a null font or material keeps VUi's choice.
        /// </summary>
        public static TextMeshProUGUI Text(Transform parent, float size, bool title, TextAlignmentOptions align)
        {
            TextMeshProUGUI t = VUi.MakeText(parent, "", size, title, align);
            TMP_FontAsset f = title ? TitleFont : Font;
            Material m = title ? TitleMat : FontMat;
            if (f != null) t.font = f;
            if (m != null) t.fontSharedMaterial = m;
            t.color = title ? TitleColor : TextColor;
            // Text that doesn't fit is cut with an ellipsis instead of wrapping out of its box.
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }
    }

internal static class P2Tables
{
    /// <summary>
    /// Original table to player 2's copy; at most one copy per original while the copy is alive.
    /// </summary>
    private static readonly Dictionary<PieceTable, PieceTable> _clones = new Dictionary<PieceTable, PieceTable>();
    /// <summary>
    /// Every copy made here; a table in this set is never copied again and is handed back
    /// unchanged.
    /// </summary>
    private static readonly HashSet<PieceTable> _mine = new HashSet<PieceTable>();
    public static readonly FieldInfo BuildPiecesField = Refl.Field(typeof(Player), "m_buildPieces");

    public static bool IsCopy(PieceTable t)
    {
        return t != null && _mine.Contains(t);
    }

    /// <summary>Player 2's own copy of a build menu, made on first need.</summary>
    public static PieceTable For(PieceTable orig)
    {
        if (orig == null || _mine.Contains(orig)) return orig;
        PieceTable c;
        // A copy destroyed by Unity compares equal to null, so a new copy is made in its place.
        if (_clones.TryGetValue(orig, out c) && c != null) return c;
        // A piece table with a ZNetView may be the game's synced one - a
        // plain copy of it would fight the network. Leave it shared.
        if (orig.GetComponent<ZNetView>() != null) return orig;
        try
        {
            // The clone is inactive and kept across scene loads; only Reset destroys it.
            c = UnityEngine.Object.Instantiate(orig);
            c.name = orig.name + "_P2";
            c.gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(c.gameObject);
            _clones[orig] = c;
            _mine.Add(c);
            SplitScreenPlugin.Log.LogInfo("Player 2 has their own build menu for '" + orig.name + "'.");
            return c;
        }
        catch (Exception e)
        {
            SplitScreenPlugin.Log.LogWarning("Couldn't copy build menu '" + orig.name + "' for Player 2: " + e.Message);
            // On failure player 2 keeps using the original, shared with player 1.
            return orig;
        }
    }

    /// <summary>Keep player 2's build mode on THEIR OWN copy of the build menu.</summary>
    public static void Ensure(Player p2)
    {
        // Nothing to do when player 2 has no table or is already on a copy.
        if (p2 == null || BuildPiecesField == null) return;
        PieceTable cur = BuildPiecesField.GetValue(p2) as PieceTable;
        if (cur == null || _mine.Contains(cur)) return;
        // SetPlaceMode runs inside player 2's context; the finally block keeps Enter and Exit
        // paired even when the call throws, and errors are dropped.
        LocalPlayerManager.Enter(1);
        try { Refl.Method(typeof(Player), "SetPlaceMode", new Type[] { typeof(PieceTable) }) ?.Invoke(p2, new object[] { For(cur) }); }
        catch { }
        finally { LocalPlayerManager.Exit(); }
    }

    /// <summary>
    /// Destroys each live copy and empties both sets, so For builds fresh copies afterwards.
    /// </summary>
    public static void Reset()
    {
        foreach (KeyValuePair<PieceTable, PieceTable> kv in _clones)
            if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
        _clones.Clear();
        _mine.Clear();
    }
}

/// <summary>SetPlaceMode for player 2 gets their own copy (player 1 keeps the original).</summary>
[HarmonyPatch(typeof(Player), "SetPlaceMode")]
internal static class P2PlaceModePatch
{
    static bool Prefix(Player __instance, ref PieceTable buildPieces)
    {
        // Only player 2's calls are redirected; player 1 and remote players keep the table they
        // asked for.
        if (!LocalPlayerManager.Joined || buildPieces == null || __instance == null) return true;
        if (__instance != LocalPlayerManager.Players[1]) return true;
        PieceTable mine = P2Tables.For(buildPieces);
        // Idempotence: once player 2 already has their own copy, a repeat call for the
        // original is swallowed - the result is already in place. A first call and any
        // table switch (different `mine`) still pass through.
        PieceTable cur = P2Tables.BuildPiecesField != null
            ? P2Tables.BuildPiecesField.GetValue(__instance) as PieceTable : null;
        // For example, with player 2 on copy C and the call asking for original O, For gives C and
        // the call is skipped; a table left shared (For returns it unchanged) always passes
        // through.
        if (cur != null && cur == mine && mine != buildPieces) return false;
        buildPieces = mine;
        return true;
    }
}

/// <summary>
/// Player 2's build menu: categories + a piece grid + keys, shown through
/// P2BuildView.
/// </summary>
internal static class P2Build
{
    /// <summary>
    /// True while player 2's menu is open and reading their input.
    /// </summary>
    public static bool Active;

    /// <summary>
    /// _openFrame is the frame of opening, _cat indexes _cats, and _sel indexes _pieces.
    /// </summary>
    static int _openFrame, _cat, _sel;
    /// <summary>
    /// _cats, _catNames and _catCounts are parallel lists: the same index describes one category.
    /// </summary>
    static List<object> _cats = new List<object>();
    static List<string> _catNames = new List<string>();
    static List<int> _catCounts = new List<int>();
    static List<Piece> _pieces = new List<Piece>();
    static float _navNext;
    /// <summary>
    /// Set whenever the view needs a new Show call; RefreshView clears it after sending.
    /// </summary>
    static bool _dirty = true;
    /// <summary>
    /// Grid width of player 2's menu: up and down move the selection by this many cells.
    /// </summary>
    internal const int Cols = 8;
    /// <summary>
    /// Starts far in the past, so the first open isn't blocked by the reopen delay.
    /// </summary>
    private static float _closedAt = -10f;
    private static float _ensureNext;
    static bool _navHeld;
    private static float _hintNext;

    static PieceTable Table(Player p)
    {
        return (p != null && P2Tables.BuildPiecesField != null) ? P2Tables.BuildPiecesField.GetValue(p) as PieceTable : null;
    }

    // ---- open / close -------------------------------------------------

    public static void RequestOpen()
    {
        // Opening is refused within 0.35 s of a close; a close at 12.00 blocks opens until 12.35.
        if (Active || Time.unscaledTime - _closedAt < 0.35f) return;
        Player p2 = LocalPlayerManager.Players[1];
        if (p2 == null || p2.IsDead() || !p2.InPlaceMode()) return;
        // Ensure runs before Load, so the categories and pieces come from player 2's copy.
        P2Tables.Ensure(p2);
        if (!Load(p2)) return;
        Active = true;
        _openFrame = Time.frameCount;
        // This navigation time is passed to UiInput.Read by reference on every input frame.
        _navNext = Time.unscaledTime + 0.25f;
        _dirty = true;
        SplitScreenPlugin.Log.LogInfo("Player 2 build menu opened (" + _cats.Count + " categories).");
    }

    public static void Close()
    {
        if (!Active) return;
        Active = false;
        _closedAt = Time.unscaledTime;
    }

    public static void Reset()
    {
        Active = false;
        _cats.Clear();
        _pieces.Clear();
        P2Tables.Reset();
        P2BuildView.Destroy();
        
    }

    // ---- content ------------------------------------------------------

    static bool Load(Player p2)
    {
        PieceTable t = Table(p2);
        if (t == null) return false;
        _cats.Clear(); _catNames.Clear(); _catCounts.Clear();
        Type pt = t.GetType();
        // Category list, labels and counting method are read by reflection; any of them may be
        // missing.
        IList cats = (Refl.Field(pt, "m_categories") ?.GetValue(t)) as IList;
        IList labels = (Refl.Field(pt, "m_categoryLabels") ?.GetValue(t)) as IList;
        MethodInfo avail = Refl.Method(pt, "GetAvailablePiecesInCategory");
        object curCat = null;
        try { curCat = (Refl.Method(pt, "GetSelectedCategory") ?.Invoke(t, null)); }
        catch { }
        if (cats != null)
        {
            for (int i = 0; i < cats.Count; i++)
            {
                object c = cats[i];
                int n = 1;
                // If the count can't be read, n stays 1 and the category is shown; a count of zero
                // drops it.
                try { if (avail != null) n = Convert.ToInt32(avail.Invoke(t, new object[] { c })); } catch { }
                if (n <= 0) continue;
                string label = (labels != null && i < labels.Count && labels[i] != null) ? labels[i].ToString() : c.ToString();
                try { label = Localization.instance.Localize(label); } catch { }
                // A label that localizes to empty or still starts with "$" is replaced by the
                // category's own name.
                if (string.IsNullOrEmpty(label) || label.StartsWith("$")) label = c.ToString();
                _cats.Add(c); _catNames.Add(label); _catCounts.Add(n);
            }
        }
        // The single fallback category is null, so LoadPieces skips SetCategory for it.
        if (_cats.Count == 0)
        {
            // No categories: one "Build" category.
            _cats.Add(null);
            _catNames.Add("Build");
            _catCounts.Add(0);
        }
        _cat = 0;
        // Opens on the table's current category; without a match, the first one.
        if (curCat != null) for (int i = 0; i < _cats.Count; i++) if (object.Equals(_cats[i], curCat)) _cat = i;
        LoadPieces(p2, true);
        return true;
    }

    static void LoadPieces(Player p2, bool keepSelection)
    {
        PieceTable t = Table(p2);
        _pieces = new List<Piece>();
        if (t == null) return;
        Type pt = t.GetType();
        try
        {
            if (_cats[_cat] != null)
            {
                // The category is set on the table itself, found as a one-parameter SetCategory
                // taking an enum, before its piece list is read.
                MethodInfo setCat = pt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m2 => m2.Name == "SetCategory" && m2.GetParameters().Length == 1 && m2.GetParameters()[0].ParameterType.IsEnum);
                if (setCat != null) setCat.Invoke(t, new object[] { _cats[_cat] });
            }
            IList all = (Refl.Method(pt, "GetPiecesInSelectedCategory") ?.Invoke(t, null)) as IList;
            if (all != null) foreach (object o in all)
            {
                // Entries that are not Piece are skipped.
                Piece pc = o as Piece;
                if (pc != null) _pieces.Add(pc);
            }
        }
        catch (Exception e)
        {
            SplitScreenPlugin.Log.LogWarning("Player 2 build menu: couldn't list pieces: " + e.Message);
        }
        // Selection goes back to the first piece; only Load's call (keepSelection) tries to
        // restore the table's selected piece.
        _sel = 0;
        if (keepSelection)
        {
            try
            {
                Piece cur = (Refl.Method(pt, "GetSelectedPiece") ?.Invoke(t, null)) as Piece;
                int i = cur != null ? _pieces.IndexOf(cur) : -1;
                if (i >= 0) _sel = i;
            }
            catch { }
        }
    }

    static void Pick(Player p2)
    {
        // An empty list or an out-of-range index picks nothing.
        if (_sel < 0 || _sel >= _pieces.Count) return;
        Piece pc = _pieces[_sel];
        LocalPlayerManager.Enter(1);
        try
        {
            // Call the Piece overload first; fall back to the grid-position one
            // for versions without it.
            MethodInfo setSelectedPiece = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == "SetSelectedPiece" && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == typeof(Piece));
            if (setSelectedPiece != null) { setSelectedPiece.Invoke(p2, new object[]{pc});
            }
            else
            {
                FieldInfo gw = Refl.Field(typeof(PieceTable), "m_gridWidth");
                // The fallback turns the list index into a grid cell using m_gridWidth, or 15:
                // index 17 with width 15 becomes (2, 1).
                int width = gw != null ? Convert.ToInt32(gw.GetValue(null)) : 15;
                Refl.Method(typeof(Player), "SetSelectedPiece", new Type[] { typeof(Vector2Int) }) ?.Invoke(p2, new object[] { new Vector2Int(_sel % width, _sel / width) });
            }
            SplitScreenPlugin.Log.LogInfo("Player 2 picked " + Localization.instance.Localize((pc.m_name)) + ".");
        }
        catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Player 2 build pick failed: " + (e.InnerException ?? e).Message); }
        finally { LocalPlayerManager.Exit(); }
    }

    /// <summary>Whether player 2 has the piece's build costs (to grey the cell out).</summary>
    static bool CanBuild(Player p2, Piece piece)
    {
        try
        {
            // The second parameter is an enum, passed its zero value; a missing method or any
            // exception counts as buildable, so the cell isn't greyed out.
            MethodInfo m = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == "HaveRequirements" && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(Piece));
            if (m == null) return true;
            return (bool) m.Invoke(p2, new object[]{piece, Enum.ToObject(m.GetParameters()[1].ParameterType, 0)});
        }
        catch { return true; }
    }

    // ---- per-frame: input + drawing ------------------------------------

    public static void Tick()
    {
        Player p2 = LocalPlayerManager.Players[1];
        // Without player 2 the menu is turned off and the view and hint are cleared.
        if (p2 == null)
        {
            Active = false;
            P2BuildView.Hide();
            P2BuildView.Hint(null, "");
            return;
        }
        // Keep player 2 on their own copy of the build menu.
        if (Time.unscaledTime > _ensureNext)
        {
            // The table check runs at most once per second, and only in place mode.
            _ensureNext = Time.unscaledTime + 1f;
            if (p2.InPlaceMode()) P2Tables.Ensure(p2);
        }
        bool wasActive = Active;
        // Snapshot before input, so any change of state, category or selection marks the view
        // dirty.
        int prevCat = _cat, prevSel = _sel;
        TickInput(p2);
        if (Active != wasActive || _cat != prevCat || _sel != prevSel) _dirty = true;
        RefreshView(p2);
        RefreshHint(p2);
    }

    static void TickInput(Player p2)
    {
        if (!Active) return;
        // Death, leaving place mode or the game menu closes player 2's menu.
        if (p2.IsDead() || !p2.InPlaceMode() || Menu.IsVisible())
        {
            Close();
            return;
        }
        // Skip the frame of the opening press, so it isn't read twice.
        if (Time.frameCount == _openFrame) return;

        int pi = DeviceMap.PadIndex(1);
        bool kbm = DeviceMap.IsKbm(1);
        bool held, left, right, up, down, select, cancel, esc;
        UiInput.Read(1, ref _navNext, ref _navHeld, out up, out down, out left, out right, out select, out cancel, out esc, out held);
        bool catPrev = false, catNext = false;
        // A pad uses LB and RB for categories; keyboard and mouse, or no pad, uses Q and E, and
        // Escape also closes.
        if (!kbm && pi >= 0)
        {
            catPrev = Pads.Down(pi, Pads.LB);
            catNext = Pads.Down(pi, Pads.RB);
        }
        else
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null)
            {
                catPrev = kb.qKey.wasPressedThisFrame;
                catNext = kb.eKey.wasPressedThisFrame;
                esc |= kb.escapeKey.wasPressedThisFrame;
            }
        }

        if (esc || cancel)
        {
            Close();
            return;
        }
        if (catPrev || catNext)
        {
            // Wraps both ways: with 3 categories, going back from 0 gives (0 - 1 + 3) % 3 = 2.
            _cat = (_cat + (catNext ? 1 : -1) + _cats.Count) % _cats.Count;
            LoadPieces(p2, false);
            _dirty = true;
            // The rest of the frame's input is ignored after a category switch.
            return;
        }
        int n = _pieces.Count;
        if (n > 0)
        {
            // Left and right wrap across the whole list (with 10 pieces, left from 0 gives 9); up
            // and down move by Cols only when the result stays in range, so 5 down with 10 pieces
            // stays at 5.
            if (left) _sel = (_sel - 1 + n) % n;
            if (right) _sel = (_sel + 1) % n;
            if (up) _sel = _sel - Cols >= 0 ? _sel - Cols : _sel;
            if (down) _sel = _sel + Cols < n ? _sel + Cols : _sel;
        }
        if (select)
        {
            // Picking also closes the menu in the same frame.
            Pick(p2);
            Close();
        }
    }

    // ---- the views ------------------------------------------------------

    // Nothing of the menu is drawn with IMGUI any more; P2BuildView holds the
    // build UI objects and RefreshView below is what shows them.
    public static void Draw() { }

    static void RefreshView(Player p2)
    {
        // While inactive the view is hidden on every frame; while active it is only redrawn when
        // dirty.
        if (!Active) { P2BuildView.Hide(); return; }
        if (!_dirty) return;
        _dirty = false;
        // The buildable check is called with a cell index into the current _pieces; Costs gives
        // each piece's cost text.
        P2BuildView.Show(_catNames, _catCounts, _cat, _pieces, _sel, i => CanBuild(p2, _pieces[i]), Costs);
    }

    static void RefreshHint(Player p2)
    {
        // Sends an empty hint on every frame.
        P2BuildView.Hint(null, "");
    }
    /// <summary>
    /// Joins "name amount" parts with a comma and two spaces, such as "A 10,  B 2"; null entries,
    /// entries without an item and amounts of zero or less are skipped, and any exception gives an
    /// empty string.
    /// </summary>
    static string Costs(Piece pc)
    {
        try
        {
            if (pc.m_resources == null || pc.m_resources.Length == 0) return "";
            List<string> parts = new List<string>();
            foreach (Piece.Requirement r in pc.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                parts.Add(Localization.instance.Localize((r.m_resItem.m_itemData.m_shared.m_name)) + " " + r.m_amount);
            }
            return string.Join(",  ", parts.ToArray());
        }
        catch { return ""; }
    }
}
}
