/*
 * Builds and refreshes the two on-screen parts of device setup: a panel shown while DevicePicker
 * is active, and a top-centre banner shown for a time after P2 joins. Each is created lazily
 * through VUi on first need and afterwards only switched active or inactive, so its objects
 * persist between sessions. Update runs the refresh, rewriting texts from DevicePicker.Picked,
 * Pads, MouseUse, DeviceMap and CharacterSlot. PointerFlag on the mouse-mode button publishes
 * hover state for DevicePicker.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimLocalCoop
{
    internal static class SetupUi
    {
        // Setup panel and join banner. Text stays ASCII (Valheim font quirks).
        private static RectTransform _setup, _banner;
        private static TextMeshProUGUI _row1, _row2, _detected, _bannerText, _toggleText;
        /// <summary>
        /// Deadline in unscaled time; the banner shows only while LocalPlayerManager.Joined and
        /// Time.unscaledTime is below it, so setting it to now plus 5 shows it for 5 seconds.
        /// </summary>
        public static float BannerUntil;
        // Hover flag for the mouse-mode toggle, read by DevicePicker.Poll so a click on it does not
        // claim the KBM slot.
        public static bool PointerOnToggle;
        internal class PointerFlag : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public void OnPointerEnter(PointerEventData e) { PointerOnToggle = true; }
            public void OnPointerExit(PointerEventData e) { PointerOnToggle = false; }
            /// <summary>
            /// Clears the flag when the button is disabled, so a hover left set on a hidden button
            /// cannot keep later mouse clicks from claiming KBM.
            /// </summary>
            private void OnDisable() { PointerOnToggle = false; }
        }

        private static void BuildSetup()
        {
            VUi.Ensure();
            RectTransform panel;
            _setup = VUi.MakePanel("SplitScreen_Setup", new Vector2(920f, 470f), "SPLIT-SCREEN SETUP", out panel);

            TextMeshProUGUI instr = VUi.MakeText(panel,
                "Each player: press any key or button on the device you want to use.",
                24f, false, TextAlignmentOptions.Center);
            VUi.Place(instr.rectTransform, 0f, 0f, 864f, 44f);

            _row1 = VUi.MakeText(panel, "", 26f, false, TextAlignmentOptions.MidlineLeft);
            VUi.Place(_row1.rectTransform, 40f, 64f, 800f, 46f);
            _row2 = VUi.MakeText(panel, "", 26f, false, TextAlignmentOptions.MidlineLeft);
            VUi.Place(_row2.rectTransform, 40f, 116f, 800f, 46f);

            _detected = VUi.MakeText(panel, "", 19f, false, TextAlignmentOptions.Center);
            VUi.Place(_detected.rectTransform, 0f, 184f, 864f, 60f);

            // Created with empty text because Update fills it from MouseUse.Label every frame
            // while the panel is up.
            Button modeBtn = VUi.MakeButton(panel, "", 22f, () => MouseUse.Toggle(), out _toggleText);
            VUi.Place((RectTransform)modeBtn.transform, 232f, 256f, 400f, 50f);
            // Pointer hover state, read by DevicePicker.Poll.
            modeBtn.gameObject.AddComponent<PointerFlag>();

            TextMeshProUGUI cancel = VUi.MakeText(panel, "<color=#999999>F10 to cancel</color>",
                19f, false, TextAlignmentOptions.Center);
            VUi.Place(cancel.rectTransform, 0f, 326f, 864f, 30f);
        }

        private static void BuildBanner()
        {
            VUi.Ensure();
            _banner = VUi.Node("SplitScreen_Banner", VUi.Root);
            // Anchored and pivoted at the top centre of the root, then moved 16 units down, so the
            // 1000 by 66 banner hangs just below the top edge.
            _banner.anchorMin = _banner.anchorMax = new Vector2(0.5f, 1f);
            _banner.pivot = new Vector2(0.5f, 1f);
            _banner.anchoredPosition = new Vector2(0f, -16f);
            _banner.sizeDelta = new Vector2(1000f, 66f);
            VUi.Img(_banner, VTheme.PanelSprite, VTheme.PanelType, VTheme.PanelColor,
                VTheme.PanelPpu, VTheme.FallbackPanel);
            _bannerText = VUi.MakeText(_banner, "", 26f, true, TextAlignmentOptions.Center);
            VUi.Stretch(_bannerText.rectTransform, 8f);
        }

        // Update state from the modules.
        public static void Update()
        {
            if (DevicePicker.Active)
            {
                if (_setup == null) BuildSetup();
                if (!_setup.gameObject.activeSelf) _setup.gameObject.SetActive(true);
                // Row s shows the picked name in green, the amber prompt if it is the next slot to
                // fill, or a grey dash; with one pick, row 1 holds that device and row 2 the
                // prompt.
                for (int s = 0; s < 2; s++)
                {
                    string v;
                    if (s < DevicePicker.Picked.Count)
                        v = "<color=#7CFC7C>" + DevicePicker.Picked[s].Name + "</color>";
                    else if (s == DevicePicker.Picked.Count)
                        v = "<color=#FFD966>press a key or button ...</color>";
                    else
                        v = "<color=#888888>-</color>";
                    (s == 0 ? _row1 : _row2).text = "PLAYER " + (s + 1) + "     " + v;
                }
                var detected = new System.Collections.Generic.List<string>();
                detected.Add("Keyboard & Mouse");
                // Keyboard & Mouse is always listed first, then at most the first eight pad names.
                for (int i = 0; i < System.Math.Min(Pads.Count, 8); i++) detected.Add(Pads.NameAt(i));
                _detected.text = "<color=#BBBBBB>Detected: " + string.Join(", ", detected.ToArray()) + "</color>";
                if (_toggleText != null) _toggleText.text = MouseUse.Label;
            }
            else if (_setup != null && _setup.gameObject.activeSelf)
                _setup.gameObject.SetActive(false);

            // No separate timer exists: the banner hides as soon as this comparison fails or no
            // second player is joined.
            bool showBanner = LocalPlayerManager.Joined && Time.unscaledTime < BannerUntil;
            if (showBanner)
            {
                if (_banner == null) BuildBanner();
                if (!_banner.gameObject.activeSelf) _banner.gameObject.SetActive(true);
                // Shows P1's device label, then P2's character name with P2's device in brackets;
                // DeviceMap.Label gives ? for a slot with no name.
                _bannerText.text = "P1: " + DeviceMap.Label(0) + "        P2: "
                    + CharacterSlot.DisplayName + "  (" + DeviceMap.Label(1) + ")";
            }
            else if (_banner != null && _banner.gameObject.activeSelf)
                _banner.gameObject.SetActive(false);
        }
    }
}
