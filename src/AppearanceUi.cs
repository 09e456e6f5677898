/*
 * Runs a two-slot appearance editor for local players. Open loads the player's current looks into
 * shared per-slot arrays and builds a panel of rows whose handlers change those arrays and pass
 * each change to the Player by reflection. Refresh copies the arrays back into the widgets, with
 * the Updating flag raised so slider callbacks ignore those writes. Update toggles panels from the
 * hotkey or pad stick buttons. TickPreviews aims each portrait camera at its player and closes a
 * panel whose menu is gone, and Close does all teardown in one place.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimLocalCoop {
    /// <summary>
    /// Both players' appearance panels, each with a live portrait preview rendered into a texture.
    /// The preview camera only exists while its panel is open.
    /// </summary>
    internal static partial class AppearanceUi {

        /// <summary>
        /// One open panel's widgets, menu and preview camera and texture; Updating is true only
        /// while Refresh assigns values, so the slider handlers can ignore those assignments.
        /// </summary>
        private class PanelState {
            public int Slot;
            public VMenu Menu;
            public TextMeshProUGUI Name, Body, Hair, Beard, Costume, Msg, MouseHelp;
            public Slider Skin, Hue, Sat, Val;
            public Camera Cam;
            public RenderTexture Rt;
            public bool Updating;
        }

        /// <summary>
        /// An entry is non-null exactly while that slot's panel is open; OpenFor and AnyOpen depend
        /// on this.
        /// </summary>
        private static readonly PanelState[] _p = new PanelState[2];
        /// <summary>
        /// Customization item names loaded by Lists and shared by both slots; the indices in _hair
        /// and _beard point into these lists.
        /// </summary>
        private static List<string> _hairs, _beards;
        /// <summary>
        /// Per-slot choices outlive a closed panel, so reopening starts from them wherever
        /// ReadCurrent finds no value to overwrite them.
        /// </summary>
        private static readonly int[] _hair = new int[2], _beard = new int[2], _body = new int[2];
        private static readonly float[] _skin = new float[2];
        /// <summary>
        /// Hair colour held as hue, saturation and value in 0..1; these defaults stay when the
        /// player's colour cannot be read.
        /// </summary>
        private static readonly float[] _hue = { .08f, .08f }, _sat = { .6f, .6f }, _val = { .4f, .4f };

        /// <summary>
        /// The range check comes first, so an out-of-range slot reports closed instead of indexing
        /// past the array.
        /// </summary>
        public static bool OpenFor(int slot) { return slot >= 0 && slot < 2 && _p[slot] != null; }
        public static bool AnyOpen { get { return _p[0] != null || _p[1] != null; } }

        public static void Toggle(int slot) {
            if (OpenFor(slot)) Close(slot); else Open(slot);
        }

        /// <summary>
        /// Close returns early for a slot without a panel, so this does nothing extra when one or
        /// neither is open.
        /// </summary>
        public static void CloseAll() {
            Close(0);
            Close(1);
        }

        /// <summary>The hotkey toggles the KBM slot's panel, with shift held the other slot's.
        /// A pad toggles its own player's panel with both stick buttons (L3 and R3) held together.</summary>
        public static void Update() {
            if (!LocalPlayerManager.Joined) return;
            try {
                // Reading the configured key or the keyboard can throw; the empty catch lets the
                // pad check below still run.
                var k = SplitScreenPlugin.AppearanceKey.Value.MainKey;
                if (k != KeyCode.None && Input.GetKeyDown(k)) {
                    var kb = Keyboard.current;
                    var other = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
                    // With no KBM slot assigned, slot 0 is used; shift picks the other slot, e.g.
                    // KBM on slot 1 with shift held toggles slot 0.
                    var kbmSlot = UiInput.KbmSlot >= 0 ? UiInput.KbmSlot : 0;
                    Toggle(other ? 1 - kbmSlot : kbmSlot);
                }
            } catch { }
            for (int s = 0; s < 2; s++) {
                // The KBM slot is left to the hotkey, and a slot without a valid pad index is
                // skipped.
                if (DeviceMap.IsKbm(s)) continue;
                var pi = DeviceMap.PadIndex(s);
                if (pi < 0) continue;
                var pad = Pads.Cur(pi);
                // Both stick buttons must be held according to Cur, and at least one of them must
                // also report Down for the toggle to fire.
                if (pad.Has(Pads.L3) && pad.Has(Pads.R3)
                    && (Pads.Down(pi, Pads.L3) || Pads.Down(pi, Pads.R3))) Toggle(s);
            }
        }

        /// <summary>
        /// Fills the name lists once; a non-empty hair list ends it early, but an empty result is
        /// rebuilt on the next Open. If loading fails the lists stay empty, and the hair and beard
        /// rows then show "-" and ignore input.
        /// </summary>
        private static void Lists() {
            if (_hairs != null && _hairs.Count > 0) return;
            _hairs = new List<string>();
            _beards = new List<string>();
            try {
                foreach (var d in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Hair")) _hairs.Add(d.gameObject.name);
                foreach (var d in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Beard")) _beards.Add(d.gameObject.name);
            } catch (Exception e) { SplitScreenPlugin.Log.LogWarning($"Hair/beard list unavailable: {e.Message}"); }
        }

        /// <summary>
        /// Reads a private field by name, trying Player first and then the player's VisEquipment
        /// component; it returns null when neither has the field or reading throws, which
        /// ReadCurrent treats as keeping the default.
        /// </summary>
        private static object FieldVal(Player p, string name) {
            try {
                var f = Refl.Field(typeof(Player), name);
                if (f != null) return f.GetValue(p);
                var ve = p.GetComponent<VisEquipment>();
                if (ve != null) { f = Refl.Field(typeof(VisEquipment), name); if (f != null) return f.GetValue(ve); }
            } catch { }
            return null;
        }

        /// <summary>Loads slot s's choices from the player's current looks; a missing value keeps its default.</summary>
        private static void ReadCurrent(int s, Player pl) {
            if (FieldVal(pl, "m_modelIndex") is int body) _body[s] = body;
            // A name that is missing from the list leaves the previous index in place, so the
            // index stays valid for Refresh.
            if (FieldVal(pl, "m_hairItem") is string hair && _hairs.Contains(hair)) _hair[s] = _hairs.IndexOf(hair);
            if (FieldVal(pl, "m_beardItem") is string beard && _beards.Contains(beard)) _beard[s] = _beards.IndexOf(beard);
            // The inverse of the skin slider's Lerp from white to the darkest tone, read on red.
            if (FieldVal(pl, "m_skinColor") is Vector3 skin) _skin[s] = Mathf.Clamp01((1f - skin.x) / (1f - 0.30f));
            // One conversion overwrites all three colour arrays for the slot.
            if (FieldVal(pl, "m_hairColor") is Vector3 hc) Color.RGBToHSV(new Color(hc.x, hc.y, hc.z), out _hue[s], out _sat[s], out _val[s]);
        }

        /// <summary>
        /// Picks the Player method overload by the argument's runtime type (int, string or Vector3
        /// here). A missing method or a thrown exception, unwrapped from reflection's inner
        /// exception, is logged as a warning and never reaches the caller.
        /// </summary>
        private static void Call(Player p, string m, object arg) {
            if (p == null) return;
            try {
                var mi = Refl.Method(typeof(Player), m, new[] { arg.GetType() });
                if (mi != null) mi.Invoke(p, new[] { arg }); else SplitScreenPlugin.Log.LogWarning($"Player.{m} not found.");
            } catch (Exception e) { SplitScreenPlugin.Log.LogWarning($"{m} failed: {(e.InnerException ?? e).Message}"); }
        }

        /// <summary>
        /// Slot 1 takes its name from CharacterSlot rather than the Player; Costume also uses this
        /// name as its key for remembered choices.
        /// </summary>
        private static string OwnerName(int s, Player pl) {
            return s == 1 ? CharacterSlot.DisplayName : pl.GetPlayerName();
        }

        // ------------ UI construction -------------------------------------------------

        private static RectTransform Row(RectTransform content, float y) {
            // Open steps y by 54 per row, which leaves a gap below each 46-high row.
            var row = VUi.Node("Row", content);
            VUi.Place(row, 0, y, 450, 46);
            return row;
        }

        private static void Caption(RectTransform row, string text) {
            var c = VUi.MakeText(row, text, 22, false, TextAlignmentOptions.MidlineLeft);
            VUi.Place(c.rectTransform, 6, 0, 150, 46);
        }

        /// <summary>&lt; value &gt; buttons around a plain text showing the current choice.</summary>
        private static TextMeshProUGUI Cycle(RectTransform row, Action<int> adjust) {
            // The label outputs are not used; only the middle text is returned so Refresh can set
            // it. The left button sends -1 and the right sends +1 to the same adjust action the
            // menu uses.
            TextMeshProUGUI lt, rt;
            var lb = VUi.MakeButton(row, "<", 26, () => adjust(-1), out lt);
            VUi.Place(lb.transform as RectTransform, 158, 2, 44, 42);
            var value = VUi.MakeText(row, "", 21, false, TextAlignmentOptions.Center);
            VUi.Place(value.rectTransform, 206, 0, 192, 46);
            var rb = VUi.MakeButton(row, ">", 26, () => adjust(1), out rt);
            VUi.Place(rb.transform as RectTransform, 402, 2, 44, 42);
            return value;
        }

        private static Slider SliderRow(RectTransform row, Action<float> onChange) {
            var s = VUi.MakeSlider(row, onChange);
            VUi.Place(s.transform as RectTransform, 162, 6, 284, 34);
            return s;
        }

        /// <summary>
        /// Setting Slider.value fires the slider's change handler. Updating is raised around the
        /// assignments so those handlers return early instead of sending the same colour back to
        /// the player.
        /// </summary>
        private static void Refresh(PanelState P) {
            var s = P.Slot;
            var pl = LocalPlayerManager.Players[s];
            P.Updating = true;
            if (pl != null) P.Name.text = OwnerName(s, pl);
            P.Body.text = "Body " + (_body[s] + 1);
            // A space is inserted after the prefix for display, e.g. "Hair3" shows as "Hair 3".
            P.Hair.text = _hairs.Count > 0 ? _hairs[_hair[s]].Replace("Hair", "Hair ") : "-";
            P.Beard.text = _beards.Count > 0 ? _beards[_beard[s]].Replace("Beard", "Beard ") : "-";
            P.Costume.text = pl != null ? Costume.Options[Costume.Get(pl)] : "-";
            if (P.MouseHelp != null) P.MouseHelp.text = SplitScreenPlugin.MouseHelpsP2.Value ? "ON" : "OFF";
            P.Skin.value = _skin[s];
            P.Hue.value = _hue[s];
            P.Sat.value = _sat[s];
            P.Val.value = _val[s];
            P.Updating = false;
        }

        private static void RefreshAll() {
            foreach (var P in _p) if (P != null) Refresh(P);
        }

        /// <summary>
        /// Brightness is floored at 0.05 only for the colour sent, so a slider at 0 gives a
        /// near-black colour while _val keeps the raw slider value.
        /// </summary>
        private static void ApplyHairColour(int s) {
            var c = Color.HSVToRGB(_hue[s], _sat[s], Mathf.Max(0.05f, _val[s]));
            Call(LocalPlayerManager.Players[s], "SetHairColor", new Vector3(c.r, c.g, c.b));
        }

        /// <summary>
        /// Returns without a player in the slot or when the panel is already open. Lists must run
        /// before ReadCurrent, because ReadCurrent looks names up in those lists.
        /// </summary>
        public static void Open(int s) {
            var pl = LocalPlayerManager.Players[s];
            if (pl == null || OpenFor(s)) return;
            Lists();
            ReadCurrent(s, pl);

            VUi.Ensure();
            var panel = VUi.MakePanel("SplitScreen_Appearance_P" + (s + 1), new Vector2(780, 774),
                "APPEARANCE  -  PLAYER " + (s + 1), out var content);
            var P = new PanelState { Slot = s };
            var menu = new VMenu { Slot = s, Panel = panel };
            P.Menu = menu;
            _p[s] = P;

            // Each row sits 54 below the previous one, and y carries on to place the buttons,
            // message and hint below the last row.
            float y = 0, step = 54;

            var nr = Row(content, y);
            Caption(nr, "Name");
            P.Name = VUi.MakeText(nr, "", 22, false, TextAlignmentOptions.MidlineLeft);
            VUi.Place(P.Name.rectTransform, 158, 0, 186, 46);
            // Only slot 1 gets a Rename row. It hides this menu while NameEntry is shown and shows
            // it again on either outcome, but only if menu.Panel still exists, since the panel may
            // have been closed meanwhile.
            if (s == 1) {
                void openRename() {
                    menu.Show(false);
                    NameEntry.Open(1, CharacterSlot.DisplayName, "RENAME",
                        n => { CharacterSlot.Rename(n); if (menu.Panel != null) { menu.Show(true); Refresh(P); } },
                        () => { if (menu.Panel != null) menu.Show(true); });
                }
                var rb = VUi.MakeButton(nr, "Rename", 20, openRename, out _);
                VUi.Place(rb.transform as RectTransform, 346, 2, 100, 42);
                menu.Items.Add(new VItem { Row = nr, Activate = openRename });
            }
            // P1's name is their real character name
            y += step;

            // Adding 2 before the modulo wraps both ways across the two models: from 0, -1 gives
            // (0 - 1 + 2) % 2 = 1, and +1 also gives 1.
            Action<int> body = d => {
                _body[s] = (_body[s] + d + 2) % 2;
                Call(LocalPlayerManager.Players[s], "SetPlayerModel", _body[s]);
                Refresh(P);
            };
            var r1 = Row(content, y); Caption(r1, "Body"); P.Body = Cycle(r1, body);
            menu.Items.Add(new VItem { Row = r1, Adjust = body, Activate = () => body(1) });
            y += step;

            Action<int> hair = d => {
                if (_hairs.Count == 0) return;
                // Adding the count keeps the index non-negative, e.g. with 10 hairs, stepping back
                // from 0 gives (0 - 1 + 10) % 10 = 9.
                _hair[s] = (_hair[s] + d + _hairs.Count) % _hairs.Count;
                Call(LocalPlayerManager.Players[s], "SetHair", _hairs[_hair[s]]);
                Refresh(P);
            };
            var r2 = Row(content, y); Caption(r2, "Hair"); P.Hair = Cycle(r2, hair);
            menu.Items.Add(new VItem { Row = r2, Adjust = hair, Activate = () => hair(1) });
            y += step;

            Action<int> beard = d => {
                if (_beards.Count == 0) return;
                _beard[s] = (_beard[s] + d + _beards.Count) % _beards.Count;
                Call(LocalPlayerManager.Players[s], "SetBeard", _beards[_beard[s]]);
                Refresh(P);
            };
            var r3 = Row(content, y); Caption(r3, "Beard"); P.Beard = Cycle(r3, beard);
            menu.Items.Add(new VItem { Row = r3, Adjust = beard, Activate = () => beard(1) });
            y += step;

            var r4 = Row(content, y); Caption(r4, "Skin tone");
            // The value blends from white at 0 to the darkest tone at 1; ReadCurrent inverts this
            // on the red channel.
            P.Skin = SliderRow(r4, v => {
                if (P.Updating) return;
                _skin[s] = v;
                Call(LocalPlayerManager.Players[s], "SetSkinColor", Vector3.Lerp(Vector3.one, new Vector3(0.30f, 0.20f, 0.14f), v));
            });
            // A menu step moves the slider by 0.05, clamped to 0..1, and the slider's change
            // handler above then applies it.
            menu.Items.Add(new VItem { Row = r4, Adjust = d => P.Skin.value = Mathf.Clamp01(P.Skin.value + d * 0.05f) });
            y += step;

            var r5 = Row(content, y); Caption(r5, "Hair colour");
            P.Hue = SliderRow(r5, v => { if (P.Updating) return; _hue[s] = v; ApplyHairColour(s); });
            // Hue wraps with Repeat instead of clamping, so 0.99 + 0.03 becomes 0.02.
            menu.Items.Add(new VItem { Row = r5, Adjust = d => P.Hue.value = Mathf.Repeat(P.Hue.value + d * 0.03f, 1f) });
            y += step;

            var r6 = Row(content, y); Caption(r6, "Saturation");
            P.Sat = SliderRow(r6, v => { if (P.Updating) return; _sat[s] = v; ApplyHairColour(s); });
            menu.Items.Add(new VItem { Row = r6, Adjust = d => P.Sat.value = Mathf.Clamp01(P.Sat.value + d * 0.05f) });
            y += step;

            var r7 = Row(content, y); Caption(r7, "Brightness");
            P.Val = SliderRow(r7, v => { if (P.Updating) return; _val[s] = v; ApplyHairColour(s); });
            menu.Items.Add(new VItem { Row = r7, Adjust = d => P.Val.value = Mathf.Clamp01(P.Val.value + d * 0.05f) });
            y += step;

            Action<int> costume = d => {
                var pp = LocalPlayerManager.Players[s]; if (pp == null) return;
                var n = Costume.Options.Length;
                // Skip options missing from this game version rather than landing on them
                var start = Costume.Get(pp);
                // The loop tries at most n positions and stops at the first available one. Index 0
                // is always available and a full circle passes it, so the loop always finds an
                // option, e.g. from 3 with 4 and 5 missing, +1 lands on 6.
                for (int tries = 0; tries < n; tries++) { start = (start + d + n) % n; if (Costume.Available(start)) break; }
                // Passing the owner name makes Set store the choice on disk for this character.
                Costume.Set(pp, start, OwnerName(s, pp));
                Refresh(P);
            };
            var r8 = Row(content, y); Caption(r8, "Costume"); P.Costume = Cycle(r8, costume);
            menu.Items.Add(new VItem { Row = r8, Adjust = costume, Activate = () => costume(1) });
            y += step;

            // The direction is ignored: every step flips the shared setting, and both panels are
            // refreshed because each one shows it.
            Action<int> mouseHelp = d => { MouseUse.Toggle(); RefreshAll(); };
            var mh = Row(content, y); Caption(mh, "Mouse helps P2"); P.MouseHelp = Cycle(mh, mouseHelp);
            menu.Items.Add(new VItem { Row = mh, Adjust = mouseHelp, Activate = () => mouseHelp(1) });
            // An extra 6 units separate the buttons from the last row.
            y += step + 6;

            // A slot 1 guest gets a message instead of a save. Slot 0 calls the game's profile
            // save by reflection, and any exception there is swallowed before "Saved." is shown.
            void save() {
                if (s == 1) {
                    if (CharacterSlot.IsGuest) { P.Msg.text = "Guest: use Rename to make this a saved character."; return; }
                    CharacterSlot.SaveP2();
                } else {
                    try { Profiles.Call(Game.instance, "SavePlayerProfile", new object[] { false }); } catch { }
                }
                P.Msg.text = "Saved.";
            }
            var bSave = VUi.MakeButton(content, "Save", 24, save, out _);
            VUi.Place(bSave.transform as RectTransform, 0, y, 216, 50);
            menu.Items.Add(new VItem { Row = bSave.transform as RectTransform, Activate = save });
            var bClose = VUi.MakeButton(content, "Close", 24, () => Close(s), out _);
            VUi.Place(bClose.transform as RectTransform, 234, y, 216, 50);
            menu.Items.Add(new VItem { Row = bClose.transform as RectTransform, Activate = () => Close(s) });
            y += 60;
            P.Msg = VUi.MakeText(content, "", 20, false, TextAlignmentOptions.MidlineLeft);
            VUi.Place(P.Msg.rectTransform, 4, y, 720, 30);
            var hint = VUi.MakeText(content, DeviceMap.IsKbm(s) ? "<color=#AAAAAA>Mouse, or arrows + Enter.  F8 closes.</color>" : "<color=#AAAAAA>D-pad: choose   Left/Right: change   A: select   B: close</color>", 18, false, TextAlignmentOptions.MidlineLeft);
            VUi.Place(hint.rectTransform, 4, y + 30, 720, 28);

            // preview portrait
            var pframe = VUi.Node("PreviewFrame", content);
            VUi.Place(pframe, 466, 0, 258, 432);
            VUi.Img(pframe, VTheme.SlotSprite, VTheme.SlotType, VTheme.SlotColor, VTheme.SlotPpu, VTheme.FallbackSlot);
            var portrait = VUi.Node("Preview", pframe);
            VUi.Stretch(portrait, 6);
            // The portrait shows the render texture assigned below and ignores raycasts, so clicks
            // pass through it.
            var rawImg = portrait.gameObject.AddComponent<RawImage>();
            rawImg.raycastTarget = false;

            // Texture and camera are built in one try block, so if either fails the panel still
            // opens with a blank portrait and a logged warning; Close checks Cam and Rt
            // separately.
            try {
                P.Rt = new RenderTexture(320, 536, 24, RenderTextureFormat.ARGB32);
                P.Rt.name = "SplitScreen_Preview_RT";
                P.Rt.Create();
                var cgo = new GameObject("SplitScreen_Preview_P" + (s + 1));
                P.Cam = cgo.AddComponent<Camera>();
                var main = SplitLayout.MainCam;
                // Copying the main camera's culling mask lets the portrait see the same layers;
                // without a main camera the new one keeps its default mask.
                if (main != null) P.Cam.cullingMask = main.cullingMask;
                P.Cam.clearFlags = CameraClearFlags.SolidColor;
                P.Cam.backgroundColor = new Color(0.09f, 0.07f, 0.05f, 1f);
                // The narrow view and the 0.2 to 7 clip range fit the close framing TickPreviews
                // sets, 3.6 units in front of the head.
                P.Cam.fieldOfView = 26f;
                P.Cam.nearClipPlane = 0.2f;
                P.Cam.farClipPlane = 7f;
                P.Cam.depth = -60f;
                // Output goes only into Rt, which the RawImage displays.
                P.Cam.targetTexture = P.Rt;
                rawImg.texture = P.Rt;
            } catch (Exception e) { SplitScreenPlugin.Log.LogWarning($"Appearance preview unavailable: {e.Message}"); }

            // Backing out of the menu uses the same teardown as the Close button.
            menu.OnBack = () => Close(s);
            menu.PlaceInHalf(s);
            VMenus.Add(menu);
            Refresh(P);
            // Placing the camera right away keeps it from rendering from the world origin until
            // the next tick.
            TickPreviews();
        }

        // Preview cams only exist while a panel does
        public static void Close(int s) {
            // The slot is nulled before teardown, so OpenFor already reports closed while the rest
            // runs; a slot that is already closed stops here.
            if (s < 0 || s > 1) return;
            var P = _p[s];
            _p[s] = null;
            if (P == null) return;
            // Do not inherit the active name entry.
            if (NameEntry.Active && NameEntry.Slot == s) NameEntry.Close(false);
            if (P.Menu != null) P.Menu.Destroy();
            if (P.Cam != null) UnityEngine.Object.Destroy(P.Cam.gameObject);
            // The texture is released and destroyed after the camera that renders into it.
            if (P.Rt != null) { P.Rt.Release(); UnityEngine.Object.Destroy(P.Rt); }
        }

        /// <summary>Keep the portrait cameras framing their own player, and drop a panel whose
        /// menu has gone so its cam is not left running.</summary>
        public static void TickPreviews() {
            for (int s = 0; s < 2; s++) {
                var P = _p[s];
                if (P == null) continue;
                // A menu destroyed elsewhere leaves Menu or Panel null, and closing here frees
                // that slot's camera and texture.
                if (P.Menu == null || P.Menu.Panel == null) { Close(s); continue; }
                var pl = LocalPlayerManager.Players[s];
                if (pl != null && P.Cam != null) {
                    // The camera stands 3.6 ahead along the player's forward, 1.2 above the feet,
                    // and looks at a point 1.0 up, so it frames the player from the front and
                    // slightly above.
                    var head = pl.transform.position + Vector3.up * 1.0f;
                    P.Cam.transform.position = head + pl.transform.forward * 3.6f + Vector3.up * 0.2f;
                    P.Cam.transform.LookAt(head);
                }
            }
        }
    }
}
