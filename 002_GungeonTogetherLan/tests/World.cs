using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GungeonTogether.Lan;
using UnityEngine.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GungeonTogether.Lan.Tests
{
    /// <summary>
    /// One game per test process, laid out as the host example does: a game root with the plugin's
    /// config, the plugin loaded by the plugin host's loader, then the game booted and the frame loop
    /// run on demand. Everything the plugin logs is kept in Log.
    /// </summary>
    internal static class World
    {
        public static readonly StringBuilder Log = new StringBuilder();
        public static DungeonPlugin Plugin { get; private set; }
        public static string Root { get; private set; }

        sealed class Tee : TextWriter
        {
            readonly TextWriter inner;
            public Tee(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value) { lock (Log) Log.Append(value); inner.Write(value); }
            public override void Write(string value) { lock (Log) Log.Append(value); inner.Write(value); }
            public override void WriteLine(string value) { lock (Log) Log.Append(value).Append('\n'); inner.WriteLine(value); }
        }

        public static string Text { get { lock (Log) return Log.ToString(); } }

        /// <summary>Starts the plugin once, with the given .cfg text (the player's settings).</summary>
        public static DungeonPlugin Start(string config)
        {
            if (Plugin != null) return Plugin;
            Root = Path.Combine(Path.GetTempPath(), "gt-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "plugins"));
            Directory.CreateDirectory(Path.Combine(Root, "EtG_Data", "Managed"));
            byte[] game = File.ReadAllBytes(typeof(UnityEngine.Object).Assembly.Location);
            foreach (string f in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" })
                File.WriteAllBytes(Path.Combine(Root, "EtG_Data", "Managed", f), game);
            Paths.SetGameRoot(Root);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.gungeontogether.lan.cfg"), config);
            Console.SetOut(new Tee(Console.Out));
            Plugin = Chainloader.LoadPlugins(typeof(DungeonPlugin).Assembly).OfType<DungeonPlugin>().Single();
            GameBootstrap.Boot();
            return Plugin;
        }

        /// <summary>Runs frames at about 120 per second until done() holds or the seconds pass.</summary>
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.Frame();
                if (done()) return true;
                Thread.Sleep(8);
            }
            return false;
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) { EngineLoop.Frame(); Thread.Sleep(2); } }
    }
}
