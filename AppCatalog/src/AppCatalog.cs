/*
 * Gathers Steam install folders and the distinct executables of running processes, then prints
 * both as one JSON object on standard output. First, window enumeration builds a set of process
 * ids that own a visible window. The process pass then checks each image path against that set.
 * Only entries marked visible get their name replaced by the file description. Main returns 0
 * after printing, or 1 if anything outside the per-item catches throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal class AppCatalog
{
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback callback, IntPtr param);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint id);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr handle, int flags, StringBuilder text, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    private delegate bool EnumCallback(IntPtr hwnd, IntPtr param);
    private class Entry
    {
        public string path;
        public string name;
        public bool visible;
    }

    /// <summary>
    /// Appends the named string value only when the key exists and the value isn't blank; any
    /// failure, such as denied access, is swallowed so the remaining lookups still run.
    /// </summary>
    private static void SteamRoot(List<string> roots, RegistryKey hive, string key, string value)
    {
        try
        {
            using (RegistryKey found = hive.OpenSubKey(key))
            {
                string root = found == null ? null : found.GetValue(value) as string;
                if (!String.IsNullOrWhiteSpace(root)) roots.Add(root);
            }
        }
        catch { }
    }

    private static int Main()
    {
        try
        {
            Console.OutputEncoding = new UTF8Encoding(false);

            List<string> steamRoots = new List<string>();
            SteamRoot(steamRoots, Registry.CurrentUser, "Software\\Valve\\Steam", "SteamPath");
            SteamRoot(steamRoots, Registry.LocalMachine, "SOFTWARE\\Valve\\Steam", "InstallPath");
            SteamRoot(steamRoots, Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath");
            // Added unconditionally, so the list is never empty; duplicates of registry roots are
            // dropped case-insensitively only when serializing.
            steamRoots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));

            HashSet<int> visible = new HashSet<int>();
            // Returning true keeps enumeration going over every top-level window; a process with
            // several visible windows lands in the set once.
            EnumWindows(delegate(IntPtr hwnd, IntPtr param)
            {
                if (IsWindowVisible(hwnd))
                {
                    uint pid;
                    GetWindowThreadProcessId(hwnd, out pid);
                    visible.Add((int)pid);
                }
                return true;
            }, IntPtr.Zero);

            // Case-insensitive path keys collapse several instances of one executable into a
            // single entry.
            Dictionary<string, Entry> apps = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    IntPtr handle = IntPtr.Zero;
                    try
                    {
                        handle = OpenProcess(0x1000, false, process.Id);
                        // Processes that can't be opened are skipped; the finally block still runs
                        // for them.
                        if (handle == IntPtr.Zero) continue;

                        // The size is in and out: it goes in as the buffer capacity in characters
                        // and, on success, comes back as the written length.
                        int size = 32768;
                        StringBuilder filename = new StringBuilder(size);
                        if (!QueryFullProcessImageName(handle, 0, filename, ref size)) continue;

                        string path = filename.ToString();
                        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;

                        bool hasWindow = visible.Contains(process.Id);
                        Entry entry;
                        if (apps.TryGetValue(path, out entry))
                        {
                            // OR-ing means any instance with a visible window marks the path
                            // visible, so false followed by true stays true.
                            entry.visible |= hasWindow;
                        }
                        else
                        {
                            apps[path] = new Entry { path = path, name = Path.GetFileNameWithoutExtension(path), visible = hasWindow };
                            // Stops after 1024 distinct paths; break still runs the finally and
                            // disposes the process.
                            if (apps.Count >= 1024) break;
                        }
                    }
                    catch { }
                    finally
                    {
                        if (handle != IntPtr.Zero) CloseHandle(handle);
                    }
                }
            }

            foreach (Entry app in apps.Values)
            {
                if (!app.visible) continue;
                try
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(app.path);
                    // A blank description keeps the file name without its extension.
                    if (!String.IsNullOrWhiteSpace(info.FileDescription)) app.name = info.FileDescription;
                }
                catch { }
            }

            Console.WriteLine(new JavaScriptSerializer().Serialize(new
            {
                steam = steamRoots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                programs = apps.Values.ToArray()
            }));
            return 0;
        }
        catch
        {
            return 1;
        }
    }
}
