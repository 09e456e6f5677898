/*
 * Builds the split-screen menus on one lazily created overlay canvas. VUi makes that canvas and
 * builds panels, text, buttons and sliders in VTheme's harvested look; where no sprite was
 * harvested, it uses flat fallback colors. VDrag moves a panel when its title bar is dragged with
 * the pointer. VMenu wraps one panel with pad navigation: each call to HandleInput reads the
 * controller for its Slot through UiInput, moves Focus through Items as a list or a grid, runs row
 * and menu callbacks, and redraws one focus halo. Rows must be added in display order, and any
 * callback may destroy the menu partway through.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimLocalCoop
{
    /// <summary>UI helpers: a ScreenSpace-Overlay Canvas on the split-screen UI layer, panels in the game's style with
    /// pointer-draggable title bars, and primitive widgets (text, buttons, sliders).</summary>
    static class VUi
    {
        /// <summary>
        /// Created by the first Ensure call and reused after that; MakePanel parents every panel
        /// directly to it.
        /// </summary>
        private static Canvas _canvas;
        /// <summary>
        /// Reading Root builds the canvas if it does not exist yet, so callers need not call Ensure
        /// first.
        /// </summary>
        public static Transform Root { get { Ensure(); return _canvas.transform; } }

        public static void Ensure()
        {
            // A destroyed canvas compares equal to null under Unity's object rules, so Ensure
            // would rebuild it.
            if (_canvas != null) return;
            // Harvest runs before any widget exists, so the theme fields that the helpers read are
            // already filled; repeated calls do nothing.
            VTheme.Harvest();
            var go = new GameObject("SplitScreen_Menus", typeof(RectTransform));
            go.layer = SplitLayout.UiLayer;
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 700 draws this canvas above any overlay canvas that has a lower order.
            _canvas.sortingOrder = 700;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With the match value at 1, only screen height drives scaling: at 2160 pixels tall
            // the scale factor is 2, so the 66-unit title bar is 132 screen pixels.
            scaler.matchWidthOrHeight = 1f;
            // The raycaster lets pointer events reach raycast-target images, which dragging,
            // buttons and sliders all depend on.
            go.AddComponent<GraphicRaycaster>();
        }

        public static RectTransform Node(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = SplitLayout.UiLayer;
            var rt = go.GetComponent<RectTransform>();
            // Passing false keeps the node's local layout values instead of converting them to
            // keep its world position.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Top-left anchored placement at canvas-pixel offsets (y grows downward, like pixel coordinates).</summary>
        public static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Y is negated because the anchor is the parent's top edge: Place(rt, 100, 40, 200,
            // 30) puts the top-left corner 100 units right of and 40 units below the parent's
            // top-left.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static void Stretch(RectTransform rt, float pad)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Insets the node by pad on every side: a pad of 6 inside a 400x66 parent gives
            // 388x54.
            rt.offsetMin = new Vector2(pad, pad); rt.offsetMax = new Vector2(-pad, -pad);
        }

        /// <summary>
        /// Uses the themed sprite, type and tint when a sprite exists, otherwise a flat fallback
        /// color. Raycasting starts off so decorative images don't catch clicks; callers turn it on
        /// for interactive parts.
        /// </summary>
        public static Image Img(RectTransform rt, Sprite sp, Image.Type type, Color c, float ppu, Color fallback)
        {
            var im = rt.gameObject.AddComponent<Image>();
            if (sp != null)
            {
                im.sprite = sp; im.type = type; im.color = c;
                // A zero or negative multiplier is skipped, which leaves the image at Unity's
                // default of 1.
                if (ppu > 0f) im.pixelsPerUnitMultiplier = ppu; // match the game's sprite scale
            }
            else im.color = fallback;
            im.raycastTarget = false;
            return im;
        }

        public static TextMeshProUGUI MakeText(Transform parent, string s, float size, bool title = false, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            var node = VUi.Node("Text", parent);
            var t = node.gameObject.AddComponent<TextMeshProUGUI>();
            // Titles take the title font, material and color, and body text takes the regular
            // ones; a null font or material leaves TextMeshPro's default in place.
            var f = title ? VTheme.TitleFont : VTheme.Font;
            if (f != null) t.font = f;
            var fm = title ? VTheme.TitleMat : VTheme.FontMat;
            if (fm != null) t.fontSharedMaterial = fm;
            t.fontSize = size;
            t.color = title ? VTheme.TitleColor : VTheme.TextColor;
            t.alignment = align;
            t.richText = true;
            t.raycastTarget = false;
            t.text = s;
            return t;
        }

        /// <summary>Centered panel with a drag handle across its top (pointer-drag — works at 1080p and 4K alike).</summary>
        public static RectTransform MakePanel(string name, Vector2 size, string title, out RectTransform content)
        {
            // Ensure has to run here because the panel is parented to _canvas directly, not
            // through Root.
            Ensure();
            var panel = Node(name, _canvas.transform);
            // Center anchors and pivot start the panel in the middle of the screen;
            // VMenu.PlaceInHalf can re-anchor it later.
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = size;
            var bg = Img(panel, VTheme.PanelSprite, VTheme.PanelType, VTheme.PanelColor, VTheme.PanelPpu, VTheme.FallbackPanel);
            // The background takes raycasts, so clicks on empty panel area stop at the panel.
            bg.raycastTarget = true;

            var bar = Node("TitleBar", panel);
            bar.anchorMin = new Vector2(0f, 1f); bar.anchorMax = Vector2.one; bar.pivot = new Vector2(0.5f, 1f);
            // Stretched across the top edge with its pivot at the top, the bar spans the full
            // panel width and is 66 units tall.
            bar.anchoredPosition = Vector2.zero; bar.sizeDelta = new Vector2(0f, 66f);
            var barImg = bar.gameObject.AddComponent<Image>();
            // The bar is fully transparent but still a raycast target, so it receives drag events
            // without drawing anything.
            barImg.color = new Color(0f, 0f, 0f, 0f);
            barImg.raycastTarget = true;
            bar.gameObject.AddComponent<VDrag>().Target = panel;
            var titleText = MakeText(bar, title, 34f, true, TextAlignmentOptions.Center);
            VUi.Stretch(titleText.rectTransform, 6f);

            content = Node("Content", panel);
            content.anchorMin = Vector2.zero; content.anchorMax = Vector2.one;
            // The top inset of 72 clears the 66-unit title bar with a small gap: an 800x600 panel
            // leaves a content area of 744x504.
            content.offsetMin = new Vector2(28f, 24f); content.offsetMax = new Vector2(-28f, -72f);
            return panel;
        }

        public static Button MakeButton(Transform parent, string label, float size, System.Action onClick, out TextMeshProUGUI text)
        {
            var node = VUi.Node("Button", parent);
            var img = Img(node, VTheme.ButtonSprite, VTheme.ButtonType, VTheme.ButtonColor, VTheme.ButtonPpu, VTheme.FallbackButton);
            img.raycastTarget = true;
            var b = node.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            // The game's transition, colors and sprite states are copied only when its sprite is
            // used, so a flat fallback button keeps Unity's default tint.
            if (VTheme.ButtonSprite != null)
            {
                b.transition = VTheme.ButtonTransition;   // the game's own button response
                b.colors = VTheme.ButtonColors;
                b.spriteState = VTheme.ButtonStates;
            }
            // No navigation means Unity's event system never moves selection between these
            // buttons; VMenu tracks focus itself.
            b.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            // A null onClick leaves the button with no listener, so clicking it does nothing.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            text = MakeText(node, label, size, false, TextAlignmentOptions.Center);
            VUi.Stretch(text.rectTransform, 4f);
            return b;
        }

        /// <summary>Draggable slider (Unity stock UI Slider). Edit the track with a press/drag anywhere across its width.</summary>
        public static Slider MakeSlider(Transform parent, System.Action<float> onChange)
        {
            var root = Node("Slider", parent);
            var rootImg = root.gameObject.AddComponent<Image>();
            rootImg.color = new Color(0f, 0f, 0f, 0f);
            // A transparent root image that is still a raycast target makes the whole slider
            // rectangle respond to the pointer, not just the thin track.
            rootImg.raycastTarget = true;

            // Track: the game's slot/well sprite when Harvest found one, plain dark bar otherwise
            var track = Node("Track", root);
            track.anchorMin = new Vector2(0f, 0.5f); track.anchorMax = new Vector2(1f, 0.5f);
            // Horizontal stretch anchors with a zero width delta make the track full width, 14
            // units tall and vertically centered.
            track.sizeDelta = new Vector2(0f, 14f);
            Img(track, VTheme.SlotSprite, VTheme.SlotType, VTheme.SlotColor, VTheme.SlotPpu, VTheme.FallbackSlot);

            var fillArea = Node("FillArea", root);
            fillArea.anchorMin = new Vector2(0f, 0.5f); fillArea.anchorMax = new Vector2(1f, 0.5f);
            // With the default center pivot, a width delta of -16 pulls the fill area in 8 units
            // on each side.
            fillArea.sizeDelta = new Vector2(-16f, 8f);
            var fill = Node("Fill", fillArea);
            // The Slider moves this anchorMax x to the current value, so at 0.25 the fill covers a
            // quarter of the fill area.
            fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(0f, 1f);
            fill.sizeDelta = Vector2.zero;
            var fillImg = fill.gameObject.AddComponent<Image>();
            fillImg.color = new Color(1f, 0.78f, 0.35f, 0.9f);
            fillImg.raycastTarget = false;

            var handleArea = Node("HandleArea", root);
            VUi.Stretch(handleArea, 0f);
            // Insetting the handle area by 10, half the handle's 20-unit width, keeps the centered
            // handle inside the root at both 0 and 1.
            handleArea.offsetMin = new Vector2(10f, 0f); handleArea.offsetMax = new Vector2(-10f, 0f);
            var handle = Node("Handle", handleArea);
            handle.anchorMin = new Vector2(0f, 0f); handle.anchorMax = new Vector2(0f, 1f);
            handle.sizeDelta = new Vector2(20f, 0f);
            var handleImg = Img(handle, VTheme.ButtonSprite, VTheme.ButtonType, VTheme.ButtonColor, VTheme.ButtonPpu, VTheme.FallbackButton);
            handleImg.raycastTarget = true;

            var s = root.gameObject.AddComponent<Slider>();
            s.fillRect = fill;
            s.handleRect = handle;
            s.targetGraphic = handleImg;
            s.direction = Slider.Direction.LeftToRight;
            // With a 0 to 1 range from left to right, the value is the fraction of the way across
            // the track.
            s.minValue = 0f; s.maxValue = 1f;
            s.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            // The callback fires on every change, while dragging and when code sets the value.
            if (onChange != null) s.onValueChanged.AddListener(v => onChange(v));
            return s;
        }
    }

    /// <summary>Drags its target panel while the pointer drags the bar.</summary>
    internal class VDrag : MonoBehaviour, IDragHandler
    {
        public RectTransform Target;
        public void OnDrag(PointerEventData e)
        {
            // A bar with no target ignores drags.
            if (Target == null) return;
            var canvas = Target.GetComponentInParent<Canvas>();
            // The pointer delta is in screen pixels and anchoredPosition is in canvas units, so
            // the delta is divided by the scale factor: at scale 2, a 40-pixel drag moves the
            // panel 20 units, which keeps it under the pointer. The 0.0001 floor prevents division
            // by zero.
            float scale = canvas != null ? Mathf.Max(0.0001f, canvas.scaleFactor) : 1f;
            Target.anchoredPosition += e.delta / scale;
        }
    }

    /// <summary>One navigable menu row: its RectTransform + what A / left / right do while focused.</summary>
    internal class VItem
    {
        /// <summary>
        /// A null Row, or a row that is inactive in the hierarchy, is skipped by VMenu unless
        /// AllUsable is set.
        /// </summary>
        public RectTransform Row;
        public System.Action Activate;   // A
        public System.Action<int> Adjust; // -1/+1
        public int GridY;                 // line index for grid navigation
    }

    /// <summary>A menu panel with pad navigation, either as a list or as a grid. Rows are added in display order;
    /// focus wrap skips hidden rows unless AllUsable is set.</summary>
    internal class VMenu
    {
        /// <summary>
        /// Selects which split-screen slot's controller HandleInput reads through UiInput.
        /// </summary>
        public int Slot;
        public RectTransform Panel;
        public readonly List<VItem> Items = new List<VItem>();
        /// <summary>
        /// An index into Items that may point at an unusable or out-of-range row; Cur returns null
        /// when it is out of range.
        /// </summary>
        public int Focus;
        public bool GridNav;
        public bool AllUsable;
        public bool OkActivates = true;
        public System.Action OnBack, OnStart, OnX;
        public System.Action OnOk;
        public System.Action OnFocusChanged;
        /// <summary>
        /// Created on the first UpdateFrame and then moved from row to row.
        /// </summary>
        private Image _frame;
        /// <summary>
        /// Passed by ref to UiInput.Read on every call, so whatever it stores there carries over
        /// between frames; VMenu never reads these itself.
        /// </summary>
        private float _navNext;
        private bool _navHeld;

        /// <summary>
        /// Uses activeSelf, so a panel under an inactive parent still counts as visible.
        /// </summary>
        public bool Visible { get { return Panel != null && Panel.gameObject.activeSelf; } }
        public VItem Cur { get { return Focus >= 0 && Focus < Items.Count ? Items[Focus] : null; } }

        public void Show(bool on) { if (Panel != null) Panel.gameObject.SetActive(on); }

        public void Destroy()
        {
            // Clearing Panel is the signal HandleInput checks after each callback, so it stops
            // before touching a destroyed menu.
            VMenus.Remove(this);
            if (Panel != null) Object.Destroy(Panel.gameObject);
            Panel = null; Items.Clear();
        }

        /// <summary>Anchor the panel into a split screen half (center anchored there, panel centered in that half).</summary>
        public void PlaceInHalf(int slot)
        {
            if (Panel == null) return;
            var half = SplitLayout.HalfFor(slot);
            // anchors are fractions, so the panel centers inside that half at any resolution
            Panel.anchorMin = Panel.anchorMax = half.center;
            Panel.pivot = new Vector2(0.5f, 0.5f);
            // Zeroing the offset also discards any position left over from an earlier VDrag move.
            Panel.anchoredPosition = Vector2.zero;
        }

        private bool Usable(int i)
        {
            if (i < 0 || i >= Items.Count) return false;
            var it = Items[i];
            return it != null && it.Row != null && (AllUsable || it.Row.gameObject.activeInHierarchy);
        }

        public void MoveFocus(int dir)
        {
            if (Items.Count == 0) return;
            int f = Focus;
            for (int n = 0; n < Items.Count; n++)
            {
                // Steps with wraparound; adding Count keeps the index non-negative for -1. With 4
                // items, +1 from 3 gives 0, and -1 from 0 gives 3. If no row is usable, 4 steps
                // bring focus back to its start.
                f = (f + dir + Items.Count) % Items.Count;
                if (Usable(f)) break;
            }
            Focus = f;
            // Fires even when focus ends where it started.
            if (OnFocusChanged != null) OnFocusChanged();
        }

        private static float CenterX(VItem it)
        {
            // Gives the true center only for rows with a left pivot, as Place sets. Rows compared
            // in a grid need the same anchors and pivot for the distances to mean anything.
            return it.Row.anchoredPosition.x + it.Row.sizeDelta.x * 0.5f;
        }

        /// <summary>Grid navigation: up/down picks the horizontally nearest row on the neighbouring line,
        /// left/right cycles through the current line ordered by x.</summary>
        private void MoveGrid(int dx, int dy)
        {
            var cur = Cur;
            // With no valid current row, focus resets to 0 and this press is used up.
            if (cur == null) { Focus = 0; return; }
            if (dy != 0)
            {
                int targetY = cur.GridY + dy;
                int best = -1;
                float bestDist = float.MaxValue;
                float x = CenterX(cur);
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].GridY != targetY) continue;
                    float dist = Mathf.Abs(CenterX(Items[i]) - x);
                    // A strict less-than keeps the earlier index on ties. Example: current center
                    // 150, next-line centers 60 and 220 give distances 90 and 70, so 220 wins.
                    // With no row on that line, focus stays.
                    if (dist < bestDist) { bestDist = dist; best = i; }
                }
                if (best >= 0) Focus = best;
            }
            if (dx != 0)
            {
                var line = new List<int>();
                for (int i = 0; i < Items.Count; i++) if (Items[i].GridY == cur.GridY) line.Add(i);
                // Sorting by center makes left and right follow screen order whatever the
                // insertion order. Example: centers 50, 150 and 250 with focus on 250; right wraps
                // to 50.
                line.Sort((a, b) => CenterX(Items[a]).CompareTo(CenterX(Items[b])));
                int pos = line.IndexOf(Focus);
                if (pos >= 0 && line.Count > 0) Focus = line[(pos + dx + line.Count) % line.Count];
            }
        }

        /// <summary>Read the shared controller and act. No-op while hidden.</summary>
        public void HandleInput()
        {
            if (!Visible) return;
            bool up, down, left, right, ok, back, start, x;
            UiInput.Read(Slot, ref _navNext, ref _navHeld, out up, out down, out left, out right, out ok, out back, out start, out x);
            // Before any input acts, focus on a hidden or removed row is moved forward in list
            // order to the next usable row.
            if (Items.Count > 0 && !Usable(Focus)) MoveFocus(1);
            if (GridNav)
            {
                // The four directions are checked independently, so a diagonal can change both
                // line and column in one frame.
                if (up) MoveGrid(0, -1);
                if (down) MoveGrid(0, 1);
                if (left) MoveGrid(-1, 0);
                if (right) MoveGrid(1, 0);
            }
            else
            {
                if (up) MoveFocus(-1);
                if (down) MoveFocus(1);
                var cur = Cur;
                // In list mode, left and right change the focused row's value instead of moving
                // focus; rows without Adjust ignore them.
                if (cur != null && cur.Adjust != null) { if (left) cur.Adjust(-1); if (right) cur.Adjust(1); }
            }
            // OkActivates=false: A goes to OnOk instead of the focused row
            if (ok)
            {
                // With OkActivates false but no OnOk set, A falls through and still runs the
                // focused row's Activate.
                if (!OkActivates && OnOk != null) OnOk();
                else { var it = Cur; if (it != null && it.Activate != null) it.Activate(); }
            }
            // handlers can close the panel (back/start), which destroys it — bail before touching any controls
            if (Panel == null) return;
            // Back, start and X run in that order; if one of them closes the menu, the later
            // presses in the same frame are dropped.
            if (back && OnBack != null) OnBack();
            if (Panel == null) return;
            if (start && OnStart != null) OnStart();
            if (Panel == null) return;
            if (x && OnX != null) OnX();
            if (Panel == null) return;
            UpdateFrame();
        }

        /// <summary>Focus indicator: one shared soft gold halo image, reparented onto the focused row and padded out
        /// past its edges.</summary>
        public void UpdateFrame()
        {
            var cur = Cur;
            if (_frame == null)
            {
                var fnode = VUi.Node("Focus", Panel);
                // The halo is translucent gold over the button sprite, or flat gold when no sprite
                // was harvested; it is made once per menu under Panel.
                _frame = VUi.Img(fnode, VTheme.ButtonSprite, VTheme.ButtonType, new Color(1f, 0.82f, 0.4f, 0.35f), VTheme.ButtonPpu, new Color(1f, 0.82f, 0.4f, 0.25f));
            }
            // Hidden while nothing visible is focused; it stays parented to its last row
            // meanwhile.
            if (cur == null || cur.Row == null || !cur.Row.gameObject.activeInHierarchy) { _frame.gameObject.SetActive(false); return; }
            _frame.gameObject.SetActive(true);
            var rt = _frame.rectTransform;
            // Reparenting with false keeps local values, which the next lines reset to stretch
            // over the new row.
            if (rt.parent != cur.Row) rt.SetParent(cur.Row, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-5f, -5f); rt.offsetMax = new Vector2(5f, 5f); // bleed past the row edges
            // As the last sibling, the halo draws over the row's own children, such as its label.
            rt.SetAsLastSibling();
        }
    }
}
