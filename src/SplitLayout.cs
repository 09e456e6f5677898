/*
 * Splits the screen between two local players by giving each a normalized half-screen rectangle,
 * then routing the world views and the UI canvases into those halves. Rebuild tears everything
 * down and starts over. It either composites both views on an overlay canvas or simply sets camera
 * rects, then wraps the HUD and inventory canvases with HalfWrap. Tick rebuilds after a resolution
 * change, and Reassert, run from the Harmony postfix after GameCamera.LateUpdate, re-applies
 * camera aspect and rects every frame. HudMirror draws the HUD canvas through an off-screen camera
 * into a texture, once for Player 1 and then again for Player 2 with her data swapped in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimLocalCoop
{
    /// <summary>
    /// Two-player split-screen layout. Player 1 is shown from the game's own picture (or her
    /// camera draws straight into her half); Player 2 renders into RT1 via the secondary camera.
    /// Also wraps the HUD and inventory canvases into the players' halves.
    /// </summary>
    internal static class SplitLayout
    {
        /// <summary>
        /// Set by ApplyAll and Rebuild and cleared by Reset; while false, ViewportFor returns the
        /// full screen and Tick and Reassert do nothing.
        /// </summary>
        public static bool Active;                 // split or full screen
        /// <summary>
        /// Created in BuildViews at the size of Player 2's half and released in Teardown; stays
        /// null in ScreenRect mode.
        /// </summary>
        public static RenderTexture Rt1;           // Player 2's picture
        private static Camera _main;
        /// <summary>
        /// Screen size seen by the last Rebuild; Tick compares against it to detect a resize.
        /// </summary>
        private static int _w, _h;
        /// <summary>
        /// True only when GameFramebuffer mode was requested and a Player 1 source was found; it
        /// selects the composited branch in Reassert.
        /// </summary>
        private static bool _useGameFb;
        private static RawImage _gameRaw;          // the game's own view RawImage (P1 source)
        /// <summary>
        /// Records which Reassert branch ran last, so the switch is logged and the aspect reset
        /// once rather than every frame.
        /// </summary>
        private static bool _nativeMode;
        // the composited picture (overlay canvas with both player views)
        private static GameObject _viewsGo;
        private static RawImage _p1Raw, _p2Raw;
        /// <summary>
        /// Created lazily once and kept across rebuilds, since Teardown never clears it.
        /// </summary>
        private static Material _blitMat;          // "Hidden/BlitCopy"

        public static int UiLayer { get { return LayerMask.NameToLayer("UI"); } }

        public static Camera MainCam
        {
            get
            {
                // Unity's overloaded null comparison treats a destroyed camera as null, so a
                // replaced GameCamera is fetched again.
                if (_main == null && GameCamera.instance != null)
                    _main = GameCamera.instance.GetComponent<Camera>();
                return _main;
            }
        }

        /// <summary>Debug/diagnostic summary of the active frame configuration.</summary>
        public static string Describe()
        {
            Texture src = P1Source();
            return (_useGameFb ? "GameFB" : "ScreenRect")
                + " P1src=" + (src != null ? src.name + " " + src.width + "x" + src.height : "none")
                + " P2rt=" + (Rt1 != null ? Rt1.width + "x" + Rt1.height : "none")
                + " P1aspect=" + (MainCam != null ? MainCam.aspect.ToString("F2") : "?")
                + " HudMirror=" + HudMirror.Active
                + " InvOwner=P" + (LocalPlayerManager.InventoryOwner + 1);
        }

        /// <summary>
        /// Rects are normalized with the origin at the bottom-left. SideBySide gives slot 0 the
        /// left half; otherwise slot 0 gets the top half (y from 0.5), and any other slot gets the
        /// remaining half. At 1920x1080 stacked, slot 0 covers pixel rows 540 to 1080.
        /// </summary>
        public static Rect HalfFor(int slot)
        {
            if (SplitScreenPlugin.Mode.Value == SplitMode.SideBySide)
                return slot == 0 ? new Rect(0, 0, 0.5f, 1) : new Rect(0.5f, 0, 0.5f, 1);
            return slot == 0 ? new Rect(0, 0.5f, 1, 0.5f) : new Rect(0, 0f, 1, 0.5f);
        }

        public static Rect ViewportFor(int slot)
        {
            // Lets callers use the same code whether or not the split is on.
            if (!Active) return new Rect(0, 0, 1, 1);
            return HalfFor(slot);
        }

        public static void ApplyAll()
        {
            Active = true;
            Rebuild();
        }

        private static void Rebuild()
        {
            // Recorded first so Tick sees the current size and does not trigger another rebuild.
            _w = Screen.width;
            _h = Screen.height;
            Teardown();
            // Set after Teardown and before the builders below, so every ViewportFor call they
            // make returns a half rather than the full screen.
            Active = true;
            // Must run before the mode test, which depends on _gameRaw.
            FindGameViewport();
            Camera mainCam = MainCam;
            // Either source is enough here, but a found RawImage may still have no texture;
            // Reassert then uses its native branch.
            _useGameFb = SplitScreenPlugin.Frame.Value == FrameMode.GameFramebuffer
                         && mainCam != null && (_gameRaw != null || mainCam.targetTexture != null);
            if (SplitScreenPlugin.Frame.Value == FrameMode.GameFramebuffer && !_useGameFb)
                SplitScreenPlugin.Log.LogWarning("Game framebuffer not found; falling back to ScreenRect mode.");
            if (_useGameFb) BuildViews(); else ApplyCameraRects();

            // Player 2's HUD mirror when selected; otherwise Player 1's HUD may be fitted to her half.
            if (!(SplitScreenPlugin.Player2Hud.Value == P2HudMode.Mirror && HudMirror.Start()))
            {
                // Reached when mirror mode is not selected or HudMirror.Start fails; with a
                // running mirror, Player 1's HUD is not fitted.
                if (SplitScreenPlugin.P1Hud.Value == HudMode.FitToViewport) FitHud();
            }

            // These copies are created before WrapInventory, which reads InvClone.Active to choose
            // the owner half and to wrap the second GUI.
            if (SplitScreenPlugin.SeparateInventories.Value) InvClone.Create();
            if (SplitScreenPlugin.PerPlayerNameplates.Value) NameplateCopy.Create();
            GrassCopy.Create();
            RadialCopy.Create();
            if (!RadialCopy.Active) RadialState.Scan();     // vanilla radial → per-slot panels
            WrapInventory();
            if (InvClone.Active)
                UiContext.Setup(InvClone.Gui1, InvClone.Gui2);
            // A failure here is only logged, so the final Reassert still applies the layout.
            try { BuildUiContext.Setup(); }
            catch (Exception e) { SplitScreenPlugin.Log.LogWarning("Build UI routing failed: " + e.Message); }
            // Applies camera aspect and rects now instead of waiting for the next LateUpdate.
            Reassert();
        }

        public static void Tick()
        {
            if (!Active) return;
            // Texture sizes and aspects come from Screen size, so a resize needs a full rebuild.
            if (Screen.width != _w || Screen.height != _h) Rebuild();
        }

        public static void Reset()
        {
            // Teardown leaves Active alone, so it is cleared here to return ViewportFor to full
            // screen.
            Teardown();
            Active = false;
            Camera c = MainCam;
            if (c != null) { c.ResetAspect(); c.rect = new Rect(0, 0, 1, 1); }
        }

        private static void Teardown()
        {
            RadialState.Clear();
            HudMirror.Stop();
            DragPanels.RemoveAll();
            HudWrap.Unwrap();
            InvWrap.Unwrap();
            InvWrap2.Unwrap();
            MouseUse.Reset();
            MenuNav.Reset();
            UiContext.Clear();
            BuildUiContext.Clear();
            InvClone.Destroy();
            NameplateCopy.Ui.Destroy();
            GrassCopy.Destroy();
            RadialCopy.Destroy();
            // No owner equals -1, so the next Reassert re-anchors the shared inventory wrapper.
            _invSlotApplied = -1;
            // restore the secondary camera if we changed it
            Camera scam = SecondaryCamera.Instance != null ? SecondaryCamera.Instance.Cam : null;
            if (scam != null)
            {
                scam.targetTexture = null;
                scam.rect = new Rect(0, 0, 1, 1);
            }
            if (_viewsGo != null) UnityEngine.Object.Destroy(_viewsGo);
            _viewsGo = null; _p1Raw = null; _p2Raw = null;
            // Release frees the GPU surface before the object itself is destroyed.
            if (Rt1 != null) { Rt1.Release(); UnityEngine.Object.Destroy(Rt1); Rt1 = null; }
            Camera cam = MainCam;
            // ResetAspect undoes the aspect override set in Reassert, letting the camera compute
            // it again.
            if (cam != null) { cam.ResetAspect(); cam.rect = new Rect(0, 0, 1, 1); }
            _gameRaw = null;
            _useGameFb = false;
            _nativeMode = false;
        }

        /// <summary>The game's own full-screen view RawImage ('Scaled 3D Viewport' canvas) -
        /// Player 1's picture source.</summary>
        private static void FindGameViewport()
        {
            // Among root canvases with this exact name, the first RawImage is taken, including
            // inactive ones. A later active image replaces an inactive choice, so the first active
            // image wins; if none is active, the first found is kept.
            _gameRaw = null;
            foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!c.isRootCanvas || c.gameObject.name != "Scaled 3D Viewport") continue;
                foreach (RawImage ri in c.GetComponentsInChildren<RawImage>(true))
                {
                    SplitScreenPlugin.Log.LogInfo("Game viewport RawImage '" + ri.name
                        + "' active=" + ri.isActiveAndEnabled
                        + " tex=" + (ri.texture != null ? ri.texture.name + " " + ri.texture.width + "x" + ri.texture.height : "none"));
                    if (_gameRaw == null || (!_gameRaw.isActiveAndEnabled && ri.isActiveAndEnabled))
                        _gameRaw = ri;
                }
            }
        }

        private static Texture P1Source()
        {
            // Prefers the game's displayed texture, then the main camera's target; a null result
            // puts Reassert into native mode.
            if (_gameRaw != null && _gameRaw.texture != null) return _gameRaw.texture;
            Camera cam = MainCam;
            return cam != null ? cam.targetTexture : null;
        }

        /// <summary>
        /// The image fills vp through anchors with zero offsets; for example, (0, 0.5, 1, 0.5)
        /// anchors from (0, 0.5) to (1, 1), the top half.
        /// </summary>
        private static RawImage MakeRaw(Transform parent, string name, Rect vp, Texture tex)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = UiLayer;
            go.transform.SetParent(parent, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMin = vp.min; r.anchorMax = vp.max;
            r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
            RawImage raw = go.AddComponent<RawImage>();
            raw.texture = tex;
            // Keeps the view quad from intercepting UI clicks.
            raw.raycastTarget = false;
            if (_blitMat != null) raw.material = _blitMat;
            return raw;
        }

        private static void BuildViews()
        {
            Camera p2Cam = SecondaryCamera.Instance != null ? SecondaryCamera.Instance.Cam : null;
            // Returns with no view canvas and no Rt1, so Reassert later finds _p1Raw null.
            if (p2Cam == null) { SplitScreenPlugin.Log.LogError("P2 camera missing."); return; }
            Rect vp = ViewportFor(1);
            // At 1920x1080 side by side this gives 960x1080, and stacked gives 1920x540; 16 is the
            // floor for either side.
            int texW = Mathf.Max(16, Mathf.RoundToInt(Screen.width * vp.width));
            int texH = Mathf.Max(16, Mathf.RoundToInt(Screen.height * vp.height));
            Rt1 = new RenderTexture(texW, texH, 24, RenderTextureFormat.ARGB32);
            Rt1.name = "SplitScreen_P2_RT";
            // QualitySettings reports 0 when MSAA is off, while a RenderTexture needs at least 1
            // sample.
            Rt1.antiAliasing = Mathf.Max(1, QualitySettings.antiAliasing);
            Rt1.Create();
            // Player 2 renders the whole world into RT1 (its aspect matches her half)
            p2Cam.rect = new Rect(0, 0, 1, 1);
            p2Cam.targetTexture = Rt1;
            if (_blitMat == null)
            {
                Shader sh = Shader.Find("Hidden/BlitCopy");
                if (sh != null) _blitMat = new Material(sh);
            }
            // BOTH players shown by our own quads - Player 1 from the game's picture,
            // Player 2 from RT1, on an overlay canvas.
            _viewsGo = new GameObject("SplitScreen_Views", typeof(RectTransform));
            _viewsGo.layer = UiLayer;
            Canvas canvas = _viewsGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay canvas with a higher sorting order draws over overlay
            // canvases with a lower order.
            canvas.sortingOrder = 50;
            // The source may still be null here; Reassert fills in the texture each frame.
            _p1Raw = MakeRaw(_viewsGo.transform, "P1View", ViewportFor(0), P1Source());
            _p2Raw = MakeRaw(_viewsGo.transform, "P2View", vp, Rt1);
        }

        /// <summary>Called every frame from the GameCamera.LateUpdate postfix.</summary>
        public static void Reassert()
        {
            // Keeps work down each frame by writing each property only when it differs from the
            // wanted value.
            if (!Active) return;
            Camera cam = MainCam;
            if (cam == null) return;
            if (_useGameFb)
            {
                Rect vp = ViewportFor(0);
                Texture src = P1Source();
                if (src != null)
                {
                    // managed geometry: squeeze the game's own frame into her half. aspect + full
                    // rect means Player 1's image is EXACTLY the whole game image at her window size.
                    if (_nativeMode)
                    {
                        _nativeMode = false;
                        SplitScreenPlugin.Log.LogInfo("Rendering: scaled - Player 1 shown from the game's picture.");
                    }
                    // The aspect of Player 1's half in pixels, e.g. 960/1080 ≈ 0.89 side by side
                    // at 1920x1080, or 1920/540 ≈ 3.56 stacked. Max(1f) keeps the divisor
                    // positive.
                    float targetAspect = Screen.width * vp.width / Mathf.Max(1f, Screen.height * vp.height);
                    if (!Mathf.Approximately(cam.aspect, targetAspect)) cam.aspect = targetAspect;
                    // With a full rect and the half's aspect, the game renders a whole frame
                    // shaped like her half, which the P1 quad then shows undistorted.
                    if (cam.rect != new Rect(0, 0, 1, 1)) cam.rect = new Rect(0, 0, 1, 1);
                    if (_p1Raw != null)
                    {
                        if (!_p1Raw.enabled) _p1Raw.enabled = true;
                        if (_p1Raw.texture != src) _p1Raw.texture = src;
                        // Copies the region the game itself samples, so the quad crops the texture
                        // the same way.
                        if (_gameRaw != null) _p1Raw.uvRect = _gameRaw.uvRect;
                    }
                }
                else
                {
                    // native geometry: the camera draws her picture straight into her half of the
                    // real screen.
                    if (!_nativeMode)
                    {
                        _nativeMode = true;
                        // Drops the squeezed aspect so the camera's aspect follows its half-screen
                        // rect again.
                        cam.ResetAspect();
                        SplitScreenPlugin.Log.LogInfo("Rendering: native - Player 1's camera draws straight into its half.");
                    }
                    if (cam.rect != vp) cam.rect = vp;
                    // Hidden so the quad does not cover the camera's direct picture.
                    if (_p1Raw != null && _p1Raw.enabled) _p1Raw.enabled = false;
                }
            }
            else
            {
                // In ScreenRect mode both cameras' rects are reapplied every frame.
                ApplyCameraRects();
            }
            // reassert the vanilla radial's placement
            RadialState.Reassert();
            // follow the inventory owner with the shared inventory's wrapper
            int owner = LocalPlayerManager.InventoryOwner;
            // Only the shared inventory follows its owner; with a clone, each GUI keeps a fixed
            // half. _invSlotApplied limits re-anchoring to owner changes.
            if (InvWrap.Wrapped && !InvClone.Active && owner != _invSlotApplied)
            {
                InvWrap.SetViewport(ViewportFor(owner));
                _invSlotApplied = owner;
            }
        }

        public static void ApplyCameraRects()
        {
            // Sets Player 1's camera to half 0 and the secondary camera to half 1; both return to
            // full screen once Active is false.
            if (MainCam != null) MainCam.rect = ViewportFor(0);
            if (SecondaryCamera.Instance != null) SecondaryCamera.Instance.Cam.rect = ViewportFor(1);
        }

        private static void FitHud()
        {
            Hud hud = Hud.instance;
            if (hud == null) { SplitScreenPlugin.Log.LogWarning("Hud.instance is null; P1 HUD left as is."); return; }
            // Scale 1 keeps the HUD at full size inside her half.
            HudWrap.Wrap(hud.transform as RectTransform, ViewportFor(0), 1f);
        }

        private static void WrapInventory()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) { SplitScreenPlugin.Log.LogWarning("InventoryGui.instance is null; inventory left full-screen."); return; }
            Canvas c = gui.GetComponentInParent<Canvas>();
            if (c == null) { SplitScreenPlugin.Log.LogWarning("No Canvas above InventoryGui; inventory left full-screen."); return; }
            c = c.rootCanvas;
            // Clamped to 0.3–1, so a setting of 1.5 becomes 1 and 0.1 becomes 0.3.
            float scale = Mathf.Clamp(SplitScreenPlugin.InventoryScale.Value, 0.3f, 1f);
            // With a clone, the primary GUI belongs to Player 1 and the clone's GUI is placed in
            // half 1 below.
            int owner = InvClone.Active ? 0 : LocalPlayerManager.InventoryOwner;
            // The root canvas is wrapped because HalfWrap moves the root's direct children.
            InvWrap.Wrap(c.transform as RectTransform, ViewportFor(owner), scale);
            _invSlotApplied = owner;
            SplitScreenPlugin.Log.LogInfo("Inventory canvas '" + c.name + "' wrapped.");
            DragPanels.Attach(gui);
            if (InvClone.Active)
            {
                Canvas c2 = InvClone.Gui2.GetComponentInParent<Canvas>();
                if (c2 != null)
                {
                    InvWrap2.Wrap(c2.rootCanvas.transform as RectTransform, ViewportFor(1), scale);
                    DragPanels.Attach(InvClone.Gui2);
                }
            }
        }

        /// <summary>
        /// -1 means no inventory half has been applied yet.
        /// </summary>
        private static int _invSlotApplied = -1;
        /// <summary>
        /// One wrapper per wrapped canvas: the HUD, the primary inventory, and the clone's second
        /// inventory GUI.
        /// </summary>
        public static readonly HalfWrap HudWrap = new HalfWrap();
        public static readonly HalfWrap InvWrap = new HalfWrap();
        public static readonly HalfWrap InvWrap2 = new HalfWrap();
    }

    /// <summary>Reparents a canvas's root children into a wrapper child so the whole UI subtree can be
    /// scaled and re-viewported as a unit.</summary>
    internal class HalfWrap
    {
        private RectTransform _root;
        private RectTransform _wrap;
        private readonly List<Transform> _kids = new List<Transform>();

        public bool Wrapped { get { return _wrap != null; } }
        public RectTransform Wrapper { get { return _wrap; } }

        public void Wrap(RectTransform root, Rect vp, float scale)
        {
            // Unwrapping first keeps a repeated Wrap from nesting wrappers.
            Unwrap();
            if (root == null) return;
            GameObject go = new GameObject("SplitScreen_Wrapper", typeof(RectTransform));
            go.layer = root.gameObject.layer;
            _wrap = go.GetComponent<RectTransform>();
            _wrap.SetParent(root, false);
            _wrap.pivot = new Vector2(0.5f, 0.5f);
            // The centre pivot makes scaling shrink the content toward the middle of the half; 0.5
            // halves it in both directions.
            _wrap.localScale = new Vector3(scale, scale, 1f);
            SetViewport(vp);
            _root = root;
            _kids.Clear();
            // Children are collected first because reparenting while enumerating root would change
            // the set being walked. The wrapper, already a child, is skipped, and the list keeps
            // the original sibling order.
            foreach (Transform t in root) if (t != _wrap) _kids.Add(t);
            // worldPositionStays false keeps each child's local layout, so it is laid out against
            // the wrapper's rect as it was against the root's.
            foreach (Transform t in _kids) t.SetParent(_wrap, false);
        }

        public void SetViewport(Rect vp)
        {
            // A no-op until Wrap has created the wrapper.
            if (_wrap == null) return;
            _wrap.anchorMin = vp.min;
            _wrap.anchorMax = vp.max;
            _wrap.offsetMin = Vector2.zero;
            _wrap.offsetMax = Vector2.zero;
        }

        /// <summary>Restore the children to the canvas root (in their original order) and dispose the wrapper.</summary>
        public void Unwrap()
        {
            if (_wrap == null) return;
            if (_root != null)
            {
                for (int i = 0; i < _kids.Count; i++)
                {
                    // Children destroyed since wrapping compare as null and are skipped.
                    if (_kids[i] == null) continue;
                    _kids[i].SetParent(_root, false);
                    // Each child is appended, then moved to its old index. The clamp keeps the
                    // index in range when skipped children leave fewer siblings. The wrapper is
                    // left after the restored children.
                    _kids[i].SetSiblingIndex(Mathf.Min(i, _root.childCount - 1));
                }
            }
            _kids.Clear();
            // Object.Destroy takes effect at the end of the frame, so the empty wrapper stays a
            // child until then.
            UnityEngine.Object.Destroy(_wrap.gameObject);
            _wrap = null;
            _root = null;
        }
    }

    /// <summary>Renders a second HUD pass for Player 2 (HUD mirror). The HUD canvas is
    /// re-targeted to a render-to-texture camera that renders it into RT2, which a view canvas
    /// at the HUD's sorting order draws on screen. Instance-data swaps (HotbarState) keep it
    /// showing Player 2's game state for her pass and are swapped back after the render.</summary>
    internal static class HudMirror
    {
        /// <summary>
        /// Set only when Start succeeds; SplitLayout.Describe reports it.
        /// </summary>
        public static bool Active;
        private static Canvas _canvas;
        /// <summary>
        /// These three save the HUD canvas settings that Stop restores.
        /// </summary>
        private static RenderMode _prevMode;
        private static Camera _prevCam;
        private static float _prevPlane;
        private static GameObject _camGo;
        private static GameObject _viewsGo;
        private static Camera _cam;
        private static RenderTexture _rt;
        /// <summary>
        /// Reflection handle to Hud.Update; when it is null, Start refuses to run the mirror.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _hudUpdate = Refl.Method(typeof(Hud), "Update");
        // extra HUD-update components (hotbars) with their Update methods, enumerated at Start
        // by type name
        private static readonly List<KeyValuePair<Component, System.Reflection.MethodInfo>> _extra
            = new List<KeyValuePair<Component, System.Reflection.MethodInfo>>();
        public static List<KeyValuePair<Component, System.Reflection.MethodInfo>> Bars { get { return _extra; } }
        /// <summary>
        /// Set after one exception in Player 2's pass, which stops her pass until the next Start.
        /// </summary>
        private static bool _p2Failed;
        /// <summary>
        /// True only while her update calls run between Enter(1) and Exit.
        /// </summary>
        public static bool InP2Pass;

        // canvas groups managed via alpha, saved and restored per pass
        private static List<CanvasGroup> _groups;
        /// <summary>
        /// _a1 holds Player 1's alphas, saved before each frame's passes; _a2 holds Player 2's
        /// alphas from her last pass.
        /// </summary>
        private static float[] _a1, _a2;
        private static bool _a2Set;

        private static void InitGroups()
        {
            // Runs once per Start, because Start resets _groups to null. Groups managed by the
            // radial classes are excluded, so alpha swaps do not fight their visibility.
            if (_groups != null || _canvas == null) return;
            _groups = _canvas.GetComponentsInChildren<CanvasGroup>(true)
                .Where(g => g != null && !RadialCopy.Manages(g) && !RadialState.Manages(g)).ToList();
            // _a2 holds pass 2's last-known alpha state once it has been saved
            _a1 = new float[_groups.Count]; _a2 = new float[_groups.Count]; _a2Set = false;
        }

        private static void SaveAlpha(float[] a)
        {
            // Array indexes match _groups; destroyed groups are skipped.
            for (int i = 0; i < _groups.Count; i++) if (_groups[i] != null) a[i] = _groups[i].alpha;
        }

        private static void LoadAlpha(float[] a)
        {
            for (int i = 0; i < _groups.Count; i++) if (_groups[i] != null) _groups[i].alpha = a[i];
        }

        public static bool Start()
        {
            // Clears any previous mirror. Returning false makes SplitLayout fall back to fitting
            // Player 1's HUD.
            Stop();
            Hud h = Hud.instance;
            if (h == null || _hudUpdate == null)
            {
                SplitScreenPlugin.Log.LogWarning("HUD mirror unavailable (Hud or Hud.Update not found); using the simple P2 HUD.");
                return false;
            }
            Canvas c = h.GetComponent<Canvas>();
            if (c == null) c = h.GetComponentInParent<Canvas>();
            if (c == null) { SplitScreenPlugin.Log.LogWarning("HUD mirror: no canvas found."); return false; }
            c = c.rootCanvas;
            _canvas = c;
            // Saved before anything below changes the canvas.
            _prevMode = c.renderMode; _prevCam = c.worldCamera; _prevPlane = c.planeDistance;
            int order = c.sortingOrder;

            // Full screen size, so each pass draws into its half of the texture and the
            // full-screen view shows it pixel for pixel.
            _rt = new RenderTexture(Mathf.Max(16, Screen.width), Mathf.Max(16, Screen.height), 16, RenderTextureFormat.ARGB32);
            _rt.name = "SplitScreen_HUD_RT";
            _rt.Create();

            _camGo = new GameObject("SplitScreen_HudMirrorCam");
            _cam = _camGo.AddComponent<Camera>();
            // A disabled camera renders only through the explicit Render calls below.
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // A transparent clear lets the view image lay the HUD over the world picture.
            _cam.backgroundColor = new Color(0, 0, 0, 0);
            // Only the HUD canvas's layer is drawn.
            _cam.cullingMask = 1 << c.gameObject.layer;
            _cam.orthographic = true;
            _cam.orthographicSize = 1f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 20f;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            _cam.targetTexture = _rt;
            _cam.rect = SplitLayout.ViewportFor(0);

            // Re-target the HUD canvas to the mirror camera (screen space, camera 5 away).
            c.renderMode = RenderMode.ScreenSpaceCamera;
            c.worldCamera = _cam;
            c.planeDistance = 5f;

            _viewsGo = new GameObject("SplitScreen_HudViews", typeof(RectTransform));
            _viewsGo.layer = SplitLayout.UiLayer;
            Canvas vc = _viewsGo.AddComponent<Canvas>();
            vc.renderMode = RenderMode.ScreenSpaceOverlay;
            // Reuses the HUD's sorting order, so the image stacks among other overlay canvases as
            // the HUD did.
            vc.sortingOrder = order;
            GameObject vo = new GameObject("HudView", typeof(RectTransform));
            vo.layer = SplitLayout.UiLayer;
            vo.transform.SetParent(_viewsGo.transform, false);
            RectTransform vr = vo.GetComponent<RectTransform>();
            vr.anchorMin = Vector2.zero; vr.anchorMax = Vector2.one;
            vr.offsetMin = Vector2.zero; vr.offsetMax = Vector2.zero;
            RawImage vi = vo.AddComponent<RawImage>();
            vi.texture = _rt;
            vi.raycastTarget = false;

            // extra hotbars with Update methods
            HotbarState.Reset(_extra);
            _extra.Clear();
            foreach (Component comp in _canvas.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                // Components are matched by type name only, and each is kept only if reflection
                // finds an Update method.
                if (comp.GetType().Name != "HotkeyBar") continue;
                System.Reflection.MethodInfo m = Refl.Method(comp.GetType(), "Update");
                if (m != null) _extra.Add(new KeyValuePair<Component, System.Reflection.MethodInfo>(comp, m));
            }

            _p2Failed = false;
            _groups = null;
            Active = true;
            SplitScreenPlugin.Log.LogInfo("HUD mirror on. Canvas '" + c.name
                + "', hotbars=" + _extra.Count);
            return true;
        }

        public static void Stop()
        {
            // Every resource is null-checked, so Start can call Stop unconditionally.
            if (_canvas != null)
            {
                _canvas.renderMode = _prevMode;
                _canvas.worldCamera = _prevCam;
                _canvas.planeDistance = _prevPlane;
            }
            _canvas = null;
            if (_viewsGo != null) UnityEngine.Object.Destroy(_viewsGo);
            if (_camGo != null) UnityEngine.Object.Destroy(_camGo);
            _viewsGo = null; _camGo = null; _cam = null;
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); _rt = null; }
            // never leave Player 2's icons stuck in a swapped-out state
            HotbarState.Reset(_extra);
            _extra.Clear();
            Active = false;
        }

        /// <summary>True while Player 2's mirror pass must pause: a station session or the raw
        /// build HUD is open, or Player 1 owns the open radial (unless the radial copy is active).</summary>
        private static bool PauseP2()
        {
            // Sessions and the raw build HUD pause her pass even while the radial copy is active.
            if (MenuNav.SessionOpen || MenuNav.RawBuildVisible()) return true;
            if (RadialCopy.Active) return false;
            return RadialState.Open() && RadialState.Owner == 0;
        }

        /// <summary>Renders the HUD passes: Player 1's pass, then Player 2's pass with her
        /// instance data swapped in, or a single Player 2 pass while she owns a station session.</summary>
        public static void Render()
        {
            // Runs only between a successful Start and Stop.
            if (!(Active && _cam != null) || _canvas == null) return;

            // In this branch Player 1's pass is skipped, Hud.Update is not invoked, and errors are
            // swallowed without setting _p2Failed.
            if (LocalPlayerManager.Players[1] != null && MenuNav.SessionOpen && MenuNav.Owner == 1)
            {
                // station session owned by player 2: ONE pass rendered as player 2 - her hotbar
                // swapped and refreshed.
                InitGroups();
                // Swapped before Enter and swapped back in the outer finally, so Player 1's hotbar
                // data returns even if rendering throws.
                HotbarState.SwapToP2(_extra);
                try
                {
                    LocalPlayerManager.Enter(1);
                    try
                    {
                        try
                        {
                            foreach (KeyValuePair<Component, System.Reflection.MethodInfo> kv in _extra)
                                if (kv.Key != null) kv.Value.Invoke(kv.Key, null);
                            HotbarState.RefreshIcons(_extra, LocalPlayerManager.Players[1]);
                        }
                        catch { }
                    }
                    finally { LocalPlayerManager.Exit(); }
                    RadialState.SetPassVisibility(1);       // her open radial, if any
                    RadialCopy.SetPass(1);                  // her vanilla-radial copy
                    Canvas.ForceUpdateCanvases();
                    _cam.rect = SplitLayout.ViewportFor(1);
                    _cam.Render();
                    RadialCopy.SetPass(0);
                }
                finally { HotbarState.SwapBackToP1(_extra); }
                // A screen-space-camera canvas uses this camera as its event camera, so the rect
                // left here decides which half screen points map to. It is half 1 when
                // DeviceMap.IsKbm(1) holds, otherwise half 0.
                _cam.rect = SplitLayout.ViewportFor(DeviceMap.IsKbm(1) ? 1 : 0);
                return;
            }

            InitGroups();
            // Player 1's alphas are saved before either pass, so they can be restored after hers.
            SaveAlpha(_a1);
            RadialState.SetPassVisibility(0);
            RadialCopy.SetPass(0);
            Canvas.ForceUpdateCanvases();
            _cam.rect = SplitLayout.ViewportFor(0);
            _cam.Render();

            Hud hud = Hud.instance;
            if (LocalPlayerManager.Players[1] != null && hud != null && !_p2Failed && !PauseP2())
            {
                // Her first pass starts from Player 1's current alphas; later passes restore her
                // own last state, so fades run separately for each player.
                if (_a2Set) LoadAlpha(_a2); else SaveAlpha(_a2);
                InP2Pass = true;
                HotbarState.SwapToP2(_extra);
                LocalPlayerManager.Enter(1);
                try
                {
                    try
                    {
                        // Runs while LocalPlayerManager.Enter(1) is in effect, so the HUD is
                        // updated for her.
                        _hudUpdate.Invoke(hud, null);                  // her instance data
                        foreach (KeyValuePair<Component, System.Reflection.MethodInfo> kv in _extra)
                            if (kv.Key != null) kv.Value.Invoke(kv.Key, null);
                        HotbarState.RefreshIcons(_extra, LocalPlayerManager.Players[1]);
                        MinimapP2.Update();
                    }
                    catch (Exception e)
                    {
                        _p2Failed = true;
                        // Reflection's Invoke wraps a thrown exception in
                        // TargetInvocationException, so the inner exception is logged when
                        // present.
                        SplitScreenPlugin.Log.LogError("HUD mirror P2 pass failed (P2 HUD disabled): " + (e.InnerException ?? e));
                    }
                }
                finally { LocalPlayerManager.Exit(); InP2Pass = false; }
                // the render happens outside Enter/Exit
                try
                {
                    // Saved after her update, so next frame's pass resumes from it.
                    SaveAlpha(_a2);                                    // pass 2's alpha state
                    _a2Set = true;
                    RadialState.SetPassVisibility(1);                  // her radial as the owner
                    RadialCopy.SetPass(1);
                    Canvas.ForceUpdateCanvases();
                    _cam.rect = SplitLayout.ViewportFor(1);
                    _cam.Render();
                    // Restores Player 1's alphas before the game's own next Hud.Update.
                    LoadAlpha(_a1);
                    RadialCopy.SetPass(0);
                }
                finally { HotbarState.SwapBackToP1(_extra); }
            }

            // As after the session pass, the rect left on the camera follows DeviceMap.IsKbm(1).
            int owner = DeviceMap.IsKbm(1) ? 1 : 0;
            _cam.rect = SplitLayout.ViewportFor(owner);
        }
    }

    /// <summary>Reasserts the split viewports right after GameCamera.LateUpdate so our rects always win.</summary>
    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCameraPatch
    {
        private static void Postfix()
        {
            // Harmony runs this postfix after each GameCamera.LateUpdate, so rects and aspect
            // changed by the game that frame are overwritten.
            if (SplitLayout.Active) SplitLayout.Reassert();
        }
    }
}
