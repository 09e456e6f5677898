/*
 * Draws Player 2's build-piece chooser and a small current-piece hint, both as nodes under
 * VUi.Root placed in Player 2's screen half. Build creates the panel once and caches its tab,
 * cell, selection and icon images in lists indexed by visible slot. Show then repaints those
 * cached objects from the category, piece and selection data it is handed, paging the grid so the
 * selection stays visible. Hint creates its own strip on first use and hides it when given no
 * piece. Destroy drops both and clears the caches, so the next Build or Hint starts from scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using TMPro;

namespace ValheimLocalCoop;

// The piece grid native to the build mode, as a Valheim-window panel on P2's half.
// Tabs across the top, a 5x8 grid of piece icons, then the selected piece's name
// and cost below. L1/R1 switch category; the panel pages with the selection.
internal static class P2BuildView
{
    /// <summary>
    /// Rows is the number of visible grid rows; the column count comes from P2Build.Cols, so the
    /// grid holds Rows * P2Build.Cols cells.
    /// </summary>
    const int Rows = 5, VisibleTabs = 5;
    const float Cell = 92f, Pad = 22f, TabH = 44f, InfoH = 104f;

    static RectTransform _root, _hint;
    /// <summary>
    /// Each list holds one entry per tab or grid cell in creation order. Cell lists are row-major,
    /// so cell i is row i / Cols and column i % Cols, and Show relies on this order.
    /// </summary>
    static readonly List<UnityEngine.UI.Image> _tabBg = new(), _cellBg = new(), _cellIcon = new(), _cellSel = new();
    static readonly List<TextMeshProUGUI> _tabText = new();
    static TextMeshProUGUI _name, _cost, _keys, _empty, _hintText;
    static UnityEngine.UI.Image _hintIcon;
    /// <summary>
    /// Index of the first grid row shown. It is kept between Show calls so the page only moves when
    /// the selection leaves it.
    /// </summary>
    static int _scroll;
    static readonly UnityEngine.Color SlotDark = new(0.16f, 0.11f, 0.07f, 0.88f);

    static float Width => P2Build.Cols * Cell + 2 * Pad;

    /// The game panel skin where Valheim has one, ours where not.
    static void Build()
    {
        // Builds once and reuses the result; Destroy nulls _root so the next call rebuilds.
        if (_root != null) return;
        BuildTheme.Harvest();
        VUi.Ensure();

        // The height stacks padding, tab strip, a 14-unit gap, the grid, a 10-unit gap, the info
        // box and padding: 22 + 44 + 14 + 5 * 92 + 10 + 104 + 22 = 676.
        float H = Pad + TabH + 14 + Rows * Cell + 10 + InfoH + Pad;
        _root = VUi.Node("SplitScreen_P2BuildMenu", VUi.Root);
        _root.sizeDelta = new Vector2(Width, H);
        BuildTheme.Apply(_root, BuildTheme.Panel, VTheme.FallbackPanel);

        // The 110 units taken out leave room for the L1 and R1 labels at the sides. Tabs start 55
        // units in and end 55 units before the right padding, each narrowed by 6 to leave a gap.
        float tabW = (Width - 2 * Pad - 110) / VisibleTabs;
        var l1 = BuildTheme.Text(_root, Pad, true, TextAlignmentOptions.Center); l1.text = "L1";
        VUi.Place(l1.rectTransform, Pad, Pad, 50, TabH);
        var r1 = BuildTheme.Text(_root, Pad, true, TextAlignmentOptions.Center); r1.text = "R1";
        VUi.Place(r1.rectTransform, Width - Pad - 50, Pad, 50, TabH);
        for (int i = 0; i < VisibleTabs; i++)
        {
            var t = VUi.Node("Tab" + i, _root);
            VUi.Place(t, Pad + 55 + i * tabW, Pad, tabW - 6, TabH);
            _tabBg.Add(BuildTheme.Apply(t, BuildTheme.Tab, VTheme.FallbackButton));
            var label = BuildTheme.Text(t, 15, false, TextAlignmentOptions.Center);
            label.enableAutoSizing = true; label.fontSizeMin = 10; label.fontSizeMax = 15;
            VUi.Stretch(label.rectTransform, 4);
            _tabText.Add(label);
        }

        float gridTop = Pad + TabH + 14;
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < P2Build.Cols; c++)
            {
                var card = VUi.Node("Slot", _root);
                // Each card is inset 3 units on every side of its cell, leaving a 6-unit gutter
                // between neighbouring cells.
                VUi.Place(card, Pad + c * Cell + 3, gridTop + r * Cell + 3, Cell - 6, Cell - 6);
                var bg = BuildTheme.Apply(card, BuildTheme.Slot, VTheme.FallbackSlot);
                bg.color = SlotDark;
                _cellBg.Add(bg);

                // Valheim's selection frame when the game has one; otherwise
                // the slot sprite, tinted.
                var selT = VUi.Node("Selected", card);
                VUi.Stretch(selT, -2);
                var sel = BuildTheme.Apply(selT, BuildTheme.Selected, new UnityEngine.Color(1f, 0.74f, 0.18f, 0.55f));
                // When the harvested selection style has no sprite, the slot sprite is reused with
                // a stronger orange tint so the frame still shows.
                if (BuildTheme.Selected.Sprite == null && VTheme.SlotSprite != null)
                {
                    sel.sprite = VTheme.SlotSprite; sel.type = VTheme.SlotType;
                    sel.color = new UnityEngine.Color(1f, 0.74f, 0.18f, 0.9f);
                }
                _cellSel.Add(sel);

                var iconT = VUi.Node("Icon", card);
                VUi.Stretch(iconT, 10);
                var icon = iconT.gameObject.AddComponent<UnityEngine.UI.Image>();
                icon.raycastTarget = false; icon.preserveAspect = true;
                _cellIcon.Add(icon);
            }

        // Shown only when the category has no pieces, over the first grid row.
        _empty = BuildTheme.Text(_root, Pad, false, TextAlignmentOptions.Center);
        VUi.Place(_empty.rectTransform, Pad, gridTop, Width - 2 * Pad, Cell);
        _empty.text = "Nothing to build here yet.";

        float infoTop = gridTop + Rows * Cell + 10;
        var info = VUi.Node("Info", _root);
        VUi.Place(info, Pad, infoTop, Width - 2 * Pad, InfoH);
        BuildTheme.Apply(info, BuildTheme.Slot, VTheme.FallbackSlot).color = SlotDark;
        _name = BuildTheme.Text(info, 24, true, TextAlignmentOptions.Left);
        VUi.Place(_name.rectTransform, 16, 8, Width - 2 * Pad - 32, 34);
        _cost = BuildTheme.Text(info, 21, false, TextAlignmentOptions.Left);
        VUi.Place(_cost.rectTransform, 16, 44, Width - 2 * Pad - 32, 28);
        _keys = BuildTheme.Text(info, 15, false, TextAlignmentOptions.Left);
        VUi.Place(_keys.rectTransform, 16, 72, Width - 2 * Pad - 32, 24);
        _keys.text = "A  pick      B  close      L1 / R1  category";
        _keys.alpha = 0.75f;

        // Built hidden; Show activates it.
        _root.gameObject.SetActive(false);
    }

    /// Centres the panel in P2's half, scaled down when it doesn't fit.
    static void PlaceInHalf(RectTransform rt, float yOffset)
    {
        // HalfFor's rectangle is used as a normalised anchor, so the panel stays centred in that
        // half whatever the screen size.
        var h = SplitLayout.HalfFor(1);
        rt.anchorMin = rt.anchorMax = h.center;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(0, yOffset);

        const float RefH = 1080f;
        // Heights are compared in a 1080-high reference space and widths in the matching reference
        // width, each with a 30-unit margin, and the scale never exceeds 1. If P2's half is the
        // lower half of a 1920x1080 screen, height 0.5 gives (540 - 30) / 676 ≈ 0.75, so the panel
        // shrinks to about three quarters unless the width limit is tighter.
        float refW = RefH * Screen.width / Mathf.Max(1, (float)Screen.height);
        float scale = Mathf.Min(
            1f,
            (h.height * RefH - 30f) / Mathf.Max(1f, rt.sizeDelta.y),
            (h.width * refW - 30f) / Mathf.Max(1f, rt.sizeDelta.x));
        rt.localScale = new Vector3(scale, scale, 1f);
    }

    public static void Show(List<string> cats, List<int> counts, int cat,
                            List<Piece> pieces, int sel,
                            Func<int, bool> canBuild, Func<Piece, string> costs)
    {
        Build();
        PlaceInHalf(_root, 20);
        _root.gameObject.SetActive(true);
        _root.SetAsLastSibling();   // draw on top

        // Shows up to five tabs and keeps the current category in the middle slot where it can.
        // With 8 categories and cat 6, first = clamp(4, 0, 3) = 3, so tabs 3 to 7 show and the
        // current one is fourth.
        int first = Mathf.Clamp(cat - 2, 0, Math.Max(0, cats.Count - VisibleTabs));
        for (int i = 0; i < VisibleTabs; i++)
        {
            int c = first + i;
            bool used = c < cats.Count;
            // With fewer than five categories, the unused tab slots are hidden.
            _tabBg[i].gameObject.SetActive(used);
            if (!used) continue;
            bool on = c == cat;
            var look = on ? BuildTheme.TabSelected : BuildTheme.Tab;
            // The sprite is swapped only when the harvested style has one, so the fallback look
            // keeps its sprite and only the colour changes.
            if (look.Sprite != null) { _tabBg[i].sprite = look.Sprite; _tabBg[i].type = look.Type; }
            _tabBg[i].color = on
                ? new UnityEngine.Color(1f, 0.85f, 0.55f, 1f)
                : new UnityEngine.Color(0.35f, 0.30f, 0.25f, 0.95f);
            // counts is read at the same index as cats, so it needs an entry for every category
            // shown.
            _tabText[i].text = cats[c] + " [" + counts[c] + "]";
            _tabText[i].color = on ? new UnityEngine.Color(0.18f, 0.1f, 0.04f, 1f) : BuildTheme.TextColor;
        }

        // top is the grid row holding the selection, and the page scrolls the least amount that
        // includes it. With 8 columns and sel 45, top is 5; if _scroll was 0 it becomes 5 - 5 + 1
        // = 1, showing rows 1 to 5.
        int top = sel / P2Build.Cols;
        if (top < _scroll) _scroll = top;
        if (top >= _scroll + Rows) _scroll = top - Rows + 1;
        // a short category doesn't scroll: anchor it to the top of the panel
        if (pieces.Count <= Rows * P2Build.Cols) _scroll = 0;

        for (int i = 0; i < _cellBg.Count; i++)
        {
            // Cell i shows piece _scroll * Cols + i, and cells past the last piece are hidden.
            int idx = _scroll * P2Build.Cols + i;
            bool used = idx < pieces.Count;
            _cellBg[i].gameObject.SetActive(used);
            if (!used) continue;
            var p = pieces[idx];
            _cellIcon[i].sprite = p.m_icon;
            _cellIcon[i].enabled = p.m_icon != null;
            // canBuild and the selection test take the index in the full piece list, not the cell
            // index.
            _cellIcon[i].color = canBuild(idx) ? UnityEngine.Color.white : new UnityEngine.Color(1f, 1f, 1f, 0.35f);
            _cellSel[i].gameObject.SetActive(idx == sel);
        }
        _empty.gameObject.SetActive(pieces.Count == 0);

        // An out-of-range selection, as in an empty category, blanks the name and cost.
        if (sel >= 0 && sel < pieces.Count)
        {
            var p = pieces[sel];
            _name.text = Localization.instance.Localize(p.m_name);
            _cost.text = costs(p);
            _cost.color = canBuild(sel) ? BuildTheme.TextColor : new UnityEngine.Color(1f, 0.55f, 0.5f);
        }
        else { _name.text = ""; _cost.text = ""; }
    }

    public static void Hide()
    {
        // Only deactivates the panel; the cached objects stay for the next Show.
        if (_root != null && _root.gameObject.activeSelf)
            _root.gameObject.SetActive(false);
    }

    /// The current piece and its cost, shown at the bottom of P2's half.
    public static void Hint(Piece cur, string costs)
    {
        // A null piece hides the hint if it was ever created and keeps it for reuse.
        if (cur == null)
        {
            if (_hint != null && _hint.gameObject.activeSelf) _hint.gameObject.SetActive(false);
            return;
        }
        if (_hint == null)
        {
            BuildTheme.Harvest();
            VUi.Ensure();
            _hint = VUi.Node("SplitScreen_P2BuildHint", VUi.Root);
            _hint.sizeDelta = new Vector2(520, 76);
            BuildTheme.Apply(_hint, BuildTheme.Panel, VTheme.FallbackPanel);
            var iconT = VUi.Node("Icon", _hint);
            VUi.Place(iconT, 12, 8, 60, 60);
            _hintIcon = iconT.gameObject.AddComponent<UnityEngine.UI.Image>();
            _hintIcon.raycastTarget = false; _hintIcon.preserveAspect = true;
            _hintText = BuildTheme.Text(_hint, 19, false, TextAlignmentOptions.Left);
            VUi.Place(_hintText.rectTransform, 84, 6, 420, 64);
        }
        var rect = SplitLayout.HalfFor(1);
        // Anchored at the bottom centre of P2's half with a bottom pivot and lifted 150 units, so
        // it sits just above that half's lower edge.
        _hint.anchorMin = _hint.anchorMax = new Vector2(rect.center.x, rect.yMin);
        _hint.pivot = new Vector2(0.5f, 0f);
        _hint.anchoredPosition = new Vector2(0, 150);
        _hintIcon.sprite = cur.m_icon;
        _hintText.text = "<b>" + Localization.instance.Localize(cur.m_name) + "</b>   " + costs
                         + "\n<size=80%>build-menu button: choose piece</size>";
        if (!_hint.gameObject.activeSelf) _hint.gameObject.SetActive(true);
    }

    public static void Destroy()
    {
        if (_root != null) Object.Destroy(_root.gameObject);
        if (_hint != null) Object.Destroy(_hint.gameObject);
        // Build runs only while _root is null and appends to these lists, so they must be cleared
        // with it. Otherwise stale entries would point at destroyed objects and shift every index.
        _root = null; _hint = null; _scroll = 0;
        _tabBg.Clear(); _tabText.Clear(); _cellBg.Clear();
        _cellIcon.Clear(); _cellSel.Clear();
    }
}
