/*
 * Starts the host example under dotnet with the plugin and a fresh game root, and gathers its
 * stdout and stderr lines into one locked list. A test builds it, sends commands, and waits for
 * text in later output. It takes Mark before a command and passes it as the start to WaitFor, so
 * older lines cannot match. Screen chains these steps to read one GUI frame. Dispose asks the
 * process to quit, kills it after 3 s, then deletes the root. The static members find the
 * repository, the host DLL and a free loopback port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GungeonTogether.Lan.Tests
{
    /// <summary>One host-example process running this folder's plugin, driven through stdin and read from stdout.</summary>
    internal sealed class HostProcess : IDisposable
    {
        public readonly string Root;
        readonly Process process;
        /// <summary>
        /// The reader callbacks append to this list on other threads, so every read and write takes
        /// its lock.
        /// </summary>
        readonly List<string> lines = new List<string>();

        /// <summary>
        /// Gives each process its own folder under the temp path: "gt004-" plus the first 8
        /// characters of an N-format Guid.
        /// </summary>
        public static string NewRoot() => Path.Combine(Path.GetTempPath(), "gt004-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public HostProcess(params string[] flags) : this(NewRoot(), flags) { }

        public HostProcess(string root, string[] flags)
        {
            Root = root;
            string repo = Repo, plugin = Path.Combine(repo, "004_GungeonTogetherLan", "bin", "Debug", "net10.0", "004_GungeonTogetherLan.dll");
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = repo };
            // Fixed arguments come first: host DLL, plugin name, then the game root; the caller's
            // flags are appended last, after the optional --no-build.
            foreach (string a in new[] { HostDll, "004_GungeonTogetherLan", "--game-root", Root }) psi.ArgumentList.Add(a);
            // The host builds a stale plugin itself; a built one is used as it is.
            if (File.Exists(plugin)) psi.ArgumentList.Add("--no-build");
            foreach (string f in flags) psi.ArgumentList.Add(f);
            process = Process.Start(psi);
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no line
            // arrives unhandled; a null Data marks the end of the stream and is dropped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add("[stderr] " + e.Data); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while the readers keep appending.
        /// </summary>
        public string[] Lines { get { lock (lines) return lines.ToArray(); } }
        public string Output => string.Join("\n", Lines);
        /// <summary>
        /// The number of lines so far; passing it as the start index makes only later output count.
        /// </summary>
        public int Mark => Lines.Length;
        public bool Exited => process.HasExited;

        /// <summary>
        /// Writes every command first and flushes once at the end, so the whole batch reaches the
        /// process together.
        /// </summary>
        public void Send(params string[] commands) { foreach (string c in commands) process.StandardInput.WriteLine(c); process.StandardInput.Flush(); }

        /// <summary>Waits until a line after the mark contains the text; between checks it runs the idle action (an in-process peer's frames).</summary>
        public string WaitFor(string text, double seconds = 30, int from = 0, Action idle = null) => WaitFor(l => l.Contains(text), text, seconds, from, idle);

        /// <summary>
        /// Polls the lines from the start index, either running idle or sleeping 20 ms between
        /// checks. It returns the first match as soon as one appears.
        /// </summary>
        public string WaitFor(Func<string, bool> match, string text, double seconds = 30, int from = 0, Action idle = null)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                string hit = Lines.Skip(from).FirstOrDefault(match);
                if (hit != null) return hit;
                // After exit it checks the lines once more before giving up, so a match printed
                // just before exit is not missed.
                if (process.HasExited && Lines.Skip(from).All(l => !match(l))) break;
                if (idle != null) idle(); else Thread.Sleep(20);
            }
            // On timeout or exit the failure message carries at most the last 60 lines.
            throw new Xunit.Sdk.XunitException("No '" + text + "' within " + seconds + " s. Output tail:\n" + string.Join("\n", Lines.Skip(Math.Max(0, Lines.Length - 60))));
        }

        /// <summary>What the process draws now: the GUI block printed for a "gui" command.</summary>
        public string[] Screen(Action idle = null)
        {
            // The mark is taken before sending, so a frame printed for an earlier command is not
            // read.
            int mark = Mark;
            Send("gui");
            WaitFor("[GUI] --- frame", 20, mark, idle);
            // Ten more rounds (about 200 ms when sleeping) let the rest of the block arrive after
            // its header.
            for (int i = 0; i < 10; i++) { if (idle != null) idle(); else Thread.Sleep(20); }
            string[] after = Lines.Skip(mark).SkipWhile(l => !l.StartsWith("[GUI] --- frame")).ToArray();
            // Keeps only the [GUI] lines between the first frame header and the next one.
            return after.Skip(1).TakeWhile(l => !l.StartsWith("[GUI] --- frame")).Where(l => l.StartsWith("[GUI]")).ToArray();
        }

        public void Dispose()
        {
            // Asks the process to quit and kills the whole tree after 3000 ms; any exception along
            // the way also ends in a kill.
            try { if (!process.HasExited) { Send("quit"); if (!process.WaitForExit(3000)) process.Kill(true); } } catch { try { process.Kill(true); } catch { } }
            process.Dispose();
            // Failures to delete the root are ignored.
            try { Directory.Delete(Root, true); } catch { }
        }

        public static string Repo
        {
            get
            {
                // The test's output folder lies in the repository, unless the build was sent elsewhere; then this source file tells.
                foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(SourceFile()) })
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                        if (File.Exists(Path.Combine(d.FullName, "GungeonTogether.sln"))) return d.FullName;
                throw new InvalidOperationException("No GungeonTogether.sln above " + AppContext.BaseDirectory);
            }
        }

        /// <summary>The host example built beside this test assembly (artifacts layout) or in its own bin folder.</summary>
        public static string HostDll
        {
            get
            {
                // Trims the trailing separator so that GetFileName returns the last folder name.
                string here = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // The first candidate goes two levels up and then down into Host with the same
                // last folder name. For example, /a/bin/Tests/debug becomes
                // /a/bin/Host/debug/Host.dll. After that come the Debug and Release stub builds.
                var candidates = new[] {
                    Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(here)), "Host", Path.GetFileName(here), "Host.dll"),
                    Path.Combine(Repo, "stubs", "Host", "bin", "Debug", "net10.0", "Host.dll"),
                    Path.Combine(Repo, "stubs", "Host", "bin", "Release", "net10.0", "Host.dll") };
                return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("Host example not built: " + candidates[1]);
            }
        }

        /// <summary>
        /// CallerFilePath fills in the path of this source file at build time; Repo uses it when
        /// the test output lies outside the repository.
        /// </summary>
        static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port. The listener stops at once, so the port is only
            // likely to still be free when used.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port;
        }
    }
}
