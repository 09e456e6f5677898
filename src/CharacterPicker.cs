/*
 * Runs Player 2's character chooser. Begin loads every profile except Player 1's and builds a
 * registered menu: the first row creates a new character, the last row is an unsaved guest, and
 * the rows between are the profiles. Choosing a row only stores a pending pick in CharacterSlot
 * and raises a flag. Poll later consumes that flag once, tears the menu down and reports true.
 * Cancel closes the menu and any slot-1 name entry without making a pick.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimLocalCoop;

static class CharacterPicker
{
    public static bool Active;
    static readonly List<PlayerProfile> _list = new();
    static VMenu _menu;
    /// <summary>
    /// Set by Choose or by the new-character name callback, and cleared by Poll, which therefore
    /// reports each pick once.
    /// </summary>
    static bool _chosen;
    const int MaxRows = 8;
    const float RowH = 58f;

    public static bool ValidName(string n)
    {
        if (string.IsNullOrEmpty(n)) return false;
        n = n.Trim();
        // Length is checked after trimming, so "  Bo  " becomes "Bo", two characters, and fails.
        // Inner spaces count, so "Ann Lee" (7) passes.
        return n.Length >= 3 && n.Length <= 15 && n.All(ch => char.IsLetterOrDigit(ch) || ch == ' ');
    }

    /// <summary>
    /// There are two rows beyond the profiles: index 0 is New character and index Count - 1 is
    /// Guest, so profile k sits at row k + 1.
    /// </summary>
    static int Count => _list.Count + 2;

    static string Label(int i) =>
        i == 0 ? "+  New character"
        : i == Count - 1 ? "Guest  <size=70%>(not saved)</size>"
        : Profiles.Name(_list[i - 1]);

    public static void Begin()
    {
        // Clears any earlier menu and any open slot-1 name entry before the list is reloaded and
        // rebuilt.
        Cancel();
        _list.Clear();
        _list.AddRange(Profiles.GetAllExceptPlayer1());
        _chosen = false;
        Active = true;
        Build();
    }

    public static void Cancel()
    {
        if (NameEntry.Active && NameEntry.Slot == 1) NameEntry.Close(false);
        if (_menu != null) { _menu.Destroy(); _menu = null; }
        Active = false;
    }

    static void Build()
    {
        VUi.Ensure();
        // The panel is sized for at most MaxRows rows, and Scroll shows or hides the rest. With 3
        // profiles, Count is 5 and the panel is 190 + 5 * 58 = 480 units tall.
        int rows = Mathf.Min(Count, MaxRows);
        var panel = VUi.MakePanel("SplitScreen_CharacterPicker", new Vector2(660, 190 + rows * RowH),
            "PLAYER 2  -  CHARACTER", out var body);
        _menu = new VMenu { Slot = 1, Panel = panel, AllUsable = true };

        var hint = VUi.MakeText(body, DeviceMap.IsKbm(1)
            ? "Click, or arrows + Enter" : "D-pad to choose, A to select", 20);
        VUi.Place(hint.rectTransform, 0, 0, 604, 30);

        for (int i = 0; i < Count; i++)
        {
            // Copies the loop index so each closure chooses its own row rather than the final
            // value of i.
            int idx = i;
            var b = VUi.MakeButton(body, Label(i), 24, () => Choose(idx), out _);
            VUi.Place(b.transform as RectTransform, 0, 40, 604, RowH - 8);
            _menu.Items.Add(new VItem { Row = b.transform as RectTransform, Activate = () => Choose(idx) });
        }

        var last = SplitScreenPlugin.LastP2Character.Value;
        // Restores focus to the profile picked last time, matched by file name and offset by one
        // for the New character row.
        for (int i = 0; i < _list.Count; i++)
            if (Profiles.File(_list[i]) == last) _menu.Focus = i + 1;

        var cancel = VUi.MakeText(body, "<color=#999999>F10 to cancel</color>", 18);
        VUi.Place(cancel.rectTransform, 0, 40 + rows * RowH + 8, 604, 28);

        _menu.OnFocusChanged = Scroll;
        _menu.PlaceInHalf(1);
        VMenus.Add(_menu);
        Scroll();
    }

    /// With more characters than rows, show a window that follows the focus.
    static void Scroll()
    {
        if (_menu == null) return;
        int rows = Mathf.Min(Count, MaxRows);
        // Once focus passes the first page, the window keeps the focused row at its bottom. With
        // Count 12 and 8 rows, focus 10 gives first = clamp(3, 0, 4) = 3, showing rows 3 to 10.
        // Focus 2 clamps to 0.
        int first = Mathf.Clamp(_menu.Focus - rows + 1, 0, Mathf.Max(0, Count - rows));
        for (int i = 0; i < _menu.Items.Count; i++)
        {
            var rt = _menu.Items[i].Row;
            bool vis = i >= first && i < first + rows;
            rt.gameObject.SetActive(vis);
            if (vis) rt.anchoredPosition = new Vector2(0, -(40 + (i - first) * RowH));
        }
    }

    static void Choose(int i)
    {
        if (_menu == null) return;
        if (i == 0)
        {
            _menu.Show(false);
            // The menu is hidden while typing. Confirming stores the name as a pending new
            // character, and cancelling shows the menu again if it still exists.
            NameEntry.Open(1, "", "NEW CHARACTER",
                name => { CharacterSlot.SetPending(null, name); _chosen = true; },
                () => { if (_menu != null) _menu.Show(true); });
        }
        else if (i == Count - 1)
        {
            CharacterSlot.SetPending(null, null);
            _chosen = true;
        }
        else
        {
            var p = _list[i - 1];
            CharacterSlot.SetPending(p, null);
            // Remembers the pick by file name so the next Build focuses it.
            SplitScreenPlugin.LastP2Character.Value = Profiles.File(p);
            _chosen = true;
        }
    }

    public static bool Poll()
    {
        if (!Active) return false;
        var m = Mouse.current;
        if (m != null && _menu != null && _menu.Visible)
        {
            float s = m.scroll.ReadValue().y;
            // Wheel up moves focus up the list; readings within 0.1 of zero are ignored.
            if (s > 0.1f) _menu.MoveFocus(-1);
            else if (s < -0.1f) _menu.MoveFocus(1);
        }
        // Without a pick, the menu stays up and Poll reports false.
        if (!_chosen) return false;
        _chosen = false;
        Active = false;
        if (_menu != null) { _menu.Destroy(); _menu = null; }
        return true;
    }
}
