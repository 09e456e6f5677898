/*
 * Routes menu input for the two local player slots and writes diagnostic logs. VMenus holds the
 * open menus and, once per frame, hands input to the most recently added visible menu of each
 * slot. UiInput.Read turns a slot's keyboard or gamepad into navigation presses with a first-press
 * delay and a repeat rate, and UiInput also reports when a slot or the keyboard is taken by open
 * menus. NameEntry builds an on-screen keyboard as one such menu and passes the finished name to a
 * callback. Diagnostics and the ZInput_Spy patch log reflection dumps, wheel state and input
 * calls, gated by SpyOn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimLocalCoop
{
    /// <summary>
    /// The open splitscreen menus.
    ///   VMenu      - up/down over whatever is enabled, left/right across a row, A to take, B back.
    ///   NameEntry  - an on-screen keyboard for a name.
    /// Gamepad: D-pad or left stick, A, B. Keyboard: arrows, Enter, Backspace.
    /// </summary>
    static class VMenus
    {
        /// <summary>
        /// Kept in the order menus were added; Update walks it from the end, so a later-added menu
        /// shadows earlier ones of the same slot.
        /// </summary>
        static readonly List<VMenu> _open = new List<VMenu>();
        /// <summary>
        /// Null and already-listed menus are ignored, so re-adding a menu keeps its old position
        /// rather than moving it above newer ones.
        /// </summary>
        public static void Add(VMenu m) { if (m != null && !_open.Contains(m)) _open.Add(m); }
        public static void Remove(VMenu m) { _open.Remove(m); }
        /// <summary>
        /// Only visible menus whose panel still exists count, and the slot must match exactly,
        /// whereas Update folds every nonzero slot into one.
        /// </summary>
        public static bool AnyFor(int slot)
        {
            foreach (VMenu m in _open) if (m != null && m.Panel != null && m.Visible && m.Slot == slot) return true;
            return false;
        }

        /// <summary>Drop closed menus, and let each slot drive only the topmost visible menu it owns.</summary>
        public static void Update()
        {
            // One claim flag per input slot: index 0 for slot 0, index 1 for any other slot value.
            bool[] used = new bool[2];
            // Walking backwards visits the newest menu first and lets RemoveAt drop the current
            // entry without shifting the entries still to visit.
            for (int i = _open.Count - 1; i >= 0; i--)
            {
                // HandleInput can close several menus at once: with three menus, if handling index
                // 2 removes two of them, the list shrinks to one and index 1 is skipped here.
                if (i >= _open.Count) continue;
                VMenu m = _open[i];
                // Unity reports a destroyed Panel as null, so menus whose panel was destroyed are
                // pruned here without an explicit Remove.
                if (m == null || m.Panel == null) { _open.RemoveAt(i); continue; }
                // A hidden menu stays listed but does not claim its slot, so an older visible menu
                // of that slot still gets input.
                if (!m.Visible) continue;
                int s = m.Slot == 0 ? 0 : 1;
                // This slot already handed its input to a newer menu this frame.
                if (s == 0 ? used[0] : used[1]) continue;
                if (m.Slot == 0) used[0] = true; else used[1] = true;
                m.HandleInput();
            }
            // After the menus have had their say this frame.
            AppearanceUi.TickPreviews();
        }
    }

    /// <summary>
    /// Reads menu input per local slot and reports when a slot or the keyboard is taken by open
    /// menus.
    /// </summary>
    static class UiInput
    {
        /// <summary>
        /// The Pads button codes under the face-position names that Read uses.
        /// </summary>
        const int PadDpadUp = Pads.UP;
        const int PadDpadDown = Pads.DOWN;
        const int PadDpadLeft = Pads.LEFT;
        const int PadDpadRight = Pads.RIGHT;
        const int PadStart = Pads.START;
        const int PadSouth = Pads.A;
        const int PadEast = Pads.B;
        const int PadWest = Pads.X;

        /// <summary>The local slot that has the keyboard, or -1 when nobody does.</summary>
        public static int KbmSlot
        {
            // If both slots are mapped to keyboard and mouse, slot 0 wins.
            get { return DeviceMap.IsKbm(0) ? 0 : DeviceMap.IsKbm(1) ? 1 : -1; }
        }

        public static bool Blocks(int slot)
        {
            // Out-of-range slots, including the -1 that KbmSlot gives when nobody has the
            // keyboard, never block.
            if (slot < 0 || slot > 1) return false;
            // Slot 1 is also blocked while CharacterPicker.Active or P2Build.Active is set, even
            // with no VMenu of its own open.
            return VMenus.AnyFor(slot)
                   || (CharacterPicker.Active && slot == 1)
                   || (P2Build.Active && slot == 1);
        }

        /// <summary>The name entry is open, or the keyboard-and-mouse owner has a menu open.</summary>
        public static bool BlockKeyboard
        {
            // The name entry blocks the keyboard whichever slot owns it, because OnChar takes text
            // from the real keyboard for any slot.
            get { return NameEntry.Active || (KbmSlot >= 0 && VMenus.AnyFor(KbmSlot)); }
        }

        /// <summary>
        /// "Move the highlight" / "activate it" / "back" reads for one slot, with a first-press delay
        /// and a repeat rate for held directions.
        /// </summary>
        public static void Read(int slot, ref float navNext, ref bool navHeld,
                                out bool up, out bool down, out bool left, out bool right,
                                out bool ok, out bool back, out bool start, out bool x)
        {
            // Everything starts false, so a missing device, an unmapped pad or an exception inside
            // the try yields no input at all.
            up = down = left = right = ok = back = start = x = false;
            bool u = false, d = false, l = false, r = false;
            try
            {
                // Keyboard directions are held states, and Enter or Backspace count only on the
                // frame they go down; start and x are never set for the keyboard owner.
                if (DeviceMap.IsKbm(slot))
                {
                    Keyboard k = Keyboard.current;
                    if (k != null)
                    {
                        u    = k.upArrowKey.isPressed;
                        d    = k.downArrowKey.isPressed;
                        l    = k.leftArrowKey.isPressed;
                        r    = k.rightArrowKey.isPressed;
                        ok   = k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;
                        back = k.backspaceKey.wasPressedThisFrame;
                    }
                }
                else
                {
                    // A negative pad index means the slot has no pad, so all reads stay false.
                    int pi = DeviceMap.PadIndex(slot);
                    if (pi >= 0)
                    {
                        Pads.Snapshot s = Pads.Cur(pi);
                        // The D-pad or a left-stick deflection past 0.55 counts as a direction; a
                        // diagonal stick can set two directions at once.
                        u     = s.Has(PadDpadUp)    || s.LY > 0.55f;
                        d     = s.Has(PadDpadDown)  || s.LY < -0.55f;
                        l     = s.Has(PadDpadLeft)  || s.LX < -0.55f;
                        r     = s.Has(PadDpadRight) || s.LX > 0.55f;
                        // The face buttons and Start come from Pads.Down instead of the held
                        // snapshot, and they bypass the repeat timer below.
                        ok    = Pads.Down(pi, PadSouth);
                        back  = Pads.Down(pi, PadEast);
                        start = Pads.Down(pi, PadStart);
                        x     = Pads.Down(pi, PadWest);
                    }
                }
            }
            catch { }

            // With no direction held the timer resets, so the next press fires at once.
            if (!u && !d && !l && !r)
            { navHeld = false; navNext = 0f; return; }
            // Still inside the delay: the directions stay false, but ok, back, start and x as
            // already read are kept.
            if (Time.unscaledTime < navNext) return;
            up = u; down = d; left = l; right = r;
            // A press at 10.00 s fires and sets navNext to 10.32. If it is still held, it fires
            // again at 10.32 and then every 0.11 s. Unscaled time keeps the repeat going when the
            // time scale is zero.
            navNext = Time.unscaledTime + (navHeld ? 0.11f : 0.32f);
            navHeld = true;
        }
    }

    /// <summary>
    /// On-screen keyboard for a name.
    /// A: type the selected character   B: backspace   X: space   Start: done   (keyboard: real keys).
    /// </summary>
    static class NameEntry
    {
        /// <summary>
        /// The menu built for the current entry; null while closed.
        /// </summary>
        static VMenu _menu;
        static TextMeshProUGUI _text;
        static TextMeshProUGUI _msg;
        static Action<string> _done;
        static Action _cancel;
        /// <summary>
        /// Whether OnChar is subscribed to the keyboard's text input, so it is added once and
        /// removed again in Close.
        /// </summary>
        static bool _hooked;
        static string _value = "";
        public static bool Active;
        public static int Slot;
        /// <summary>
        /// Key rows of ten, ten, nine and seven characters; the row index becomes each button's
        /// GridY.
        /// </summary>
        static readonly string[] Rows = new string[]
        {
            "1234567890",
            "QWERTYUIOP",
            "ASDFGHJKL",
            "ZXCVBNM",
        };

        public static void Open(int slot, string initial, string title, Action<string> done, Action cancel)
        {
            // Closing without the cancel flag tears down any previous entry without firing its
            // cancel callback.
            Close(false);
            Slot = slot;
            _value = initial ?? "";
            _done = done;
            _cancel = cancel;
            // Active and Slot are set before Build, which reads Slot for the hint text and the
            // half the panel is placed in.
            Active = true;
            Build(title);
            Keyboard k = Keyboard.current;
            // When no keyboard is present nothing is hooked and only the on-screen keys work.
            if (k != null && !_hooked) { k.onTextInput += OnChar; _hooked = true; }
            // Runs after Build so the value text exists to show the initial value with its caret.
            Refresh("");
        }

        public static void Close(bool cancelled)
        {
            if (_hooked)
            {
                Keyboard k = Keyboard.current;
                if (k != null) k.onTextInput -= OnChar;
                _hooked = false;
            }
            if (_menu != null) { _menu.Destroy(); _menu = null; }
            // The cancel callback is taken and cleared before it runs, and it only fires when an
            // open entry is cancelled. A second Close, or a Close after Done, calls nothing.
            bool was = Active; Active = false;
            Action c = _cancel; _cancel = null; _done = null;
            if (was && cancelled && c != null) c();
        }

        static void OnChar(char ch)
        {
            // While the entry is open, typed text is taken whichever slot owns it. Only letters,
            // digits and spaces pass, so Enter and Backspace are left to the menu.
            if (!Active) return;
            if (char.IsLetterOrDigit(ch) || ch == ' ') Type(ch.ToString(), false);
        }

        static void Type(string ch, bool onScreen)
        {
            // The 15-character cap counts spaces too; extra characters are dropped without a
            // message.
            if (_value.Length >= 15) return;
            // On-screen letters are capitalised at the start and after a space, and lowered
            // elsewhere: pressing B, J, O, R, N gives "Bjorn". Real keyboard characters keep their
            // case.
            if (onScreen && ch.Length == 1 && char.IsLetter(ch[0]))
                ch = _value.Length == 0 || _value.EndsWith(" ") ? ch.ToUpperInvariant() : ch.ToLowerInvariant();
            _value += ch;
            Refresh("");
        }

        /// <summary>
        /// Deleting from an empty value changes nothing, and the refresh clears any error message.
        /// </summary>
        static void Delete() { if (_value.Length > 0) _value = _value.Substring(0, _value.Length - 1); Refresh(""); }

        static void Done()
        {
            // The untrimmed value is checked, while the callback receives the trimmed one.
            if (!CharacterPicker.ValidName(_value))
            { Refresh("A name needs 3 to 15 letters or numbers."); return; }
            // Taken before Close, which clears _done; passing false keeps the cancel callback from
            // firing.
            Action<string> d = _done;
            string v = _value.Trim();
            _done = null;
            Close(false);
            if (d != null) d(v);
        }

        static void Refresh(string msg)
        {
            // The value is shown with a coloured underscore as its caret; an empty message clears
            // the message line.
            if (_text != null) _text.text = _value + "<color=#FFD966>_</color>";
            if (_msg != null) _msg.text = string.IsNullOrEmpty(msg) ? "" : "<color=#FF9080>" + msg + "</color>";
        }

        static void Build(string title)
        {
            VUi.Ensure();
            // MakePanel returns the root for the menu and, through panel, the area the content
            // goes in; the positions below centre everything in a 724-wide area.
            RectTransform panel; RectTransform root = VUi.MakePanel("SplitScreen_NameEntry", new Vector2(780f, 560f), title, out panel);
            _menu = new VMenu { Slot = Slot, Panel = root, GridNav = true };

            // The value being typed.
            RectTransform val = VUi.Node("Value", panel);
            VUi.Place(val, 0f, 0f, 724f, 58f);
            VUi.Img(val, VTheme.SlotSprite, VTheme.SlotType, VTheme.SlotColor, VTheme.SlotPpu, VTheme.FallbackSlot);
            TextMeshProUGUI box = VUi.MakeText(val, "", 32f, false, TextAlignmentOptions.Center);
            VUi.Stretch(box.rectTransform, 6f);
            _text = box;

            float cw = 64f, gap = 6f;
            float y = 72f;
            for (int r = 0; r < Rows.Length; r++)
            {
                string row = Rows[r];
                // Ten keys span 10 × 70 − 6 = 694 and start at (724 − 694) / 2 = 15; the seven-key
                // row spans 484 and starts at 120.
                float rw = row.Length * (cw + gap) - gap;
                float x0 = (724f - rw) / 2f;
                for (int i = 0; i < row.Length; i++)
                {
                    string ch = row[i].ToString();
                    // ch is a fresh local on each pass, so each closure types its own character;
                    // the same action serves both the button click and the menu activation.
                    Action act = () => Type(ch, true);
                    TextMeshProUGUI t;
                    Button b = VUi.MakeButton(panel, ch, 26f, act, out t);
                    VUi.Place(b.transform as RectTransform, x0 + i * (cw + gap), y, cw, 54f);
                    _menu.Items.Add(new VItem { Row = b.transform as RectTransform, Activate = act, GridY = r });
                }
                // Rows sit 60 apart from y 72, so the last key row is at 252 and the bottom
                // buttons are at 312.
                y += 60f;
            }

            string[] cn = new[] { "Space", "Delete", "Done", "Cancel" };
            // Cancel closes with the cancel flag, which fires the cancel callback given to Open.
            Action[] ca = new Action[] { () => Type(" ", true), Delete, Done, () => Close(true) };
            // Four 168-wide buttons with three gaps span 690, starting at 17.
            float w = 168f, x0b = (724f - (4 * w + 3 * gap)) / 2f;
            for (int i = 0; i < 4; i++)
            {
                TextMeshProUGUI t;
                Button b = VUi.MakeButton(panel, cn[i], 24f, ca[i], out t);
                VUi.Place(b.transform as RectTransform, x0b + i * (w + gap), y, w, 54f);
                // All four share GridY 4, one row below the last key row.
                _menu.Items.Add(new VItem { Row = b.transform as RectTransform, Activate = ca[i], GridY = Rows.Length });
            }
            y += 64f;

            // The message line sits at y 376, with the hint under it at 404.
            _msg = VUi.MakeText(panel, "", 20f, false, TextAlignmentOptions.Center);
            VUi.Place(_msg.rectTransform, 0f, y, 724f, 28f);
            TextMeshProUGUI hint = VUi.MakeText(panel,
                DeviceMap.IsKbm(Slot) ? "<color=#AAAAAA>Type on your keyboard.  Enter: done   Backspace: delete</color>"
                                      : "<color=#AAAAAA>A: type   B: delete   X: space   Start: done   (the real keyboard works too)</color>",
                18f, false, TextAlignmentOptions.Center);
            VUi.Place(hint.rectTransform, 0f, y + 28f, 724f, 28f);

            // Item 10 is the first key of the second row, "Q", because the digit row fills items 0
            // to 9.
            _menu.Focus = 10;
            // B is mapped to Delete, and Start and X to Done and a space, matching the pad hint.
            _menu.OnBack = Delete;
            _menu.OnStart = Done;
            _menu.OnX = () => Type(" ", true);
            // For the keyboard owner, Enter finishes the name instead of pressing the highlighted
            // key.
            if (DeviceMap.IsKbm(Slot)) { _menu.OkActivates = false; _menu.OnOk = Done; }
            _menu.PlaceInHalf(Slot);
            // Registering lets VMenus.Update drive this menu.
            VMenus.Add(_menu);
        }
    }

    /// <summary>Diagnostics: the reflection dump, the wheel probe and the ZInput spy.</summary>
    static class Diagnostics
    {
        /// <summary>
        /// Keys already logged by Spy; Dump clears the set so calls are logged afresh.
        /// </summary>
        static readonly HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// Earliest unscaled time at which the next wheel probe may log.
        /// </summary>
        static float _nextProbe;
        /// <summary>
        /// Gates both WheelProbe and the ZInput spy prefix; the patch stays installed either way.
        /// </summary>
        public static bool SpyOn;

        public static void WheelProbe()
        {
            // Logs at most every 0.25 s, and only while the spy is on and a wheel visual is
            // showing.
            if (!SpyOn || Time.unscaledTime < _nextProbe) return;
            if (!RadialCopy.AnyVisualActive()) return;
            _nextProbe = Time.unscaledTime + 0.25f;
            // Any failure is swallowed so the probe cannot disturb the frame.
            try
            {
                Mouse m = Mouse.current;
                string pos = m != null ? m.position.ReadValue().ToString("F0") : "?";
                string dlt = m != null ? m.delta.ReadValue().ToString("F1") : "?";
                SplitScreenPlugin.Log.LogInfo("[wheel] owner=P" + (RadialCopy.LastOwner + 1)
                    + " mode=" + SplitScreenPlugin.WheelMouse.Value
                    + " cursor=" + Cursor.lockState
                    + " mousePos=" + pos + " delta=" + dlt
                    + " offset=" + PointerFix.Offset().ToString("F0")
                    + " stick=" + WheelMouseState.Stick.ToString("F2")
                    + " screen=" + Screen.width + "x" + Screen.height);
            }
            catch { }
        }

        // Logs each distinct call (method, first argument, slot, wheel state) once, up to 500 entries.
        public static void Spy(System.Reflection.MethodBase m, object[] args)
        {
            // Only the first argument is logged, as text, or empty when there is none.
            string arg = args != null && args.Length > 0 ? Convert.ToString(args[0]) : "";
            // The key includes the active slot and, while a wheel is open, the cursor lock state,
            // so the same call logs again when either changes.
            string key = m.Name + "(" + arg + ") slot=" + LocalPlayerManager.ActiveSlot
                       + (RadialCopy.OrigOpen() || RadialCopy.CopyOpen() || RadialState.Open()
                          ? " [wheel open, cursor " + Cursor.lockState + "]" : "");
            // Once 500 keys are stored nothing new is logged until Dump clears the set.
            if (_seen.Count >= 500 || !_seen.Add(key)) return;
            SplitScreenPlugin.Log.LogInfo("[spy] ZInput." + key);
        }

        public static void Dump()
        {
            var log = SplitScreenPlugin.Log;
            log.LogInfo("===== SPLITSCREEN DIAGNOSTICS BEGIN (v" + SplitScreenPlugin.Version + ") =====");
            // Clearing here restarts the spy's once-per-key logging after each dump.
            _seen.Clear();
            try
            {
                Type[] allTypes;
                // If some types fail to load, the ones that did load are still searched.
                try { allTypes = typeof(Player).Assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { allTypes = e.Types.Where(x => x != null).ToArray(); }
                // Fields and methods declared on these three types are listed, static and
                // instance, public and private.
                foreach (Type t in allTypes.Where(t => t.Name == "InventoryElement" || t.Name == "InventoryGrid" || t.Name == "PieceTable"))
                {
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                                                | System.Reflection.BindingFlags.DeclaredOnly))
                        log.LogInfo("[field] " + t.Name + ": " + (f.IsStatic ? "static " : "") + f.FieldType.Name + " " + f.Name);
                    DumpMethods(t, null);
                }
                // Lists the Hud methods whose names contain Piece, Build or Category in any case.
                DumpMethods(typeof(Hud), new[] { "Piece", "Build", "Category" });
                log.LogInfo("Build menu: showing=" + MenuNav.RawBuildVisible() + " session=" + MenuNav.SessionOpen
                    + " owner=Player " + (MenuNav.Owner + 1));
                log.LogInfo("Radial copy active=" + RadialCopy.Active + "  grass copy active=" + GrassCopy.Active
                    + " on=" + GrassCopy.On + "  cursor=" + Cursor.lockState);
            }
            catch (Exception e) { log.LogWarning("Radial dump failed: " + e.Message); }
            // A separate try, so a failure in the section above still lets the pad and camera
            // section run.
            try
            {
                log.LogInfo("Gamepads seen by Input System: " + Pads.Count);
                // At most the first four pads are listed, with their buttons printed in hex.
                for (int i = 0; i < Mathf.Min(Pads.Count, 4); i++)
                {
                    Pads.Snapshot s = Pads.Cur(i);
                    log.LogInfo("Pad " + i + ": connected=" + s.Connected + " buttons=" + s.Buttons.ToString("X"));
                }
                // What the main camera renders into.
                Camera mc = SplitLayout.MainCam;
                if (mc != null)
                {
                    log.LogInfo("Main camera: targetTexture=" + (mc.targetTexture != null ? mc.targetTexture.name + " " + mc.targetTexture.width + "x" + mc.targetTexture.height : "none")
                        + " aspect=" + mc.aspect + " rect=" + mc.rect + " pixel=" + mc.pixelWidth + "x" + mc.pixelHeight
                        + " depth=" + mc.depth + " hdr=" + mc.allowHDR + " msaa=" + mc.allowMSAA);
                    // Components are matched by type name, and only these two get their fields
                    // dumped.
                    foreach (Component c in mc.GetComponents<Component>())
                    {
                        string tn = c.GetType().Name;
                        if (tn == "UpscaledFrameBuffer" || tn == "DepthCopy")
                        {
                            log.LogInfo("Component " + tn + " fields:");
                            DumpFields(c);
                        }
                    }
                }
                DumpViewportCanvas();
                DumpHud("P1 Hud", Hud.instance);
                DumpMethods(typeof(PlayerController), null);
                DumpMethods(typeof(Player), new[] { "Build", "Place", "Piece", "Input" });
            }
            catch (Exception e) { log.LogError("Diagnostics failed: " + e); }
            log.LogInfo("===== SPLITSCREEN DIAGNOSTICS END =====");
        }

        static void DumpFields(object o)
        {
            var log = SplitScreenPlugin.Log;
            // Instance fields of the object's runtime type, public and private.
            foreach (var f in o.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                                    | System.Reflection.BindingFlags.Instance))
            {
                object v = null;
                // A field that cannot be read shows as empty, since Convert.ToString of null gives
                // an empty string.
                try { v = f.GetValue(o); } catch { }
                Texture tex = v as Texture;
                // Textures are shown by name and size instead of their default text.
                string s = tex != null ? tex.name + " " + tex.width + "x" + tex.height : Convert.ToString(v);
                log.LogInfo("   field " + f.FieldType.Name + " " + f.Name + " = " + s);
            }
        }

        /// <summary>List the first transforms under each root "Scaled 3D Viewport" canvas.</summary>
        static void DumpViewportCanvas()
        {
            var log = SplitScreenPlugin.Log;
            foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Only root canvases with exactly this name are listed.
                if (!c.isRootCanvas || c.gameObject.name != "Scaled 3D Viewport") continue;
                log.LogInfo("'Scaled 3D Viewport' canvas mode=" + c.renderMode + " order=" + c.sortingOrder + " tree:");
                int n = 0;
                // The canvas's own transform comes first, and inactive children are included.
                foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
                {
                    // Caps the log at 41 transforms per canvas: the check runs before the
                    // increment, so the 42nd entry sees 41 and stops.
                    if (n++ > 40) break;
                    RectTransform rt = t as RectTransform;
                    RawImage raw = t.GetComponent<RawImage>();
                    string comps = string.Join(",", t.GetComponents<Component>().Select(x => x.GetType().Name).ToArray());
                    log.LogInfo("   '" + t.name + "' [" + comps + "] active=" + t.gameObject.activeSelf
                        + (rt != null ? " anchors=" + rt.anchorMin + "-" + rt.anchorMax + " size=" + rt.rect.size : "")
                        + (raw != null && raw.texture != null ? " tex=" + raw.texture.name + " " + raw.texture.width + "x" + raw.texture.height : ""));
                }
            }
        }

        static void DumpMethods(Type t, string[] filter)
        {
            var log = SplitScreenPlugin.Log;
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                                 | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // With a filter, a method is kept when its name contains any filter word
                // regardless of case; with null, every declared method is listed.
                if (filter != null && !filter.Any(f => m.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                string prm = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name).ToArray());
                log.LogInfo("[method] " + t.Name + ": " + (m.IsStatic ? "static " : "") + m.ReturnType.Name + " " + m.Name + "(" + prm + ")");
            }
        }

        static void DumpHud(string label, Hud h)
        {
            var log = SplitScreenPlugin.Log;
            if (h == null) { log.LogInfo(label + ": none"); return; }
            log.LogInfo(label + " hierarchy (leaf -> root):");
            // Walks from the Hud up to the scene root, listing the components and any canvas mode
            // at each step.
            for (Transform t = h.transform; t != null; t = t.parent)
            {
                RectTransform rt = t as RectTransform;
                Canvas c = t.GetComponent<Canvas>();
                string comps = string.Join(",", t.GetComponents<Component>().Select(x => x.GetType().Name).ToArray());
                log.LogInfo("   '" + t.name + "' [" + comps + "]"
                    + (rt != null ? " anchors=" + rt.anchorMin + "-" + rt.anchorMax + " size=" + rt.rect.size : "")
                    + (c != null ? " canvas=" + c.renderMode : ""));
            }
            log.LogInfo(label + " children:");
            // Only the direct children of the Hud are listed.
            foreach (Transform c in h.transform)
            {
                RectTransform rt = c as RectTransform;
                log.LogInfo("   - '" + c.name + "'" + (rt != null ? " anchors=" + rt.anchorMin + "-" + rt.anchorMax : ""));
            }
        }
    }

    /// <summary>Diagnostics only - records ZInput calls while the spy is switched on.</summary>
    [HarmonyLib.HarmonyPatch]
    static class ZInput_Spy
    {
        /// <summary>
        /// Picks the ZInput methods the shared prefix is attached to.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in HarmonyLib.AccessTools.GetDeclaredMethods(typeof(ZInput)))
            {
                // Generic and abstract methods are skipped, as are special-name methods other than
                // property getters; methods with ref, out or pointer parameters are left out too.
                if (m.IsGenericMethod || m.IsAbstract) continue;
                if (m.IsSpecialName && !m.Name.StartsWith("get_")) continue;
                if (m.GetParameters().Any(pr => pr.ParameterType.IsByRef || pr.IsOut || pr.ParameterType.IsPointer)) continue;
                yield return m;
            }
        }

        // First, so the router's prefixes that answer a read and skip the rest do not hide it.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        static void Prefix(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            // The prefix returns nothing, so the original always runs; with the spy off, this
            // check is all it does.
            if (!Diagnostics.SpyOn) return;
            Diagnostics.Spy(__originalMethod, __args);
        }
    }
}
