// Stand-in for Unity's core services (Time, Screen, Cursor, legacy Input, layers, flat-ground physics,
// cameras and canvases that record what they would draw, textures, audio that plays nothing).
// Not the real Unity: nothing is rendered and no sound is made.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime = 1f / 60f;
        public static bool inFixedTimeStep { get; internal set; }
        internal static void Advance()
        {
            frameCount++;
            // Every frame lasts exactly 1/60 s and there is no time scale, so scaled and unscaled
            // time stay equal and one fixed step runs per frame. Unity measures real frame time,
            // scales it by Time.timeScale and runs as many fixed steps as the elapsed time needs.
            deltaTime = unscaledDeltaTime = 1f / 60f;
            time += deltaTime; unscaledTime += deltaTime; fixedTime += fixedDeltaTime;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// Takes effect at once and ignores the fullscreen flag; in Unity the new size applies only
        /// after the current frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.None;
        public static bool visible = true;
    }

    public enum KeyCode
    {
        /// <summary>
        /// Holds only some of Unity's key codes, so any other name, such as Keypad0, fails to parse
        /// here.
        /// </summary>
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>The legacy input manager: reads the same keyboard as the Input System stand-in.</summary>
    public static class Input
    {
        public static bool GetKeyDown(KeyCode k) { var c = Keyboard.current?.Key(k); return c != null && c.wasPressedThisFrame; }
        public static bool GetKey(KeyCode k) { var c = Keyboard.current?.Key(k); return c != null && c.isPressed; }
    }

    public static class QualitySettings { public static int antiAliasing = 2; }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "static_solid", "vehicle", "character_net", "character_ghost", "character_noenv", "item", "hitbox", "viewblock" };
        public static int NameToLayer(string n) { return Array.IndexOf(Names, n); }
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    // ---------------- physics: flat ground at y = 0, vertical capsules, trigger boxes ----------------

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody { get { return collider == null ? null : collider.attachedRigidbody; } }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(true); } }
    }
    public class CapsuleCollider : Collider { public float radius = 0.4f, height = 1.85f; public Vector3 center = new Vector3(0, 0.925f, 0); }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Only stored; nothing here moves a body by its velocity, unlike Unity's physics step.
        /// </summary>
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    public static class Physics
    {
        /// <summary>The layer of the flat ground that covers the world at y = 0.</summary>
        public static int GroundLayer { get { return LayerMask.NameToLayer("terrain"); } }
        private static readonly HashSet<(BoxCollider, Collider)> _inside = new HashSet<(BoxCollider, Collider)>();
        /// <summary>
        /// Does nothing, since every query here reads Transform positions directly; in Unity it
        /// pushes pending Transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        private static IEnumerable<CapsuleCollider> Capsules(int mask)
        {
            return Engine.AllComponents().OfType<CapsuleCollider>().Where(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0);
        }

        /// <summary>
        /// Hits only the ground plane and enabled non-trigger capsules, treated as upright
        /// cylinders, and ignores the trigger option. A ground hit has no collider here, whereas in
        /// Unity every hit carries the collider it struck.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default(RaycastHit);
            dir = dir.normalized;
            float best = maxDistance;
            bool found = false;
            if ((layerMask & (1 << GroundLayer)) != 0 && dir.y < 0 && origin.y >= 0)
            {
                float t = origin.y / -dir.y;
                if (t <= best) { best = t; found = true; hit.point = origin + dir * t; hit.normal = Vector3.up; hit.distance = t; hit.collider = null; }
            }
            foreach (var c in Capsules(layerMask))
            {
                // A vertical cylinder: the side, then the top cap.
                var b = c.transform.position + c.center - Vector3.up * (c.height / 2f);
                float ox = origin.x - b.x, oz = origin.z - b.z;
                float a = dir.x * dir.x + dir.z * dir.z, bb = 2 * (ox * dir.x + oz * dir.z), cc = ox * ox + oz * oz - c.radius * c.radius;
                // A ray that starts inside a collider does not hit it.
                if (cc <= 0 && origin.y >= b.y && origin.y <= b.y + c.height) continue;
                float t = float.MaxValue;
                if (cc <= 0) t = 0;
                else if (a > 1e-8f) { float disc = bb * bb - 4 * a * cc; if (disc >= 0) t = (-bb - (float)Math.Sqrt(disc)) / (2 * a); }
                if (t >= 0 && t <= best)
                {
                    var p = origin + dir * t;
                    if (p.y < b.y || p.y > b.y + c.height)
                    {
                        if (dir.y >= 0) continue;
                        t = (origin.y - (b.y + c.height)) / -dir.y; p = origin + dir * t;
                        if (t < 0 || t > best || (p.x - b.x) * (p.x - b.x) + (p.z - b.z) * (p.z - b.z) > c.radius * c.radius) continue;
                    }
                    best = t; found = true; hit.point = p; hit.distance = t; hit.normal = (origin - p).normalized; hit.collider = c;
                }
            }
            return found;
        }

        /// <summary>
        /// Measures horizontal distance from start only, ignoring end's x and z and the trigger
        /// option, while Unity sweeps the full capsule between the two points.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            if ((layerMask & (1 << GroundLayer)) != 0 && Math.Min(start.y, end.y) - radius < 0f) return true;
            foreach (var c in Capsules(layerMask))
            {
                var b = c.transform.position + c.center;
                float dx = b.x - start.x, dz = b.z - start.z;
                float lo = b.y - c.height / 2f, hi = b.y + c.height / 2f;
                bool overlapY = Math.Max(start.y, end.y) + radius > lo && Math.Min(start.y, end.y) - radius < hi;
                if (overlapY && dx * dx + dz * dz < (radius + c.radius) * (radius + c.radius)) return true;
            }
            return false;
        }

        /// <summary>Sends OnTriggerEnter / Stay / Exit to a trigger box's scripts when a body's position enters, stays in or leaves it.</summary>
        internal static void FireTriggers()
        {
            var boxes = Engine.AllComponents().OfType<BoxCollider>().Where(b => b.isTrigger && b.enabled && b.gameObject.activeInHierarchy).ToList();
            var bodies = Engine.AllComponents().OfType<Collider>().Where(c => !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy && c.attachedRigidbody != null).ToList();
            foreach (var box in boxes)
                foreach (var body in bodies)
                {
                    var p = body.attachedRigidbody.position - (box.transform.position + box.center);
                    var s = Vector2.Scale(new Vector2(box.size.x, box.size.z), new Vector2(box.transform.lossyScale.x, box.transform.lossyScale.z)) / 2f;
                    // Tests the body's rigidbody position as a single point and leaves the box's y
                    // size unscaled; Unity reports overlap between the two colliders' volumes.
                    bool inside = Math.Abs(p.x) <= s.x && Math.Abs(p.z) <= s.y && p.y >= -box.size.y / 2f && p.y <= box.size.y / 2f;
                    bool was = _inside.Contains((box, body));
                    string msg = inside ? (was ? "OnTriggerStay" : "OnTriggerEnter") : (was ? "OnTriggerExit" : null);
                    if (inside) _inside.Add((box, body)); else _inside.Remove((box, body));
                    if (msg != null) foreach (var mb in box.GetComponents<MonoBehaviour>()) Engine.Send(mb, msg, body);
                }
            _inside.RemoveWhere(pair => !pair.Item1 || !pair.Item2);
        }
    }

    // ---------------- rendering ----------------

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public class Texture2D : Texture
    {
        private static Texture2D _white;
        public Texture2D(int w, int h) { width = w; height = h; }
        public static Texture2D whiteTexture { get { return _white ?? (_white = new Texture2D(4, 4) { name = "UnityWhite" }); } }
    }
    public enum RenderTextureFormat { ARGB32, Default, DefaultHDR }
    public class RenderTexture : Texture
    {
        public int depth, antiAliasing = 1;
        public RenderTextureFormat format;
        private bool _created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        /// <summary>
        /// Always succeeds and allocates nothing; Unity's Create can return false when the texture
        /// cannot be made.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public void Release() { _created = false; }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) { return new Sprite { texture = t, textureRect = r, name = t == null ? "" : t.name }; }
    }
    public class Shader : Object
    {
        private static readonly string[] BuiltIn = { "Hidden/BlitCopy", "UI/Default", "Standard", "Sprites/Default" };
        /// <summary>
        /// Knows only these four names and makes a new Shader on every call, where Unity returns
        /// the same loaded shader object for a name.
        /// </summary>
        public static Shader Find(string name) { return Array.IndexOf(BuiltIn, name) >= 0 ? new Shader { name = name } : null; }
    }
    public class Material : Object
    {
        public Shader shader;
        public Material(Shader s) { shader = s; name = s == null ? "" : s.name; }
    }
    public class Renderer : Component { public bool enabled = true; }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class LODGroup : Component { }
    public class ParticleSystem : Component { }
    public class Light : Behaviour { }
    public class Animator : Behaviour { public bool fireEvents = true; }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        /// <summary>What each camera drew in the last frame (the stand-in's "screen").</summary>
        public static readonly Dictionary<Camera, List<string>> Rendered = new Dictionary<Camera, List<string>>();
        private Rect _rect = new Rect(0, 0, 1, 1);
        private float _aspect = -1f;
        public float depth, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic, allowHDR, allowMSAA = true;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public RenderTexture targetTexture;

        public Rect rect { get { return _rect; } set { _rect = new Rect(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y), Mathf.Clamp(value.width, 0f, 1f - Mathf.Clamp01(value.x)), Mathf.Clamp(value.height, 0f, 1f - Mathf.Clamp01(value.y))); } }
        private Vector2 Target { get { return targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height); } }
        public Rect pixelRect { get { var t = Target; return new Rect(_rect.x * t.x, _rect.y * t.y, _rect.width * t.x, _rect.height * t.y); } }
        public int pixelWidth { get { return Mathf.RoundToInt(pixelRect.width); } }
        public int pixelHeight { get { return Mathf.RoundToInt(pixelRect.height); } }
        public float aspect { get { return _aspect > 0 ? _aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); } set { _aspect = value; } }
        public void ResetAspect() { _aspect = -1f; }

        public void CopyFrom(Camera o)
        {
            _rect = o._rect; _aspect = o._aspect; depth = o.depth; fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane;
            farClipPlane = o.farClipPlane; orthographic = o.orthographic; orthographicSize = o.orthographicSize; allowHDR = o.allowHDR;
            allowMSAA = o.allowMSAA; cullingMask = o.cullingMask; clearFlags = o.clearFlags; backgroundColor = o.backgroundColor;
            targetTexture = o.targetTexture;
            transform.SetPositionAndRotation(o.transform.position, o.transform.rotation);
        }

        /// <summary>
        /// Always uses a perspective projection, even for an orthographic camera, which Unity
        /// projects orthographically.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var pr = pixelRect;
            float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float z = local.z == 0 ? 1e-5f : local.z;
            float nx = local.x * f / aspect / z, ny = local.y * f / z;
            return new Vector3(pr.x + (nx + 1f) / 2f * pr.width, pr.y + (ny + 1f) / 2f * pr.height, local.z);
        }

        /// <summary>Records the canvases (Screen Space - Camera, on this camera's layers) and their texts this camera draws.</summary>
        public void Render()
        {
            var list = new List<string>();
            foreach (var cv in Canvas.Roots().Where(c => c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == this && (cullingMask & (1 << c.gameObject.layer)) != 0))
                list.Add("canvas '" + cv.name + "': " + string.Join(" | ", cv.VisibleTexts()));
            if (Rendered.TryGetValue(this, out var old) && _manual == Time.frameCount) old.AddRange(list);
            else Rendered[this] = list;
            _manual = Time.frameCount;
        }
        private int _manual = -1;

        internal static void RenderAll()
        {
            foreach (var k in Rendered.Keys.Where(k => !k).ToList()) Rendered.Remove(k);
            foreach (var c in Engine.AllComponents().OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth)) c.Render();
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public int sortingOrder;
        public bool isRootCanvas { get { return transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null; } }
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        public float scaleFactor { get { var s = GetComponent<UI.CanvasScaler>(); return s != null && isRootCanvas ? s.Factor() : 1f; } }
        /// <summary>
        /// Does nothing, since there is no layout to rebuild here; in Unity it updates every
        /// canvas's layout and geometry.
        /// </summary>
        public static void ForceUpdateCanvases() { }
        /// <summary>Where a root canvas is drawn, in pixels: its camera's rectangle, or the whole screen.</summary>
        public Rect PixelRect()
        {
            var cam = renderMode == RenderMode.ScreenSpaceCamera ? worldCamera : null;
            return cam != null ? cam.pixelRect : new Rect(0, 0, Screen.width, Screen.height);
        }

        /// <summary>Active root canvases in drawing order (sorting order, then creation).</summary>
        public static List<Canvas> Roots()
        {
            return Engine.AllComponents().OfType<Canvas>().Where(c => c.isActiveAndEnabled && c.isRootCanvas).OrderBy(c => c.sortingOrder).ToList();
        }

        /// <summary>The texts this canvas shows: active, not hidden by a CanvasGroup with alpha 0, with their screen rectangles.</summary>
        public List<string> VisibleTexts()
        {
            var res = new List<string>();
            foreach (var g in GetComponentsInChildren<UI.Graphic>())
            {
                if (!g.enabled || g.color.a <= 0f || Hidden(g.transform)) continue;
                if (g is TMPro.TMP_Text t && !string.IsNullOrEmpty(t.text))
                    res.Add("\"" + t.text.Replace("\n", "\\n") + "\" " + t.rectTransform.ScreenRect());
            }
            return res;
        }
        public List<string> VisibleImages()
        {
            var res = new List<string>();
            foreach (var g in GetComponentsInChildren<UI.Graphic>())
                if (g.enabled && g.color.a > 0f && !Hidden(g.transform) && (g is UI.Image || g is UI.RawImage))
                    res.Add(g.name + (g is UI.RawImage ri && ri.texture != null ? "<" + ri.texture.name + ">" : "") + " " + g.rectTransform.ScreenRect());
            return res;
        }
        internal static bool Hidden(Transform t)
        {
            for (; t != null; t = t.parent) { var cg = t.GetComponent<CanvasGroup>(); if (cg != null && cg.enabled && cg.alpha <= 0f) return true; }
            return false;
        }
    }

    public class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }

    public static class Resources
    {
        internal static readonly List<Object> Assets = new List<Object>();
        /// <summary>
        /// Returns only objects added to Assets, while Unity returns every loaded object of the
        /// type, scene objects included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Assets.OfType<T>().Where(a => a).ToArray(); }
    }

    // ---------------- audio (state only, nothing is heard) ----------------

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) { return new AudioClip { name = name, length = (float)lengthSamples / frequency }; }
    }
    public class AnimationCurve { }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public class AudioListener : Behaviour { }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute, playOnAwake = true, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public float volume = 1f, pitch = 1f, panStereo, spatialBlend, spread, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, reverbZoneMix = 1f;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private bool _playing;
        private float _start;
        public void Play() { _playing = true; _start = Time.time; }
        public void Stop() { _playing = false; }
        public bool isPlaying { get { return _playing && isActiveAndEnabled && (loop || clip == null || Time.time - _start < clip.length); } }
        public float time
        {
            get { return !_playing ? 0f : clip != null && clip.length > 0 ? (Time.time - _start) % clip.length : Time.time - _start; }
            set { _start = Time.time - value; }
        }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType t) { return _curves.TryGetValue(t, out var c) ? c : new AnimationCurve(); }
        public void SetCustomCurve(AudioSourceCurveType t, AnimationCurve c) { _curves[t] = c; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { public AudioMixerGroup(string name) { this.name = name; } }
}
