/*
 * Reads one JSON configuration line from standard input, then keeps reporting as JSON which
 * configured executables are running and which one holds the foreground. Every 1500ms a scan finds
 * processes by file name and keeps only those whose full image path equals a rule's path. For each
 * rule it records the newest start time, and for each matched process id the rule it belongs to.
 * When any rule asks for focus tracking, the foreground window is polled every 100ms, resolved
 * against that owner map or the editor process id, and debounced through FocusState. A line is
 * written only when the serialized state changes, and the program exits when standard input
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
class ProcessWatch {
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr handle, int flags, StringBuilder text, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern IntPtr GetShellWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder text, int size);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint id);
    /// <summary>
    /// Rechecks that a process id still runs the expected executable by opening it, reading its
    /// full image path and comparing it case-insensitively. Any open or query failure yields false,
    /// and an opened handle is always closed in the finally block.
    /// </summary>
    static bool Matches(int pid, string expected) {
        IntPtr handle = OpenProcess(0x1000, false, pid);
        try {
            if (handle == IntPtr.Zero) return false;
            // size is in and out: the buffer capacity on entry, the written length on return.
            int size = 32768;
            StringBuilder filename = new StringBuilder(size);
            return QueryFullProcessImageName(handle, 0, filename, ref size) && string.Equals(filename.ToString(), expected, StringComparison.OrdinalIgnoreCase);
        } finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
    }
    public class Rule {
        public string id { get; set; }
        public string path { get; set; }
        public bool onlyWhileFocused { get; set; }
    }
    // A new foreground only counts once it has stayed the same for 150ms.
    public class FocusState {
        const long Dwell = 150;
        public string focused;
        public bool editorFocused;
        /// <summary>
        /// The pending foreground identity, copied to focused and editorFocused only after it has
        /// stayed unchanged for Dwell milliseconds.
        /// </summary>
        string candidate;
        bool candidateEditor;
        bool candidateSet;
        long candidateSince;
        long candidateWindow;

        // Shell-owned task switcher and tray surfaces are transient and
        // must not retarget the focus.
        public static bool IsShellTransition(string windowClass, bool shellOwner) {
            if (!shellOwner) return false;
            switch (windowClass) {
            case "ForegroundStaging":
            case "TaskSwitcherWnd":
            case "TaskSwitcherOverlayWnd":
            case "MultitaskingViewFrame":
            case "XamlExplorerHostIslandWindow":
            case "Windows.UI.Core.CoreWindow":
            case "Shell_TrayWnd":
            case "Shell_SecondaryTrayWnd":
            case "TaskListThumbnailWnd":
            case "NotifyIconOverflowWindow":
                return true;
            default:
                return false;
            }
        }

        public bool Update(string raw, bool editor, bool unknown, long now, string windowClass = null, bool shellOwner = false, long windowId = 0) {
            // An unknown read or a shell transition drops the candidate and leaves focused as it
            // was, so the next real window starts a fresh dwell.
            if (unknown || IsShellTransition(windowClass, shellOwner)) {
                candidateSet = false;
                return false;
            }
            // Any change of owner id, editor flag or window handle restarts the dwell, so two
            // windows of the same process each need their own 150ms.
            if (!candidateSet || candidate != raw || candidateEditor != editor || candidateWindow != windowId) {
                candidate = raw;
                candidateEditor = editor;
                candidateWindow = windowId;
                candidateSince = now;
                candidateSet = true;
            }
            // Example: a window first seen at 1000 returns false at 1100 (100 < 150) and commits
            // at 1200. A null raw commits too, which clears focused.
            if (now - candidateSince < Dwell) return false;
            focused = candidate;
            editorFocused = candidateEditor;
            return true;
        }
    }

    public class Config {
        public Rule[] rules { get; set; }
        public int editorProcessId { get; set; }
    }

    static int Main() {
        try {
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = new UTF8Encoding(false);
            var ser = new JavaScriptSerializer();
            Config cfg = ser.Deserialize<Config>(Console.ReadLine());
            // A null config, missing rules or more than 32 rules ends with exit code 1.
            if (cfg == null || cfg.rules == null || cfg.rules.Length > 32) return 1;
            // Later input lines are read and discarded, and end of input exits with code 0, which
            // is the normal way out of the endless loop below.
            new Thread(() => { while (Console.ReadLine() != null) {} Environment.Exit(0); }) { IsBackground = true }.Start();

            // seen keeps start ticks per process id across scans, so a fallback start time stays
            // fixed while that id keeps matching.
            var seen = new Dictionary<int, long>();
            string last = null;
            bool needFocus = cfg.rules.Any(r => r.onlyWhileFocused);
            bool unknown = false;
            var timer = Stopwatch.StartNew();
            long nextScan = 0;
            // best maps a rule id to the newest start ticks among its processes, and owners maps a
            // process id to its rule. Both are rebuilt on each scan.
            var best = new Dictionary<string, long>();
            var owners = new Dictionary<int, Rule>();
            var stable = new FocusState();
            while (true) {
                if (timer.ElapsedMilliseconds >= nextScan) {
                    // unknown marks that a still-running process could not be opened or queried,
                    // so the running list may be incomplete.
                    unknown = false;
                    best.Clear(); owners.Clear();
                    var live = new HashSet<int>();
                    foreach (var rule in cfg.rules) {
                        // The lookup is by file name only, so the image path comparison below
                        // drops same-named executables in other folders.
                        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(rule.path))) using (p) {
                            IntPtr handle = OpenProcess(0x1000, false, p.Id);
                            try {
                                try {
                                    if (handle == IntPtr.Zero) { if (!p.HasExited) unknown = true; continue; }
                                    int size = 32768;
                                    StringBuilder filename = new StringBuilder(size);
                                    if (!QueryFullProcessImageName(handle, 0, filename, ref size)) { if (!p.HasExited) unknown = true; continue; }
                                    if (!string.Equals(filename.ToString(), rule.path, StringComparison.OrdinalIgnoreCase)) continue;
                                    long started;
                                    try { started = p.StartTime.ToUniversalTime().Ticks; }
                                    catch { if (!seen.TryGetValue(p.Id, out started)) started = DateTime.UtcNow.Ticks; }
                                    seen[p.Id] = started;
                                    live.Add(p.Id);
                                    owners[p.Id] = rule;
                                    // Rules that share an id fold into one entry holding the
                                    // latest start.
                                    if (!best.ContainsKey(rule.id) || best[rule.id] < started) best[rule.id] = started;
                                } catch { try { if (!p.HasExited) unknown = true; } catch {} }
                            } finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
                        }
                    }
                    // Forgets ids that did not match in this scan.
                    foreach (int id in seen.Keys.Where(id => !live.Contains(id)).ToArray()) seen.Remove(id);
                    nextScan = timer.ElapsedMilliseconds + 1500;
                }
                bool foregroundUnknown = false;
                if (needFocus) {
                    uint pid = 0;
                    IntPtr fg = GetForegroundWindow();
                    string raw = null;
                    bool editorFg = false, shellOwner = false;
                    // The branches below try, in order, the editor process id and then a
                    // focus-only rule from owners, rechecked with Matches because that map can be
                    // up to 1500ms old. Last comes shell ownership, and only shell-owned windows
                    // have their class read.
                    var windowClass = new StringBuilder(256);
                    // A window whose owner id does not resolve is a call failure, not
                    // evidence that focus cleared.
                    if (fg == IntPtr.Zero || GetWindowThreadProcessId(fg, out pid) == 0) { foregroundUnknown = true; }
                    else if (cfg.editorProcessId > 0 && (int)pid == cfg.editorProcessId) editorFg = true;
                    else if (owners.TryGetValue((int)pid, out Rule owner) && owner.onlyWhileFocused) { if (Matches((int)pid, owner.path)) raw = owner.id; else foregroundUnknown = true; }
                    else {
                        uint shellPid = 0;
                        IntPtr shell = GetShellWindow();
                        // shellOwner holds only when the foreground window belongs to the same
                        // process as the shell window. A failed class read then marks the
                        // foreground unknown.
                        shellOwner = shell != IntPtr.Zero && GetWindowThreadProcessId(shell, out shellPid) != 0 && pid == shellPid;
                        if (shellOwner && GetClassName(fg, windowClass, windowClass.Capacity) == 0) foregroundUnknown = true;
                    }
                    // A hidden or unreadable foreground still keeps the stable owner/editor
                    // attribution.
                    foregroundUnknown = !stable.Update(raw, editorFg, foregroundUnknown, timer.ElapsedMilliseconds, windowClass.ToString(), shellOwner, fg.ToInt64());
                }
                // Clears focused once no running process matches its rule, even before a new
                // foreground commits.
                if (stable.focused != null && !best.ContainsKey(stable.focused)) stable.focused = null;
                // order lists rule ids newest start first, with ties broken by id.
                string json = ser.Serialize(new {
                    order = best.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Select(p => p.Key).ToArray(),
                    unknown = unknown,
                    focused = stable.focused,
                    editorFocused = stable.editorFocused,
                    foregroundUnknown = foregroundUnknown
                });
                // Repeated identical states are not written again.
                if (json != last) { Console.WriteLine(json); last = json; }
                // Without focus tracking, the sleep matches the 1500ms scan interval.
                Thread.Sleep(needFocus ? 100 : 1500);
            }
        } catch { return 1; }
    }
}
