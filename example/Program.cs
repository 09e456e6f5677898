// Starts the host: `dotnet run --project example -- SCRIPT` (a file, or - for standard input).
// The working directory is the game folder (BepInEx/config/, characters/).
using System;
using System.IO;

namespace LocalCoopHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: example SCRIPT   (a file, or - for standard input)"); return 2; }
            var script = args[0] == "-" ? Console.In.ReadToEnd() : File.ReadAllText(args[0]);
            var host = new Host();
            host.OnLine += Console.WriteLine;
            host.Start();
            host.Run(script.Replace("\r", "").TrimEnd('\n'));
            return 0;
        }
    }
}
