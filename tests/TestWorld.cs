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
        public readonly Host Host = new Host();

        public TestWorld(Action<TestWorld> beforeStart = null)
        {
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
            if (Directory.Exists("characters")) Directory.Delete("characters", true);
            if (SplitScreenPlugin.Log != null)
                foreach (var e in Plugin.Config.Entries) e.BoxedValue = e.DefaultValue;
            beforeStart?.Invoke(this);
            Host.Start();
        }

        public static SplitScreenPlugin Plugin { get { return UnityEngine.Object.FindObjectsByType<SplitScreenPlugin>(UnityEngine.FindObjectsSortMode.None).FirstOrDefault(); } }
        public string Log { get { return Host.Output.ToString(); } }
        public void Run(string script) { Host.Run(script); }
        public global::Player P(int n) { return Host.Player(n); }
        public string Show() { int at = Host.Output.Length; Host.Show(); return Host.Output.ToString(at, Host.Output.Length - at); }

        public void Dispose()
        {
            if (LocalPlayerManager.Joined) Host.Run("F10");
            Host.Stop();
        }
    }
}
