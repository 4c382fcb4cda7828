using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// A temporary folder with copies of the system's sleep program to run as watched programs, the
/// stand-in's desktop file, and the built programs started under mono as the README starts them.
/// </summary>
public sealed class Desktop : IDisposable
{
    static readonly string Root = FindRoot();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly List<Process> started = new List<Process>();
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Desktop() { Directory.CreateDirectory(Folder); }

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>Starts a copy of sleep at the given path under the folder.</summary>
    public Process Copy(string name)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (!File.Exists(path)) File.Copy("/bin/sleep", path);
        Process process = Start(path, "60");
        // Lets the copy get going, and gives the next one a later start time.
        Thread.Sleep(300);
        return process;
    }

    /// <summary>Writes the desktop file, one window a line: handle pid flags class.</summary>
    public void Windows(params string[] windows)
    {
        // Written whole and then moved in, so a program never reads half a file.
        string desktop = Path.Combine(Folder, "desktop"), next = desktop + ".next";
        File.WriteAllLines(next, windows);
        if (File.Exists(desktop)) File.Replace(next, desktop, null); else File.Move(next, desktop);
    }

    /// <summary>The printed order as one comma-separated text.</summary>
    public static string Order(Dictionary<string, object> json)
    {
        return string.Join(",", ((IEnumerable)json["order"]).Cast<object>());
    }

    /// <summary>Starts AppCatalog or ProcessWatch from its own build folder.</summary>
    public Process Run(string program)
    {
        string build = AppDomain.CurrentDomain.BaseDirectory.Substring(Path.Combine(Root, "tests").Length).Trim('/');
        Process process = Start("mono", Path.Combine(Root, program, build, program + ".exe"));
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>Waits for the next printed line, or the next that passes the check, as parsed JSON.</summary>
    public Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> check = null)
    {
        var stop = DateTime.UtcNow.AddSeconds(10);
        string line;
        while (lines.TryTake(out line, Math.Max(0, (int)(stop - DateTime.UtcNow).TotalMilliseconds)))
        {
            var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
            if (check == null || check(json)) return json;
        }
        throw new Xunit.Sdk.XunitException("no such line in time");
    }

    Process Start(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        info.EnvironmentVariables["STUB_DESKTOP"] = Path.Combine(Folder, "desktop");
        Process process = Process.Start(info);
        started.Add(process);
        return process;
    }

    public static void Kill(Process process)
    {
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.WaitForExit();
    }

    public void Dispose()
    {
        foreach (Process process in started) Kill(process);
        Directory.Delete(Folder, true);
    }
}
