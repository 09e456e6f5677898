/*
 * Draws a small IMGUI HUD for the second local player inside that player's viewport. It shows a
 * crosshair, health and stamina bars, the first inventory row as an eight-slot hotbar, the hover
 * text of what the player looks at, and a label. Drawing happens only on Repaint events, only
 * while the split layout is active and only when HudMirror is not.
 */
using UnityEngine;

namespace ValheimLocalCoop
{
    internal static class P2Hud
    {
        /// <summary>
        /// One style shared by every Text call, reset for each call.
        /// </summary>
        private static GUIStyle _label;

        private static void Fill(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Draws the text twice: a dark shadow offset by 1.5 px, then white on top.
        /// </summary>
        private static void Text(Rect r, string text, int size, TextAnchor anchor)
        {
            if (_label == null) _label = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
            _label.fontSize = size;
            _label.alignment = anchor;
            _label.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, _label);
            _label.normal.textColor = Color.white;
            GUI.Label(r, text, _label);
        }

        private static void Bar(Rect r, float frac, Color c, string text, float s)
        {
            Fill(r, new Color(0f, 0f, 0f, 0.6f));
            // The fill is inset by 2*s and its width uses the fraction clamped to 0..1. With s =
            // 1, width 280 and fraction 0.5, it is 276*0.5 = 138 wide.
            Fill(new Rect(r.x + 2f * s, r.y + 2f * s, (r.width - 4f * s) * Mathf.Clamp01(frac), r.height - 4f * s), c);
            if (!string.IsNullOrEmpty(text)) Text(r, text, Mathf.RoundToInt(13f * s), TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// May be null, in which case no hover prompt is drawn.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _getHover =
            Refl.Method(typeof(Player), "GetHoverObject", null);

        public static void Draw()
        {
            var p = LocalPlayerManager.Players[1];
            if (!LocalPlayerManager.Joined || p == null || !SplitLayout.Active || HudMirror.Active) return;
            // Drawing only on Repaint skips the layout and input passes, so each frame is drawn
            // once.
            if (Event.current.type != EventType.Repaint) return;

            var vp = SplitLayout.ViewportFor(1);
            float W = Screen.width, H = Screen.height;
            // Flips the bottom-left viewport rect to top-left GUI coordinates.
            var view = new Rect(vp.x * W, (1f - vp.y - vp.height) * H, vp.width * W, vp.height * H);
            // Scales from the viewport height, not the screen height, and never below 0.5. A
            // half-height viewport on a 1080 screen is 540 high, which gives 0.5.
            float s = Mathf.Max(0.5f, view.height / 1080f);

            // Makes the coordinates relative to the viewport and clips drawing to it, until
            // EndGroup.
            GUI.BeginGroup(view);
            var g = new Rect(0, 0, view.width, view.height);

            // crosshair
            var c = g.center;
            Fill(new Rect(c.x - 8f * s, c.y - 1f * s, 16f * s, 2f * s), new Color(1, 1, 1, 0.85f));
            Fill(new Rect(c.x - 1f * s, c.y - 8f * s, 2f * s, 16f * s), new Color(1, 1, 1, 0.85f));

            // health
            float hp = p.GetHealth(), maxHp = Mathf.Max(1f, p.GetMaxHealth());
            Bar(new Rect(20f * s, g.height - 64f * s, 280f * s, 22f * s), hp / maxHp, new Color(0.8f, 0.15f, 0.15f),
                Mathf.CeilToInt(hp) + " / " + Mathf.CeilToInt(maxHp), s);
            float st = p.GetStamina(), maxSt = Mathf.Max(1f, p.GetMaxStamina());
            Bar(new Rect(20f * s, g.height - 36f * s, 280f * s, 14f * s), st / maxSt, new Color(0.9f, 0.8f, 0.2f),
                null, s);

            // hotbar (own inventory, row 0)
            for (int i = 0; i < 8; i++)
                Fill(new Rect(20f * s + i * 54 * s, 20f * s, 50f * s, 50f * s), new Color(0f, 0f, 0f, 0.45f));
            var inv = p.GetInventory();
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                {
                    // Only items in row 0, columns 0 to 7, are drawn, matching the eight boxes at
                    // a 54*s pitch.
                    if (it.m_gridPos.y != 0) continue;
                    int slot = it.m_gridPos.x;
                    if (slot < 0 || slot > 7) continue;
                    var r = new Rect(20f * s + slot * 54 * s, 20f * s, 50f * s, 50f * s);
                    var icon = it.GetIcon();
                    if (icon && icon.texture)
                    {
                        var tex = icon.texture; var tr = icon.textureRect;
                        GUI.DrawTextureWithTexCoords(r, tex, new Rect(tr.x / tex.width, tr.y / tex.height,
                            tr.width / tex.width, tr.height / tex.height));
                    }
                    if (it.m_stack > 1) Text(r, it.m_stack.ToString(), Mathf.RoundToInt(12f * s), TextAnchor.LowerRight);
                    if (it.m_equipped)
                    {
                        // Gold lines at the top and bottom mark an equipped item.
                        Fill(new Rect(r.x, r.y, r.width, 2f * s), new Color(1f, 0.85f, 0.3f));
                        Fill(new Rect(r.x, r.yMax - 2f * s, r.width, 2f * s), new Color(1f, 0.85f, 0.3f));
                    }
                }

            // hover prompt
            string hover = null;
            // Errors from reflection or hover text are swallowed, and that frame shows no prompt.
            try
            {
                if (_getHover != null)
                {
                    var go = _getHover.Invoke(p, null) as GameObject;
                    if (go != null)
                    {
                        // Finds a Hoverable on the object or on any of its parents.
                        Hoverable h = go.GetComponentInParent<Hoverable>();
                        if (h != null) hover = h.GetHoverText();
                    }
                }
            }
            catch { hover = null; }
            if (!string.IsNullOrEmpty(hover))
                Text(new Rect(0, g.height - 190f * s, g.width, 70f * s),
                     Localization.instance.Localize(hover), Mathf.RoundToInt(18f * s), TextAnchor.LowerCenter);

            // label
            Text(new Rect(g.width - 220f * s, 12f * s, 200f * s, 24f * s), "PLAYER 2",
                 Mathf.RoundToInt(14f * s), TextAnchor.MiddleRight);

            GUI.EndGroup();
        }
    }
}
