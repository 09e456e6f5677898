using System;
using System.IO;
using System.Linq;
using LocalCoopHost;
using ValheimLocalCoop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalCoopTests
{
    /// <summary>A fresh stand-in world per test, in a game folder of its own; the plugin is loaded once per process, before any frame.</summary>
    public sealed class TestWorld : IDisposable
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "localcoop-tests-" + Environment.ProcessId);
        /// <summary>The plugin's costumes file in the game folder's config.</summary>
        public static string Costumes { get { return Path.Combine(BepInEx.Paths.ConfigPath, "dev.example.valheim.localcoop.costumes.txt"); } }
        public readonly Host Host = new Host();

        public TestWorld(bool keepCharacters = false)
        {
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
            if (!keepCharacters && Directory.Exists("characters")) Directory.Delete("characters", true);
            if (!keepCharacters && File.Exists(Costumes)) File.Delete(Costumes);
            UnityEngine.Screen.SetResolution(1920, 1080, true);
            if (SplitScreenPlugin.Log != null)
                foreach (var e in Plugin.Config.Entries) e.BoxedValue = e.DefaultValue;
            Host.Start();
        }

        public static SplitScreenPlugin Plugin { get { return UnityEngine.Object.FindObjectsByType<SplitScreenPlugin>(UnityEngine.FindObjectsSortMode.None).FirstOrDefault(); } }
        public string Log { get { return Host.Output.ToString(); } }
        public void Run(string script) { Host.Run(script); }
        public global::Player P(int n) { return Host.Player(n); }
        public string Show() { int at = Host.Output.Length; Host.Show(); return Host.Output.ToString(at, Host.Output.Length - at); }

        public void Dispose()
        {
            if (LocalPlayerManager.Joined || DevicePicker.Active || CharacterPicker.Active) Host.Run("F10\nwait 2");
            Host.Stop();
        }
    }
}

namespace LocalCoopTests
{
    public static class Scripts
    {
        /// <summary>F10, the keyboard for Player 1, pad 1 for Player 2: the character picker opens.</summary>
        public const string PickDevices = "wait 5\nF10\nwait 30\nSpace\nwait 30\npad1:A\nwait 10";
        /// <summary>Picks devices, then Guest (the last row; with no saved characters it is row 2).</summary>
        public const string JoinGuest = PickDevices + "\npad1:Down\nwait 3\npad1:A\nwait 10";
    }
}
