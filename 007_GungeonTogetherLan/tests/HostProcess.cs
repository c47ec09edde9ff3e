/*
 * Runs one player as a separate dotnet process hosting a plugin folder, builds the Host project
 * first when its output is missing, and drives the game by writing commands to standard input.
 * Standard output lines arrive on a background thread and go into a shared list under a lock;
 * Output, WaitFor and the receiving handler all take that same lock. Dispose asks the process to
 * quit and kills it if it does not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace GungeonTogether.Lan.Tests
{
    /// <summary>One player: the host example running a folder's plugin in a process of its own, driven through its standard input.</summary>
    internal sealed class HostProcess : IDisposable
    {
        /// <summary>
        /// The repository root comes from an assembly metadata entry with the key RepoRoot; First
        /// throws when that entry is absent.
        /// </summary>
        static string Repo => typeof(HostProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public HostProcess(string folder, params string[] flags)
        {
            string host = Path.Combine(Repo, "stubs", "Host", "bin", "Debug", "net10.0", "Host.dll");
            // The build runs only when Host.dll is missing and waits to finish before the process
            // starts.
            if (!File.Exists(host)) Run("build \"" + Path.Combine(Repo, "stubs", "Host", "Host.csproj") + "\" -nologo -v q");
            // Both streams are redirected: commands go in through standard input, and output is
            // read line by line asynchronously.
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Repo };
            // ArgumentList passes the host path, the folder and each flag as separate arguments,
            // so values with spaces need no quoting.
            start.ArgumentList.Add(host);
            start.ArgumentList.Add(folder);
            foreach (string flag in flags) start.ArgumentList.Add(flag);
            process = Process.Start(start);
            // Attached after Process.Start but before BeginOutputReadLine, so no line is delivered
            // before the handler exists; a null Data marks the end of the stream and is dropped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        static void Run(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false })) p.WaitForExit();
        }

        public string Output { get { lock (lines) return string.Join("\n", lines); } }

        /// <summary>
        /// Flushing makes the game see the command at once instead of when the buffer fills.
        /// </summary>
        public void Send(string command) { process.StandardInput.WriteLine(command); process.StandardInput.Flush(); }

        /// <summary>Waits until the output holds the text (the plugin's log or what its GUI drew).</summary>
        public bool WaitFor(string text, double seconds = 180)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // The check takes the lock because the output handler adds lines from another
                // thread.
                lock (lines) if (lines.Any(l => l.Contains(text))) return true;
                // A process that exited without printing the text returns false at once instead of
                // waiting out the full time.
                if (process.HasExited) return false;
                Thread.Sleep(50);
            }
            return false;
        }

        public void Dispose()
        {
            // Sends quit, waits up to 15 s, then kills the whole process tree; any failure, such
            // as a closed input stream, is swallowed so Dispose always reaches process.Dispose.
            try { if (!process.HasExited) { Send("quit"); if (!process.WaitForExit(15000)) process.Kill(true); } }
            catch (Exception) { }
            process.Dispose();
        }
    }
}
