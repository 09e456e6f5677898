/*
 * Checks that loading the plugin binds its settings and applies its Harmony patches. Destroying
 * the plugin component must remove every patch it owns, and adding the component again must
 * restore them. F9 must log a diagnostics dump, spy on ZInput calls and show the debug overlay.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ValheimLocalCoop;
using Xunit;

namespace LocalCoopTests
{
    public class LoadTests
    {
        [Fact]
        public void Load_binds_all_settings_applies_every_patch_and_unload_removes_them()
        {
            using (var w = new TestWorld())
            {
                w.Run("wait 2");
                Assert.DoesNotContain("Patch class failed", w.Log);
                var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, SplitScreenPlugin.Guid + ".cfg"));
                // Setting lines are counted as lines that contain " = " and do not start with #;
                // the config file must hold 30 of them.
                Assert.Equal(30, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
                // Patches are matched by their Harmony owner id, SplitScreenPlugin.Guid.
                Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(SplitScreenPlugin.Guid));

                var plugin = TestWorld.Plugin;
                var manager = plugin.gameObject;
                UnityEngine.Object.DestroyImmediate(plugin);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(SplitScreenPlugin.Guid));

                manager.AddComponent<SplitScreenPlugin>();
                Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(SplitScreenPlugin.Guid));
            }
        }

        [Fact]
        public void F9_shows_the_debug_overlay_and_dumps_diagnostics()
        {
            using (var w = new TestWorld())
            {
                w.Run(Scripts.JoinGuest + "\nF9\nwait 2\npad1:LX=1\nwait 3");
                Assert.Contains("SPLITSCREEN DIAGNOSTICS BEGIN", w.Log);
                Assert.Contains("SPLITSCREEN DIAGNOSTICS END", w.Log);
                Assert.Contains("[spy] ZInput.GetButtonDown(", w.Log);
                // After pad1:LX=1 the spy logs Player 2's left-stick read for slot 1.
                Assert.Contains("[spy] ZInput.GetJoyLeftStickX() slot=1", w.Log);
                Assert.Contains("imgui label", w.Show().Split('\n').First(l => l.Contains("SPLITSCREEN DEBUG v1.0.16")));
                w.Run("F9");
            }
        }
    }
}
