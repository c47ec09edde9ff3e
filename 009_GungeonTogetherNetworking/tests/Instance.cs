using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>One host-example process running this folder's plugin, its output collected.</summary>
public sealed class Instance : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Filled from the process's output callbacks while tests read it, hence the concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
    /// <summary>
    /// Joins a snapshot of every line so far on each read.
    /// </summary>
    public string Output { get { return string.Join("\n", _lines.ToArray()); } }

    /// <summary>The checkout: above the test binaries, or else above this source file.</summary>
    public static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        // The test output folder is searched first, then the folder of the caller's source file as
        // filled in at compile time.
        foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
        {
            string dir = start;
            while (dir != null && !File.Exists(Path.Combine(dir, "GungeonTogether.sln"))) dir = Path.GetDirectoryName(dir);
            if (dir != null) return dir;
        }
        throw new InvalidOperationException("GungeonTogether.sln not found above " + AppContext.BaseDirectory);
    }

    public Instance(ulong steamId, params string[] flags)
    {
        string root = RepoRoot();
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = root
        };
        // --no-build needs the host project already built; --seconds 120 is passed on to the host
        // example.
        foreach (string arg in new[] { "run", "--no-build", "--project", Path.Combine(root, "stubs", "Host"), "--", "009_GungeonTogetherNetworking", "--seconds", "120" })
            info.ArgumentList.Add(arg);
        foreach (string flag in flags) info.ArgumentList.Add(flag);
        info.Environment["STEAM_STANDIN_ID"] = steamId.ToString();
        info.Environment["STEAM_STANDIN_NAME"] = "Player-" + steamId;
        _process = Process.Start(info);
        // Handlers are attached before reading begins so no line is missed.
        _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.ErrorDataReceived += (s, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>A host-example command (key, click, wait, objects, quit...).</summary>
    public void Send(string command) { _process.StandardInput.WriteLine(command); _process.StandardInput.Flush(); }

    /// <summary>Waits until the text appears after the first line holding the marker; false on timeout.</summary>
    public bool WaitForAfter(string marker, string text, double seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            string output = Output;
            // Only the first occurrence of the marker counts, and the text must start at or after
            // it, so a match before the marker is ignored.
            int at = output.IndexOf(marker, StringComparison.Ordinal);
            if (at >= 0 && output.IndexOf(text, at, StringComparison.Ordinal) >= 0) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>Waits until the output holds the text; false on timeout.</summary>
    public bool WaitFor(string text, double seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (Output.Contains(text)) return true;
            // Once the process has exited, a short wait lets the last lines arrive, then one final
            // check decides.
            if (_process.HasExited) { Thread.Sleep(200); return Output.Contains(text); }
            Thread.Sleep(100);
        }
        return false;
    }

    private bool _disposed;

    public void Dispose()
    {
        // A second Dispose returns at once.
        if (_disposed) return;
        _disposed = true;
        try
        {
            // Errors from a process that already exited or closed its input are ignored, so
            // Dispose does not throw.
            if (!_process.HasExited)
            {
                _process.StandardInput.WriteLine("quit");
                // Kill(true) ends the whole process tree, including what dotnet run started.
                if (!_process.WaitForExit(10000)) _process.Kill(true);
            }
        }
        catch (Exception) { }
        _process.Dispose();
    }
}
