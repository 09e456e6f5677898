/*
 * Copies the look of the game's inventory panel into static fields that VUi reads: a panel
 * background, a button sprite with its tint settings, body and title fonts with their materials,
 * and a slot sprite for slider tracks. VUi.Ensure calls Harvest before building the canvas.
 * Harvest reads InventoryGui fields through Refl and scans the panel's Image, Button and TMP_Text
 * children when a named field yields nothing. Anything still unfound keeps its initial value or
 * borrows another field's value afterwards, and VUi draws flat colors wherever a sprite stays
 * null.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimLocalCoop
{
    /// <summary>Borrows Valheim's own UI — panel background, button sprite + material, and font — from the game's
    /// inventory panel (harvested once per session). Text components use the game's fontSharedMaterial as well as its
    /// font asset.</summary>
    internal static class VTheme
    {
        /// <summary>
        /// Set before the scan, so a harvest is never retried. If no InventoryGui is available at
        /// that moment, every sprite stays null for the session.
        /// </summary>
        public static bool Harvested;
        public static Sprite PanelSprite;
        public static Image.Type PanelType = Image.Type.Sliced;
        public static Color PanelColor = Color.white;
        /// <summary>
        /// A pixels-per-unit multiplier of 1 is Unity's neutral scale, used whenever nothing was
        /// read.
        /// </summary>
        public static float PanelPpu = 1f;
        public static Sprite ButtonSprite;
        public static Image.Type ButtonType = Image.Type.Sliced;
        public static Color ButtonColor = Color.white;
        public static float ButtonPpu = 1f;
        public static Sprite SlotSprite;            // the game's own slot/well visual (slider track)
        public static Image.Type SlotType = Image.Type.Sliced;
        public static Color SlotColor = Color.white;
        public static float SlotPpu = 1f;
        public static ColorBlock ButtonColors = ColorBlock.defaultColorBlock;
        public static Selectable.Transition ButtonTransition = Selectable.Transition.ColorTint;
        public static SpriteState ButtonStates;
        public static TMP_FontAsset Font;
        public static TMP_FontAsset TitleFont;
        public static Material FontMat;
        public static Material TitleMat;
        public static Color TextColor = new Color(0.96f, 0.9f, 0.78f);
        public static Color TitleColor = new Color(1f, 0.72f, 0.32f);

        /// <summary>
        /// Used by VUi.Img whenever the matching sprite is null.
        /// </summary>
        public static readonly Color FallbackPanel = new Color(0.20f, 0.14f, 0.09f, 0.97f);
        public static readonly Color FallbackButton = new Color(0.36f, 0.26f, 0.17f, 1f);
        public static readonly Color FallbackSlot = new Color(0f, 0f, 0f, 0.45f);

        private static Image ImageOf(InventoryGui gui, string field)
        {
            // Accepts a field holding either a component or a GameObject and returns the Image on
            // that object. A missing field, a null or other-typed value, or an object with no
            // Image gives null.
            var f = Refl.Field(typeof(InventoryGui), field);
            if (f == null) return null;
            var o = f.GetValue(gui);
            Component c = o as Component;
            if (c == null && o is GameObject) c = ((GameObject)o).transform;
            return c != null ? c.GetComponent<Image>() : null;
        }

        public static void Harvest()
        {
            if (Harvested) return;
            Harvested = true;
            try
            {
                // Prefers InvClone.Gui1 when it is set, otherwise the game's singleton.
                var gui = InvClone.Gui1 != null ? InvClone.Gui1 : InventoryGui.instance;
                if (gui != null)
                {
                    // The first candidate whose Image has a sprite supplies the panel look, so
                    // this order decides which panel wins.
                    string[] candidates = { "m_crafting", "m_player", "m_container" };
                    foreach (string f in candidates)
                    {
                        var im = ImageOf(gui, f);
                        if (im != null && im.sprite != null)
                        {
                            PanelSprite = im.sprite; PanelType = im.type; PanelColor = im.color; PanelPpu = im.pixelsPerUnitMultiplier;
                            break;
                        }
                    }
                    // field names move between Valheim versions — scan every Image in the panel, biggest Sliced one wins
                    if (PanelSprite == null)
                    {
                        Image pick = null;
                        float best = 0f;
                        foreach (var im in gui.GetComponentsInChildren<Image>(true))
                        {
                            if (im.sprite == null || im.type != Image.Type.Sliced) continue;
                            var r = im.rectTransform.rect;
                            // The scan includes inactive children and compares local rect areas:
                            // 600x800 (480000) beats 700x500 (350000). Equal areas keep the first
                            // one found.
                            if (r.width * r.height > best) { best = r.width * r.height; pick = im; }
                        }
                        if (pick != null) { PanelSprite = pick.sprite; PanelType = pick.type; PanelColor = pick.color; PanelPpu = pick.pixelsPerUnitMultiplier; }
                    }

                    // Button look: the crafting button preferred, then any button with a sprite,
                    // + its whole ColorBlock so tints/fades feel identical.
                    Button btn = null;
                    var craftAction = Refl.Field(typeof(InventoryGui), "m_craftButton");
                    // The cast yields null if the field holds something other than a Button, which
                    // sends control on to the scan.
                    if (craftAction != null) btn = craftAction.GetValue(gui) as Button;
                    if (btn == null) btn = gui.GetComponentsInChildren<Button>(true)
                        .FirstOrDefault(b => b.image != null && b.image.sprite != null);
                    if (btn != null)
                    {
                        // A button without a sprite still supplies its colors, sprite states,
                        // transition and label font.
                        if (btn.image != null && btn.image.sprite != null)
                        {
                            ButtonSprite = btn.image.sprite; ButtonType = btn.image.type; ButtonColor = btn.image.color;
                            ButtonPpu = btn.image.pixelsPerUnitMultiplier;
                        }
                        ButtonColors = btn.colors;
                        ButtonStates = btn.spriteState;
                        ButtonTransition = btn.transition;
                        var bt = btn.GetComponentInChildren<TMP_Text>(true);
                        if (bt != null && bt.font != null) { Font = bt.font; FontMat = bt.fontSharedMaterial; }
                    }

                    // Title look: the panel's biggest text — its font + material + color
                    TMP_Text title = null;
                    foreach (var t in gui.GetComponentsInChildren<TMP_Text>(true))
                        if (t != null && t.font != null && (title == null || t.fontSize > title.fontSize)) title = t;
                    if (title != null) { TitleFont = title.font; TitleMat = title.fontSharedMaterial; TitleColor = title.color; }

                    // body text: any OTHER TMP text in the panel, else ours stays the fallback
                    if (Font == null)
                    {
                        // Skips only the title component itself, so body text may still share the
                        // title's font.
                        var t2 = gui.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t != null && t.font != null && t != title);
                        if (t2 != null) { Font = t2.font; FontMat = t2.fontSharedMaterial; }
                    }
                    // the game's slot/well visual from the player grid's element prefab
                    var playerGridField = Refl.Field(typeof(InventoryGui), "m_playerGrid");
                    var grid = playerGridField != null ? playerGridField.GetValue(gui) as Component : null;
                    if (grid != null)
                    {
                        // InventoryGrid's prefab field is private — read it by name
                        var epf = Refl.Field(grid.GetType(), "m_elementPrefab");
                        var prefab = epf != null ? epf.GetValue(grid) as GameObject : null;
                        var sImg = prefab != null ? prefab.GetComponent<Image>() : null;
                        // Copied only when the prefab's image has a sprite; otherwise the slot
                        // falls back below.
                        if (sImg != null && sImg.sprite != null) { SlotSprite = sImg.sprite; SlotType = sImg.type; SlotColor = sImg.color; SlotPpu = sImg.pixelsPerUnitMultiplier; }
                    }
                }
            }
            catch (Exception e)
            {
                // Sprites and fonts captured before the exception are kept, and the fallbacks
                // below still run.
                SplitScreenPlugin.Log.LogWarning("Reading Valheim's UI style failed (plain style used): " + e.Message);
            }
            // Any exception while reading the TMP default is ignored, leaving the next fallback to
            // try.
            try { if (Font == null) Font = TMP_Settings.defaultFontAsset; } catch { }
            // Last resort: any TMP font asset in memory; if none is loaded, Font stays null and
            // text uses TextMeshPro's default.
            if (Font == null) Font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
            // title font: fall back to the UI font
            if (TitleFont == null) { TitleFont = Font; TitleMat = FontMat; }
            // The slider track borrows the button sprite; if that is null too, VUi draws
            // FallbackSlot.
            if (SlotSprite == null) { SlotSprite = ButtonSprite; SlotType = ButtonType; SlotColor = ButtonColor; SlotPpu = ButtonPpu; }
            SplitScreenPlugin.Log.LogInfo("UI style: panel=" + (PanelSprite != null ? PanelSprite.name : "plain") + " button=" + (ButtonSprite != null ? ButtonSprite.name : "plain") + " font=" + (Font != null ? Font.name : "none") + " title=" + (TitleFont != null ? TitleFont.name : "none"));
        }
    }
}
