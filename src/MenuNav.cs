/*
 * Tracks which split-screen player owns the build menu and routes menu input and build-menu Hud
 * calls to that player. MenuNav holds the session: NoteBuildMenuOpenedBy starts it, while
 * NoteBuildMenuClosed or CheckSession ends it. CheckSession waits for four consecutive checks
 * without the menu showing. Tick points the current EventSystem's input module at the owner's
 * devices. BuildMenuOwnerPatch screens Hud's open, toggle and close methods, and
 * BuildMenuVisiblePatch makes visibility queries answer false for non-owners inside a player
 * context. RawDepth lets MenuNav read the unpatched answer. BuildMenuCallbackContextPatch runs
 * piece and category callbacks in the owner's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;

namespace ValheimLocalCoop
{
    /// <summary>
    /// Menu navigation follows the menu's owner — the player who opened the
    /// build menu. With the Input System UI module the actions asset is
    /// scoped to the owner's devices; the classic StandaloneInputModule reads
    /// through an OwnerInput override that answers from the owner's pad
    /// (Horizontal/Vertical/Submit/Cancel).
    /// </summary>
    internal static class MenuNav
    {
        private static int _buildOwner;          // valid while _session; read via SessionOpen/Owner
        /// <summary>
        /// Tick compares against these last-applied values and rewrites the asset's devices only
        /// when the asset or the owner-plus-devices signature changes.
        /// </summary>
        private static InputActionAsset _asset;
        private static string _applied = "";
        /// <summary>
        /// The classic module and the override it had before OwnerInput was installed, kept so
        /// Reset can put that override back.
        /// </summary>
        private static StandaloneInputModule _oldModule;
        private static BaseInput _oldOverride;
        private static OwnerInput _ownerInput;

        /// <summary>
        /// While the owner has a pad, only Horizontal, Vertical, Submit and Cancel get pad answers
        /// and every other name reads 0 or false; without a pad owner, BaseInput's own answers pass
        /// through.
        /// </summary>
        internal class OwnerInput : BaseInput
        {
            private const int DpadUp = Pads.UP, DpadDown = Pads.DOWN, DpadLeft = Pads.LEFT, DpadRight = Pads.RIGHT;
            private const int ButtonA = Pads.A, ButtonB = Pads.B;

            public int Owner;
            private bool PadOwner(out int pad)
            {
                pad = DeviceMap.PadIndex(Owner);
                // The pad is used only after players have joined, when the owner is not the
                // keyboard+mouse player and has a pad index of 0 or more.
                return LocalPlayerManager.Joined && !DeviceMap.IsKbm(Owner) && pad >= 0;
            }
            public override float GetAxisRaw(string axisName)
            {
                int pad;
                if (!PadOwner(out pad)) return base.GetAxisRaw(axisName);
                var s = Pads.Cur(pad);
                if (axisName == "Horizontal")
                    return s.Has(DpadLeft) ? -1f : s.Has(DpadRight) ? 1f : s.LX;
                if (axisName == "Vertical")
                    return s.Has(DpadDown) ? -1f : s.Has(DpadUp) ? 1f : s.LY;
                return 0f;
            }
            public override bool GetButtonDown(string buttonName)
            {
                int pad;
                if (!PadOwner(out pad)) return base.GetButtonDown(buttonName);
                if (buttonName == "Submit") return Pads.Down(pad, ButtonA);
                if (buttonName == "Cancel") return Pads.Down(pad, ButtonB);
                return false;
            }
        }
        private static bool _session;    // from the opening request until the build menu closes
        public static bool SessionOpen { get { return _session; } }
        /// <summary>The player whose panel serves the build menu — the one
        /// that opened it.</summary>
        public static int Owner { get { return _session ? _buildOwner : 0; } }
        /// <summary>
        /// Counts consecutive checks that found the menu hidden; any visible check resets it.
        /// </summary>
        private static int _closedFrames; // hysteresis against close/reopen races

        /// <summary>A menu session just ended because its owner closed it,
        /// or the menu stopped showing.</summary>
        public static void NoteBuildMenuClosed(string why)
        {
            // Without a session this does nothing, so a close is logged and processed once.
            if (!_session) return;
            _session = false;
            _closedFrames = 0;
            SplitScreenPlugin.Log.LogInfo("Build menu closed (Player "
                + (_buildOwner + 1) + ", " + why + ").");
        }
        public static void CheckSession()
        {
            if (!_session) return;
            if (RawBuildVisible()) { _closedFrames = 0; return; }
            // Hidden, hidden, visible, hidden leaves the count at 1, so a brief flicker does not
            // end the session; four hidden checks in a row are needed.
            if (++_closedFrames >= 4)
                NoteBuildMenuClosed("menu no longer showing");
        }
        public static int BuildOwnerRaw { get { return _buildOwner; } }
        /// <summary>Non-zero while RawBuildVisible queries the unpatched
        /// visibility.</summary>
        public static int RawDepth;
        /// <summary>
        /// RawDepth is raised around the Hud query so BuildMenuVisiblePatch leaves its result
        /// alone. The finally lowers it even when the query throws, and an exception reads as not
        /// visible.
        /// </summary>
        public static bool RawBuildVisible()
        {
            RawDepth++;
            try { return Hud.IsPieceSelectionVisible(); }
            catch { return false; }
            finally { RawDepth--; }
        }

        /// <summary>The player serving the menu RIGHT NOW: the active slot
        /// inside a player context, else the opener.</summary>
        public static int ActingSlot
        {
            // Inside an entered player context (Depth above 0) the active slot acts; outside one
            // this is the session owner, or 0 with no session.
            get { return LocalPlayerManager.Depth > 0 ? LocalPlayerManager.ActiveSlot : Owner; }
        }
        public static void NoteBuildMenuOpenedBy(int slot)
        {
            // Only a new session or a different opener is logged; the same owner asking again just
            // refreshes the session and resets the close counter.
            if (!_session || _buildOwner != slot)
                SplitScreenPlugin.Log.LogInfo("Build menu opened by Player " + (slot + 1) + ".");
            _buildOwner = slot;
            _session = true;
            _closedFrames = 0;
        }

        /// <summary>
        /// Routes UI input by module type: the Input System UI module gets its actions asset
        /// limited to the owner's devices, and the classic module gets OwnerInput as its input
        /// override. Any failure is logged as a warning.
        /// </summary>
        public static void Tick()
        {
            try
            {
                var es = EventSystem.current;
                var module = es != null ? es.currentInputModule : null;
                if (module == null) return;
                int owner = Owner;
                var im = module as InputSystemUIInputModule;
                if (im != null && im.actionsAsset != null)
                {
                    var devs = new List<InputDevice>();
                    var pads = Gamepad.all;
                    int pad = DeviceMap.PadIndex(owner);
                    // A pad index beyond Gamepad.all adds no pad.
                    if (!DeviceMap.IsKbm(owner) && pad >= 0 && pad < pads.Count)
                        devs.Add(pads[pad]);
                    // Keyboard and mouse join the list unless they belong to
                    // the other player.
                    int other = 1 - owner;
                    // With owner 0 on a pad and player 1 on keyboard+mouse, only the pad is
                    // listed; with owner 1 on keyboard+mouse, the pad step adds nothing and the
                    // keyboard and mouse are listed.
                    if (!DeviceMap.IsKbm(other))
                    {
                        if (Keyboard.current != null) devs.Add(Keyboard.current);
                        if (Mouse.current != null) devs.Add(Mouse.current);
                    }
                    // For owner 0 with device ids 5, 1 and 2, the signature is "0:5,1,2".
                    string sig = owner + ":" + string.Join(",",
                        devs.Select(d => d.deviceId.ToString()).ToArray());
                    if (sig == _applied && _asset == im.actionsAsset) return;
                    _applied = sig;
                    _asset = im.actionsAsset;
                    // Scope the whole action set to the owner's devices.
                    _asset.devices = new ReadOnlyArray<InputDevice>(devs.ToArray());
                    SplitScreenPlugin.Log.LogInfo("Menu navigation now follows Player "
                        + (owner + 1) + " (" + devs.Count + " device(s)).");
                    return;
                }
                var sa = module as StandaloneInputModule;
                if (sa != null)
                {
                    // OwnerInput is installed once per module instance; a different module
                    // triggers a fresh capture of that module's current override.
                    if (_ownerInput == null || _oldModule != sa)
                    {
                        _oldModule = sa;
                        _oldOverride = sa.inputOverride;
                        // An OwnerInput already on the module's GameObject is reused rather than
                        // adding a second one.
                        _ownerInput = sa.gameObject.GetComponent<OwnerInput>()
                            ?? sa.gameObject.AddComponent<OwnerInput>();
                        sa.inputOverride = _ownerInput;
                        SplitScreenPlugin.Log.LogInfo("Menu navigation (classic module) now follows the menu owner.");
                    }
                    // The owner is updated on every tick, so the override follows session changes.
                    _ownerInput.Owner = owner;
                }
            }
            catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Menu navigation routing failed: " + e.Message); }
        }

        public static void Reset()
        {
            // Null devices lift the restriction so the asset uses all devices again; each restore
            // has its own try, so one failure does not skip the other.
            try { if (_asset != null) _asset.devices = null; } catch { }
            try { if (_oldModule != null) _oldModule.inputOverride = _oldOverride; } catch { }
            _asset = null;
            _applied = "";
            _oldModule = null;
            _oldOverride = null;
            _buildOwner = 0;
            _session = false;
            _closedFrames = 0;
        }
    }

    // ── Build menu ownership ─────────────────────────────────────────────
    // Opening, toggling and closing the build menu belong to the player who
    // opened it. Player 2's open requests go to P2Build; another player's
    // attempt on an owned menu is dropped.
    [HarmonyPatch]
    internal static class BuildMenuOwnerPatch
    {
        /// <summary>
        /// Prefix writes these and Postfix reads and resets them for the same Hud call.
        /// </summary>
        private static bool _wasOpen;
        private static bool _closing;
        private static int _openedBy = -1;
        /// <summary>
        /// Looked up once; if either field is missing, Postfix skips re-showing the build UI.
        /// </summary>
        private static readonly FieldInfo _buildHud = Refl.Field(typeof(Hud), "m_buildHud");
        private static readonly FieldInfo _selWindow = Refl.Field(typeof(Hud), "m_pieceSelectionWindow");

        private static bool Prepare() { return TargetMethods().Any(); }
        /// <summary>
        /// Keeps Hud methods whose names mention PieceSelection or BuildUi and start with Toggle,
        /// Show, Open, Hide, Close or OnClose, so a name like TogglePieceSelection passes and
        /// IsPieceSelectionVisible is dropped.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Hud)))
            {
                string n = m.Name;
                if (!(n.Contains("PieceSelection") || n.Contains("BuildUi"))
                    || n.StartsWith("Is") || n.StartsWith("Get") || n.StartsWith("In"))
                    continue;
                if (n.StartsWith("Toggle") || n.StartsWith("Show") || n.StartsWith("Open")
                    || n.StartsWith("Hide") || n.StartsWith("Close") || n.StartsWith("OnClose"))
                    yield return m;
            }
        }

        private static bool IsOpening(string name)
        {
            return name.StartsWith("Toggle") || name.StartsWith("Show") || name.StartsWith("Open");
        }

        private static bool Prefix(MethodBase __originalMethod)
        {
            // Without a second player, the original method runs unchanged.
            if (!LocalPlayerManager.Joined || LocalPlayerManager.Players[1] == null) return true;
            int slot = MenuNav.ActingSlot;
            string name = __originalMethod.Name;
            // Player 2 never runs the Hud method: open requests go to P2Build.RequestOpen and
            // hides or closes are dropped.
            if (slot == 1)
            {
                if (IsOpening(name)) P2Build.RequestOpen();
                return false;
            }
            bool open = MenuNav.SessionOpen || MenuNav.RawBuildVisible();
            _wasOpen = open;
            // A non-owner's call on an open session is skipped; hide or close attempts are dropped
            // silently and the others are reported through SplitCheck.Blocked.
            if (open && MenuNav.SessionOpen && slot != MenuNav.Owner)
            {
                if (!name.StartsWith("Hide") && !name.StartsWith("Close") && !name.StartsWith("OnClose"))
                    SplitCheck.Blocked("P" + (slot + 1) + "'s input tried to " + name
                        + " P" + (MenuNav.BuildOwnerRaw + 1) + "'s build menu");
                return false;
            }
            bool opening = IsOpening(name);
            // The first opener becomes the owner, and _openedBy marks that this call started the
            // session.
            if (opening && !MenuNav.SessionOpen)
            {
                MenuNav.NoteBuildMenuOpenedBy(slot);
                _openedBy = slot;
            }
            // Any non-opening method closes, and so does a Toggle when a session already existed:
            // a fresh Toggle sets _openedBy and is not closing, while a second Toggle by the owner
            // finds _openedBy at -1 and is.
            _closing = !opening || (name.StartsWith("Toggle") && MenuNav.SessionOpen && _openedBy < 0);
            return true;
        }

        private static void Postfix(bool __runOriginal)
        {
            // The session ends only if the original ran, the call was a closing one, the menu was
            // open beforehand and the raw check now finds it hidden.
            if (__runOriginal && _closing && _wasOpen && !MenuNav.RawBuildVisible())
                MenuNav.NoteBuildMenuClosed("closed by its owner");
            _closing = false;
            // _openedBy is cleared before anything else so it never carries into the next call;
            // the build HUD and selection window are re-activated only when it was 1.
            int opener = _openedBy;
            _openedBy = -1;
            if (opener != 1 || Hud.instance == null || _buildHud == null || _selWindow == null) return;
            try
            {
                var window = _selWindow.GetValue(Hud.instance) as GameObject;
                var buildHud = _buildHud.GetValue(Hud.instance) as GameObject;
                if (buildHud != null && !buildHud.activeSelf) buildHud.SetActive(true);
                if (window != null && !window.activeSelf) window.SetActive(true);
            }
            catch { }
        }
    }

    // Inside a player context the build menu reads as visible only to its
    // owner; Player 2 never sees Player 1's shared build UI as open.
    [HarmonyPatch]
    internal static class BuildMenuVisiblePatch
    {
        /// <summary>
        /// Only parameterless bool overloads are patched; a missing name is skipped.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var n in new[] { "IsPieceSelectionVisible", "InBuildUi" })
            {
                var m = Refl.DeclaredMethod(typeof(Hud), n, Type.EmptyTypes);
                if (m != null && m.ReturnType == typeof(bool)) yield return m;
            }
        }

        private static void Postfix(ref bool __result)
        {
            // Only true answers change, and never for raw queries, without a second player or
            // outside a player context.
            if (!__result || MenuNav.RawDepth > 0 || !LocalPlayerManager.Joined
                || LocalPlayerManager.Players[1] == null) return;
            if (LocalPlayerManager.Depth == 0) return;
            // In Player 2's context the menu always reads hidden; in Player 1's context it reads
            // hidden while the session belongs to Player 2.
            if (LocalPlayerManager.ActiveSlot == 1) __result = false;
            else if (MenuNav.SessionOpen && LocalPlayerManager.ActiveSlot != MenuNav.Owner) __result = false;
        }
    }

    // The build menu's piece/category callbacks run as the menu's owner.
    [HarmonyPatch]
    internal static class BuildMenuCallbackContextPatch
    {
        private static bool Prepare() { return TargetMethods().Any(); }
        /// <summary>
        /// Instance methods starting with On that mention Piece or Category, plus SelectPiece and
        /// TryShowBuildPieceAuthorInfo.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Hud)))
            {
                if (m.IsStatic) continue;
                string n = m.Name;
                bool ui = (n.StartsWith("On") && (n.Contains("Piece") || n.Contains("Category")))
                    || n == "SelectPiece" || n == "TryShowBuildPieceAuthorInfo";
                if (ui) yield return m;
            }
        }

        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on these methods, so they too
        /// run in the owner's context.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(out bool __state)
        {
            __state = false;
            // The owner's context is entered only when the players are joined, no context is
            // active yet, a second player exists and a session is open; __state records the entry.
            if (!(LocalPlayerManager.Joined && LocalPlayerManager.Depth <= 0)
                || LocalPlayerManager.Players[1] == null) return;
            if (!MenuNav.SessionOpen) return;
            LocalPlayerManager.Enter(MenuNav.Owner);
            __state = true;
        }
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // A Harmony finalizer runs even when the method throws, so every Enter is paired with
            // an Exit; returning the exception passes it on unchanged.
            if (__state) LocalPlayerManager.Exit();
            return __exception;
        }
    }
}
