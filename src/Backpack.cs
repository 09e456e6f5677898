/*
 * Shows a separate inventory grid window for each of two local players, placed in the centre of
 * that player's split-screen viewport. OpenFor sizes and places the window. UpdateInput turns pad
 * input into cursor moves and item actions. Draw and Window render the grid with IMGUI and, for a
 * keyboard-and-mouse player, handle mouse clicks. All per-player state lives in two-element arrays
 * indexed by slot 0 or 1, and every item action runs between LocalPlayerManager.Enter and Exit.
 * Moving an item takes two presses: the first remembers the item under the cursor, and the second
 * moves it to the cursor cell.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimLocalCoop
{
    /// <summary>
    /// Each player's own inventory as a grid window centred in that player's viewport,
    /// navigated by pad or, for a keyboard-and-mouse player, by mouse. Operates on the
    /// player's own Player and Inventory directly.
    /// </summary>
    internal static class Backpack
    {
        /// <summary>
        /// Whether each slot's window is shown. OpenFor and Close set it; UpdateInput and Draw read
        /// it.
        /// </summary>
        public static readonly bool[] Open = new bool[2];
        /// <summary>
        /// Window rectangle per slot, in GUI pixels. A zero width means it has not been sized yet.
        /// Draw stores back what GUI.Window returns, so a dragged position is kept across later
        /// openings.
        /// </summary>
        private static readonly Rect[] _win = new Rect[2];
        /// <summary>
        /// Cursor cell per slot. UpdateInput clamps it inside the grid, and it is not reset when
        /// the window closes.
        /// </summary>
        private static readonly int[] _selX = new int[2], _selY = new int[2];
        private static readonly ItemDrop.ItemData[] _held = new ItemDrop.ItemData[2];  // being moved
        /// <summary>
        /// Unscaled time before which a held direction may not move the cursor again.
        /// </summary>
        private static readonly float[] _navNext = new float[2];
        /// <summary>
        /// True once the current hold has moved the cursor, which selects the shorter repeat delay.
        /// </summary>
        private static readonly bool[] _navHeld = new bool[2];

        /// <summary>
        /// Found by reflection and may be null. PickPlace then skips the move instead of failing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _moveTo =
            Refl.Method(typeof(Inventory), "MoveItemToThis",
                new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) });

        /// <summary>
        /// When this is null, UseSel does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _useItem =
            Refl.Method(typeof(Humanoid), "UseItem",
                new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) });

        /// <summary>
        /// When this is null, DropSel does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _dropItem =
            Refl.Method(typeof(Humanoid), "DropItem",
                new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });

        /// <summary>
        /// Scale against a 1080-pixel-high screen, never below 0.6. A 720-high screen gives 0.667;
        /// a 540-high screen gives 0.5, which is raised to 0.6.
        /// </summary>
        private static float Scale
        {
            get { return Mathf.Max(0.6f, Screen.height / 1080f); }
        }

        public static void OpenFor(int s)
        {
            var p = LocalPlayerManager.Players[s];
            if (p == null) return;
            Open[s] = true;
            _held[s] = null;
            // Only the first opening computes the rectangle. Later openings reuse the last,
            // possibly dragged, one.
            if (_win[s].width <= 0f)
            {
                var inv = p.GetInventory();
                // For an 8x4 inventory at scale 1, the window is 8*64+40 = 552 wide and 4*64+150 =
                // 406 high. The extra height holds the info line, hints and buttons below the
                // grid.
                float w = inv.GetWidth() * 64f * Scale + 40f * Scale;
                float h = inv.GetHeight() * 64f * Scale + 150f * Scale;
                var vp = SplitLayout.ViewportFor(s);
                // Viewport rects are normalised from the bottom-left, while GUI coordinates start
                // at the top-left, so the top edge is (1 - y - height) of the screen height. A
                // viewport with y 0.5 and height 0.5 gives oy = 0.
                float ox = vp.x * Screen.width, oy = (1f - vp.y - vp.height) * Screen.height;
                _win[s] = new Rect(ox + (vp.width * Screen.width - w) / 2f,
                                   oy + (vp.height * Screen.height - h) / 2f, w, h);
            }
        }

        /// <summary>
        /// Also forgets any held item, so a reopened window never starts in the middle of a move.
        /// </summary>
        public static void Close(int s) { Open[s] = false; _held[s] = null; }
        public static void CloseAll() { Close(0); Close(1); }

        /// Runs an inventory action with slot s entered as the local player, logging any failure.
        private static void Act(int s, System.Action a)
        {
            // Exit sits in finally, so the slot is left even when the invoked method throws.
            LocalPlayerManager.Enter(s);
            try { a(); }
            catch (System.Exception ex)
            {
                // Reflection wraps an exception thrown by the target in another exception, so the
                // inner message is logged when there is one.
                SplitScreenPlugin.Log.LogWarning("Backpack action failed: " + (ex.InnerException ?? ex).Message);
            }
            finally { LocalPlayerManager.Exit(); }
        }

        private static ItemDrop.ItemData Selected(int s, Inventory inv)
        {
            // Null for an empty cell, which every caller treats as nothing to act on.
            return inv.GetItemAt(_selX[s], _selY[s]);
        }

        private static void UseSel(int s)
        {
            var p = LocalPlayerManager.Players[s];
            if (p == null || _useItem == null) return;
            var inv = p.GetInventory();
            var it = Selected(s, inv);
            if (it == null) return;
            // Runs the game's UseItem on this player with its own inventory and the selected item,
            // inside Act.
            Act(s, () => _useItem.Invoke(p, new object[] { inv, it, true }));
        }

        private static void DropSel(int s)
        {
            var p = LocalPlayerManager.Players[s];
            if (p == null || _dropItem == null) return;
            var inv = p.GetInventory();
            var it = Selected(s, inv);
            if (it == null) return;
            // Dropping the held item also clears the hold, so a later place does not try to move
            // an item that is gone.
            if (_held[s] == it) _held[s] = null;
            // Drops the whole stack.
            Act(s, () => _dropItem.Invoke(p, new object[] { inv, it, it.m_stack }));
        }

        private static void PickPlace(int s)
        {
            var p = LocalPlayerManager.Players[s];
            if (p == null) return;
            var inv = p.GetInventory();
            if (_held[s] == null)
            {
                // The first press stores whatever is under the cursor. On an empty cell that is
                // null, so nothing ends up held.
                _held[s] = Selected(s, inv);
                return;
            }
            var it = _held[s];
            // The hold is cleared before the move, so a place that is skipped or fails still ends
            // the pick.
            _held[s] = null;
            // Skips the move when the held item has left the inventory since it was picked, for
            // example by being used or dropped.
            if (_moveTo == null || !inv.GetAllItems().Contains(it)) return;
            // The cursor is copied into locals so the lambda uses the cell as it is at this call.
            int x = _selX[s], y = _selY[s];
            // Moves the whole stack within the same inventory to cell (x, y).
            Act(s, () => _moveTo.Invoke(inv, new object[] { inv, it, it.m_stack, x, y }));
        }

        public static void UpdateInput()
        {
            for (int s = 0; s < 2; s++)
            {
                if (!Open[s]) continue;
                var p = LocalPlayerManager.Players[s];
                // The window closes by itself when its player is gone or dead.
                if (p == null || p.IsDead()) { Close(s); continue; }
                // A keyboard-and-mouse player is handled through mouse events in Window, not here.
                if (DeviceMap.IsKbm(s)) continue;  // keyboard: use mouse + Tab
                int pad = DeviceMap.PadIndex(s);
                if (pad < 0) continue;

                var inv = p.GetInventory();
                var snap = Pads.Cur(pad);

                // D-pad / left stick moves the cursor, autorepeating while held.
                int dx = snap.Has(Pads.RIGHT) || snap.LX > 0.5f ? 1 : snap.Has(Pads.LEFT) || snap.LX < -0.5f ? -1 : 0;
                // The D-pad or a stick past 0.5 gives the direction, and right wins over left.
                // Stick Y up is positive, but grid rows grow downward, so up maps to -1.
                int dy = snap.Has(Pads.DOWN) || snap.LY < -0.5f ? 1 : snap.Has(Pads.UP) || snap.LY > 0.5f ? -1 : 0;
                // Releasing resets the timer, so the next press moves at once.
                if (dx == 0 && dy == 0) { _navHeld[s] = false; _navNext[s] = 0f; }
                else if (Time.unscaledTime >= _navNext[s])
                {
                    _selX[s] = Mathf.Clamp(_selX[s] + dx, 0, inv.GetWidth() - 1);
                    _selY[s] = Mathf.Clamp(_selY[s] + dy, 0, inv.GetHeight() - 1);
                    // The first repeat waits 0.30 s and later ones 0.12 s. Holding right from
                    // column 0 moves at t = 0, 0.30, 0.42 and 0.54.
                    _navNext[s] = Time.unscaledTime + (_navHeld[s] ? 0.12f : 0.30f);
                    _navHeld[s] = true;
                }

                // Several buttons can act in one frame. B is checked last, so the other actions
                // still run before the window closes.
                if (Pads.Down(pad, Pads.A)) UseSel(s);
                if (Pads.Down(pad, Pads.X)) DropSel(s);
                if (Pads.Down(pad, Pads.RB) || Pads.Down(pad, Pads.LB)) PickPlace(s);
                if (Pads.Down(pad, Pads.B)) Close(s);
            }
        }

        /// <summary>
        /// Created on first use inside Window, because GUI.skin is only available during OnGUI.
        /// </summary>
        private static GUIStyle _small, _title;

        /// <summary>
        /// Tints the white texture through GUI.color, then restores the previous colour so later
        /// drawing is not tinted.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        public static void Draw()
        {
            if (!LocalPlayerManager.Joined) return;
            for (int s = 0; s < 2; s++)
            {
                if (!Open[s] || LocalPlayerManager.Players[s] == null) continue;
                // Copied so the lambda captures this iteration's slot, not the loop variable.
                int slot = s;
                // Adding the slot gives each window its own ID. The returned rect carries any
                // drag.
                _win[s] = GUI.Window(48210 + s, _win[s], id => Window(slot), "PLAYER " + (s + 1) + " - BACKPACK");
            }
        }

        private static void Window(int s)
        {
            var p = LocalPlayerManager.Players[s];
            if (p == null) return;
            var inv = p.GetInventory();
            float k = Scale;
            if (_small == null)
            {
                _small = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
                _title = new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.LowerRight };
            }
            // Font sizes are reset on every draw, so a change of screen height takes effect.
            _small.fontSize = Mathf.RoundToInt(14f * k);
            _title.fontSize = Mathf.RoundToInt(12f * k);

            bool mouse = DeviceMap.IsKbm(s);
            var ev = Event.current;
            // Grid pitch, top margin below the title bar, and left margin, all scaled by k.
            float cell = 64f * k, pad = 30f * k, left = 20f * k;
            for (int row = 0; row < inv.GetHeight(); row++)
            {
                for (int col = 0; col < inv.GetWidth(); col++)
                {
                    // Each cell is drawn 4*k smaller than the pitch, leaving a gap between cells.
                    var cellRect = new Rect(left + col * cell, pad + row * cell, cell - 4f * k, cell - 4f * k);
                    bool sel = col == _selX[s] && row == _selY[s];
                    Fill(cellRect, sel ? new Color(1f, 0.85f, 0.3f, 0.55f) : new Color(0f, 0f, 0f, 0.5f));
                    var it = inv.GetItemAt(col, row);
                    if (it != null)
                    {
                        var icon = it.GetIcon();
                        if (icon && icon.texture)
                        {
                            var tex = icon.texture; var tr = icon.textureRect;
                            // Icons are sprites in an atlas. The pixel textureRect is divided by
                            // the texture size to get 0..1 texture coordinates.
                            GUI.DrawTextureWithTexCoords(
                                new Rect(cellRect.x + 4f * k, cellRect.y + 4f * k, cellRect.width - 8f * k, cellRect.height - 8f * k),
                                tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
                        }
                        if (it.m_stack > 1)
                            GUI.Label(cellRect, it.m_stack.ToString(), _title);
                        // A blue strip along the bottom marks an equipped item.
                        if (it.m_equipped)
                            Fill(new Rect(cellRect.x, cellRect.yMax - 3f * k, cellRect.width, 3f * k), new Color(0.3f, 0.8f, 1f));
                        // An orange strip along the top marks the item picked for moving.
                        if (it == _held[s])
                            Fill(new Rect(cellRect.x, cellRect.y, cellRect.width, 3f * k), new Color(1f, 0.4f, 0.2f));
                    }
                    // A keyboard-and-mouse player picks cells with the mouse.
                    if (mouse && ev.type == EventType.MouseDown && cellRect.Contains(ev.mousePosition))
                    {
                        _selX[s] = col; _selY[s] = row;
                        if (ev.button == 0) PickPlace(s);
                        else if (ev.button == 1) UseSel(s);
                        ev.Use();
                    }
                }
            }

            // The info line starts just below the last grid row.
            float y = pad + inv.GetHeight() * cell + 6f * k;
            var cur = inv.GetItemAt(_selX[s], _selY[s]);
            string info = cur != null ? Localization.instance.Localize(cur.m_shared.m_name)
                          + (cur.m_stack > 1 ? "  x" + cur.m_stack : "") + (cur.m_equipped ? "  (equipped)" : "")
                          : "<color=#888888>empty</color>";
            GUI.Label(new Rect(left, y, _win[s].width - left * 2f, 26f * k), info, _small);
            string hint = mouse
                ? "Left-click: pick up / place    Right-click: use / equip    Tab: close"
                : "D-pad/stick: move    A: use / equip    RB: pick up / place    X: drop    B: close";
            GUI.Label(new Rect(left, y + 26f * k, _win[s].width - left * 2f, 44f * k), "<color=#BBBBBB>" + hint + "</color>", _small);
            if (mouse)
            {
                // The Drop button acts on the cell chosen by the last click.
                if (GUI.Button(new Rect(left, y + 72f * k, 120f * k, 30f * k), "Drop")) DropSel(s);
                if (GUI.Button(new Rect(left + 130f * k, y + 72f * k, 120f * k, 30f * k), "Close")) Close(s);
            }
            // Only the top 24*k pixels drag the window. The width of 10000 covers any window
            // width.
            GUI.DragWindow(new Rect(0, 0, 10000, 24f * k));
        }
    }
}
