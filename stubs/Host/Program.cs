// Host example: does the plugin host's and the game loop's part for one plugin folder. See README.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.StandIn;

namespace GungeonTogether.Host
{
    /// <summary>
    /// dotnet run --project stubs/Host -- NNN_Name [--game-root DIR] [--frames N] [--seconds S] [--no-build] [plugin flags...]
    /// 1. Builds NNN_Name/NNN_Name.csproj with plain `dotnet build` when its bin/Debug/net10.0 assembly is missing or older
    ///    than any source in the repository (--no-build skips this), and copies it to BepInEx/plugins/NNN_Name.
    /// 2. Lays out the game root (default: a new folder under the temp directory, printed at start): BepInEx/config,
    ///    BepInEx/plugins and EtG_Data/Managed with the three managed files (the stand-in's bytes, so roots fingerprint alike).
    /// 3. Loads the plugin classes onto the BepInEx_Manager object (Chainloader.LoadPlugins), then calls GameBootstrap.Boot().
    /// 4. Runs frames at Application.targetFrameRate (60 if unset) until Application.Quit, `quit`, --frames or --seconds.
    /// Every argument reaches the plugin through Environment.GetCommandLineArgs(). Standard input, one command a line,
    /// applied between frames (at most one key/click/type a frame): key KEY[+KEY] | click LABEL | type N TEXT |
    /// wait SECONDS | objects | gui | focus on|off | quit. End of input keeps the loop running.
    /// Output: plugin and engine logs ("[Level:Source] text"), "[GUI] " lines whenever the IMGUI screen changes,
    /// "[OBJ] " lines for `objects`, "[Host] " lines from this program.
    /// </summary>
    public static class Program
    {
        const string Usage = "usage: dotnet run --project stubs/Host -- NNN_Name [--game-root DIR] [--frames N] [--seconds S] [--no-build] [plugin flags...]";

        public static int Main(string[] args)
        {
            string folder = null, gameRoot = null;
            long maxFrames = -1; double maxSeconds = -1; bool build = true;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--game-root" && i + 1 < args.Length) gameRoot = args[++i];
                else if (a == "--frames" && i + 1 < args.Length) maxFrames = long.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (a == "--seconds" && i + 1 < args.Length) maxSeconds = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (a == "--no-build") build = false;
                else if (folder == null && !a.StartsWith("-")) folder = a.TrimEnd('/', '\\');
                // Everything else is a plugin flag; the plugin reads it from Environment.GetCommandLineArgs().
            }
            if (folder == null) { Console.Error.WriteLine(Usage); return 2; }

            string repo = FindRepo();
            string project = Path.Combine(repo, folder, Path.GetFileName(folder) + ".csproj");
            if (!File.Exists(project)) { Console.Error.WriteLine("No plugin project " + project); return 2; }
            string pluginDll;
            try { pluginDll = BuiltPlugin(project, build); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }

            gameRoot = LayOutGameRoot(gameRoot ?? Path.Combine(Path.GetTempPath(), "gt-host-" + Path.GetFileName(folder) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Paths.SetGameRoot(gameRoot);
            Environment.CurrentDirectory = gameRoot;
            Console.WriteLine("[Host] game root " + gameRoot);

            string installed = Path.Combine(Paths.PluginPath, Path.GetFileName(folder));
            Directory.CreateDirectory(installed);
            foreach (string f in new[] { pluginDll, Path.ChangeExtension(pluginDll, ".pdb") })
                if (File.Exists(f)) File.Copy(f, Path.Combine(installed, Path.GetFileName(f)), true);
            Assembly plugin = Assembly.LoadFrom(Path.Combine(installed, Path.GetFileName(pluginDll)));
            // The stand-in's native libraries (the system's user32/kernel32 here) lie next to Game.dll, not in the plugin folder.
            NativeLibrary.SetDllImportResolver(plugin, (name, asm, search) =>
            {
                string dir = Path.GetDirectoryName(typeof(UnityEngine.Object).Assembly.Location);
                foreach (string file in new[] { "lib" + name + ".so", name + ".so", "lib" + name + ".dylib", name + ".dll" })
                    if (NativeLibrary.TryLoad(Path.Combine(dir, file), out IntPtr handle)) return handle;
                return IntPtr.Zero;
            });

            List<BaseUnityPlugin> plugins;
            try { plugins = Chainloader.LoadPlugins(plugin); }
            catch (Exception e) { Console.WriteLine("[Host] plugin failed to load: " + e); return 1; }
            if (plugins.Count == 0) { Console.WriteLine("[Host] no plugin class found in " + pluginDll); return 1; }
            if (plugins.Any(p => p == null)) { Console.WriteLine("[Host] a plugin was destroyed while loading"); return 1; }
            BootGame();
            return Run(maxFrames, maxSeconds);
        }

        // The game stand-in's entry (a static GameBootstrap.Boot()), found by name so the host does not depend on its shape.
        static void BootGame()
        {
            Type boot = typeof(UnityEngine.Object).Assembly.GetType("GameBootstrap");
            MethodInfo m = boot?.GetMethod("Boot", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) { Console.WriteLine("[Host] the game stand-in has no GameBootstrap.Boot(); running without a game world"); return; }
            try { m.Invoke(null, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Host] game boot failed: " + e.InnerException); }
        }

        static int Run(long maxFrames, double maxSeconds)
        {
            var commands = new ConcurrentQueue<string>();
            var reader = new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true };
            reader.Start();
            var clock = Stopwatch.StartNew();
            double waitUntil = 0, next = 0, guiPrinted = -1;
            bool guiPending = false;
            bool quit = false;
            long frames = 0;
            while (!quit && !EngineLoop.QuitRequested)
            {
                bool inputGiven = false;
                while (!inputGiven && clock.Elapsed.TotalSeconds >= waitUntil && commands.TryPeek(out string line))
                {
                    string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) { commands.TryDequeue(out _); continue; }
                    string verb = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1].Trim() : "";
                    // One scripted input a frame, so that each one meets the screen the one before it left.
                    if (verb == "key" || verb == "click" || verb == "type") inputGiven = true;
                    commands.TryDequeue(out _);
                    try { quit = Apply(verb, rest, clock, ref waitUntil); }
                    catch (Exception e) { Console.WriteLine("[Host] bad command '" + line + "': " + e.Message); }
                    if (quit) break;
                }
                if (quit) break;

                EngineLoop.Frame();
                frames++;
                // A changed screen is printed at most five times a second; the last change is always printed.
                if (EngineLoop.GuiChanged) guiPending = true;
                if (guiPending && clock.Elapsed.TotalSeconds - guiPrinted >= 0.2) { PrintGui(frames); guiPending = false; guiPrinted = clock.Elapsed.TotalSeconds; }
                if (maxFrames >= 0 && frames >= maxFrames) break;
                if (maxSeconds >= 0 && clock.Elapsed.TotalSeconds >= maxSeconds) break;

                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                next += 1.0 / fps;
                double sleep = next - clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep)); else if (sleep < -0.25) next = clock.Elapsed.TotalSeconds;
            }
            Console.WriteLine("[Host] stopping after " + frames + " frames" + (EngineLoop.QuitRequested ? " (Application.Quit)" : ""));
            EngineLoop.Shutdown();
            Console.Out.Flush();
            return Environment.ExitCode;
        }

        static bool Apply(string verb, string rest, Stopwatch clock, ref double waitUntil)
        {
            switch (verb)
            {
                case "key":
                    EngineLoop.PressKeys(rest.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray());
                    return false;
                case "click": EngineLoop.Click(rest); return false;
                case "type":
                    {
                        string[] p = rest.Split(new[] { ' ' }, 2);
                        EngineLoop.Type(int.Parse(p[0], CultureInfo.InvariantCulture), p.Length > 1 ? p[1] : "");
                        return false;
                    }
                case "wait": waitUntil = clock.Elapsed.TotalSeconds + double.Parse(rest, CultureInfo.InvariantCulture); return false;
                case "objects": PrintObjects(); return false;
                case "gui": PrintGui(Time.frameCount); return false;
                case "focus": EngineLoop.SetFocus(rest != "off" && rest != "0" && rest != "false"); return false;
                case "quit": return true;
                default: Console.WriteLine("[Host] unknown command '" + verb + "' (key, click, type, wait, objects, gui, focus, quit)"); return false;
            }
        }

        static void PrintGui(long frame)
        {
            Console.WriteLine("[GUI] --- frame " + frame + " ---");
            foreach (string line in EngineLoop.GuiLines)
                foreach (string part in line.Split('\n')) Console.WriteLine("[GUI] " + part);
        }

        static void PrintObjects()
        {
            GameObject[] all = EngineLoop.Objects.ToArray();
            Console.WriteLine("[OBJ] " + all.Length + " live GameObjects");
            foreach (GameObject root in all.Where(g => g.transform.parent == null)) PrintObject(root.transform, 0);
        }

        static void PrintObject(Transform t, int depth)
        {
            Vector3 p = t.position;
            string comps = string.Join(",", t.gameObject.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            Console.WriteLine("[OBJ] " + new string(' ', depth * 2) + t.name + " (" + p.x.ToString("0.00", CultureInfo.InvariantCulture) + ", " + p.y.ToString("0.00", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0.00", CultureInfo.InvariantCulture) + ")"
                + (t.gameObject.activeInHierarchy ? "" : " inactive") + (comps.Length > 0 ? " [" + comps + "]" : ""));
            foreach (Transform child in t) PrintObject(child, depth + 1);
        }

        static string FindRepo()
        {
            foreach (string start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "GungeonTogether.sln"))) return d.FullName;
            throw new InvalidOperationException("Cannot find the repository (GungeonTogether.sln) above " + Environment.CurrentDirectory);
        }

        // Builds the plugin project (dotnet build, its normal output folder) when its assembly is missing or older than any source; a lock file keeps two hosts from building at once.
        static string BuiltPlugin(string project, bool build)
        {
            string dir = Path.GetDirectoryName(project), name = Path.GetFileNameWithoutExtension(project);
            string dll = Path.Combine(dir, "bin", "Debug", "net10.0", name + ".dll");
            if (!build) return File.Exists(dll) ? dll : throw new FileNotFoundException("Plugin not built: " + dll);
            Directory.CreateDirectory(Path.Combine(dir, "obj"));
            using (var lockFile = Lock(Path.Combine(dir, "obj", "host-build.lock")))
            {
                string repo = Path.GetDirectoryName(dir);
                DateTime newest = Directory.EnumerateFiles(repo, "*.*", SearchOption.AllDirectories)
                    .Where(f => (f.EndsWith(".cs") || f.EndsWith(".csproj") || f.EndsWith(".props")) && !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar) && !f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar))
                    .Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
                if (File.Exists(dll) && File.GetLastWriteTimeUtc(dll) >= newest) return dll;
                Console.WriteLine("[Host] building " + Path.GetFileName(project));
                var psi = new ProcessStartInfo("dotnet", "build \"" + project + "\" -nologo -v q -clp:ErrorsOnly") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new InvalidOperationException("Building " + project + " failed:\n" + output);
                }
                if (File.Exists(dll)) File.SetLastWriteTimeUtc(dll, DateTime.UtcNow);
                return File.Exists(dll) ? dll : throw new FileNotFoundException("Build gave no " + dll);
            }
        }

        static FileStream Lock(string path)
        {
            for (int i = 0; ; i++)
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (i < 600) { Thread.Sleep(200); }
            }
        }

        // The folders the plugin host and the plugins expect; the three managed files hold the stand-in's bytes so that two roots fingerprint the same.
        static string LayOutGameRoot(string root)
        {
            root = Path.GetFullPath(root);
            foreach (string d in new[] { "BepInEx", Path.Combine("BepInEx", "config"), Path.Combine("BepInEx", "plugins"), Path.Combine("EtG_Data", "Managed") })
                Directory.CreateDirectory(Path.Combine(root, d));
            byte[] game = File.ReadAllBytes(typeof(UnityEngine.Object).Assembly.Location);
            // A file already in a given game root is kept, as an installed game's files are (so two roots can differ).
            foreach (string f in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.CoreModule.dll" })
                if (!File.Exists(Path.Combine(root, "EtG_Data", "Managed", f))) File.WriteAllBytes(Path.Combine(root, "EtG_Data", "Managed", f), game);
            return root;
        }
    }
}
