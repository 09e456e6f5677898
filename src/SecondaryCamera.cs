using System;
using System.Reflection;
using UnityEngine;

namespace ValheimLocalCoop;

/// <summary>
/// Player 2's camera: a copy of the main camera with its post-processing components, following
/// Player 2 from behind his eye point and kept clear of geometry.
/// </summary>
internal class SecondaryCamera : MonoBehaviour
{
    public static SecondaryCamera Instance;
    public Camera Cam;
    public Player Target;

    public static void Create()
    {
        Destroy();
        var main = SplitLayout.MainCam;
        if (main == null) { SplitScreenPlugin.Log.LogError("No main camera."); return; }

        var go = new GameObject("SplitScreen_P2_Camera");
        // Components added while the object is inactive do not run OnEnable yet, so they are set
        // up first and enabled together.
        go.SetActive(false); // configure everything before enabling
        var cam = go.AddComponent<Camera>();
        cam.CopyFrom(main);
        // The main camera's render texture is dropped so this camera renders to the screen.
        cam.targetTexture = null;
        // The aspect ratio is recomputed from this camera's own viewport rather than copied from
        // the main camera.
        cam.ResetAspect();

        CopyPostProcessing(main, go);

        var scamera = go.AddComponent<SecondaryCamera>();
        scamera.Cam = cam;
        Instance = scamera;
        go.SetActive(true);
    }

    public static void Destroy()
    {
        if (Instance != null) UnityEngine.Object.Destroy(Instance.gameObject);
        Instance = null;
    }

    private static void CopyPostProcessing(Camera src, GameObject dst)
    {
        // Selected by namespace, covering both the old post-processing stack and PostProcessing v2.
        foreach (var b in src.GetComponents<Behaviour>())
        {
            var t = b.GetType();
            string ns = t.Namespace ?? "";
            if (!ns.StartsWith("UnityEngine.PostProcessing") && !ns.StartsWith("UnityEngine.Rendering.PostProcessing"))
                continue;
            try
            {
                var copy = dst.AddComponent(t);
                // The new component gets default values, so the source's settings are copied over
                // field by field.
                CopySerializedFields(b, copy);
                // Point the layer's volume trigger at this camera.
                var trig = t.GetField("volumeTrigger");
                if (trig != null && trig.FieldType == typeof(Transform)) trig.SetValue(copy, dst.transform);
            }
            catch (Exception e) { SplitScreenPlugin.Log.LogWarning("PostFX copy failed for " + t.Name + ": " + e.Message); }
        }
    }

    /// <summary>
    /// Copies public and [SerializeField] fields from one component to another; profile assets get their own copy.
    /// </summary>
    internal static void CopySerializedFields(Component from, Component to)
    {
        // The walk stops at Behaviour and Component so Unity's engine base fields are not copied.
        for (var t = from.GetType(); t != null && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
        {
            foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Readonly, const and [NonSerialized] fields are skipped; they cannot or should
                // not be set.
                if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                if (!f.IsPublic && f.GetCustomAttributes(typeof(SerializeField), true).Length == 0) continue;
                try
                {
                    object v = f.GetValue(from);
                    // Duplicate a profile asset so changes to it do not affect both cameras.
                    if (v is ScriptableObject so && so != null && f.Name.IndexOf("profile", StringComparison.OrdinalIgnoreCase) >= 0)
                        v = UnityEngine.Object.Instantiate(so);
                    f.SetValue(to, v);
                }
                catch { /* one odd field must not cost us the whole copy */ }
            }
        }
    }

    private void LateUpdate()
    {
        if (Target == null) return;
        var lookDir = Target.GetLookDir();
        var eye = Target.GetEyePoint();
        float dist = SplitScreenPlugin.CameraDistance.Value;
        // The camera sits dist behind the eye along the look direction, raised 0.3 m; with dist 4
        // it is 4 m back and 0.3 m up.
        var pos = eye - lookDir * dist + Vector3.up * 0.3f;

        // Geometry between the eye and the camera pulls the camera in to the hit point, 0.2 m out
        // along the surface normal, so it does not clip. Trigger colliders are ignored.
        if (UnityEngine.Physics.Raycast(eye, (pos - eye).normalized, out var hit, dist,
                                             ~0, QueryTriggerInteraction.Ignore))
            pos = hit.point + hit.normal * 0.2f;

        transform.SetPositionAndRotation(pos, Quaternion.LookRotation(lookDir));
    }
}
