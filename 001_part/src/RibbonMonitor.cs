/*
 * Polls top-level Word, Excel and PowerPoint frames on each Tick and keeps one Entry per owning
 * process id. For each process it starts OfficeTwinRibbon.exe with the pid as its argument, then
 * reads the exit code of a finished helper to schedule the next run. Entries whose process no
 * longer shows a frame are dropped once their helper has exited. Dictionary is not thread-safe, so
 * Tick must run on one thread at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

// Starts a temporary helper for each visible Word, Excel or PowerPoint window
// and schedules retries from the helper's exit code.
internal sealed class RibbonMonitor {
    private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
    private readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string[] frames = { "PPTFrameClass", "XLMAIN", "OpusApp" };
    /// <summary>
    /// After two failed attempts no more launches happen until the process's foreground window
    /// changes and resets the count.
    /// </summary>
    private class Entry {
        internal Process child;
        internal int attempts;
        internal DateTime next;
        internal bool verified;
        internal IntPtr window;
    }
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out int id);
    [DllImport("user32.dll")]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string name, string title);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);
    internal void Tick() {
        var keep = new HashSet<int>();
        int activePid;
        GetWindowThreadProcessId(GetForegroundWindow(), out activePid);
        foreach (string cls in frames) {
            IntPtr h = IntPtr.Zero;
            while ((h = FindWindowEx(IntPtr.Zero, h, cls, null)) != IntPtr.Zero) {
                int id;
                GetWindowThreadProcessId(h, out id);
                // Hidden frames are skipped, and so are frames of the foreground process other
                // than the foreground window itself, so that process is handled only through its
                // active frame.
                if (id == 0 || !IsWindowVisible(h) || id == activePid && h != GetForegroundWindow()) continue;
                // A process with several visible frames is handled once per Tick, through the
                // first frame found.
                if (!keep.Add(id)) continue;
                Entry e;
                if (!entries.TryGetValue(id, out e)) entries[id] = e = new Entry();
                if (e.child != null) {
                    if (!e.child.HasExited) continue;
                    // Code 0 marks the process verified and sets a recheck 3 minutes later, codes
                    // 4 and 5 retry after 4 or 20 seconds without counting an attempt, and any
                    // other code counts one and waits 15 seconds.
                    int code = e.child.ExitCode;
                    e.child.Dispose(); e.child = null;
                    if (code == 0) { e.verified = true; e.next = DateTime.UtcNow.AddMinutes(3); }
                    else if (code == 4) { e.next = DateTime.UtcNow.AddSeconds(4); }
                    else if (code == 5) { e.next = DateTime.UtcNow.AddSeconds(20); }
                    else { ++e.attempts; e.next = DateTime.UtcNow.AddSeconds(15); }
                }
                // A new foreground window in the same process clears all retry state, so the
                // helper runs again at once for that window.
                if (id == activePid && e.window != GetForegroundWindow() && h == GetForegroundWindow()) {
                    e.window = GetForegroundWindow();
                    e.verified = false; e.next = default(DateTime); e.attempts = 0;
                }
                // A verified entry expires only while its process is in the foreground.
                if (e.verified && id == activePid && e.next <= DateTime.UtcNow) { e.verified = false; e.attempts = 0; }
                // Background processes launch only on their first run, when next is still default,
                // while scheduled retries wait for the foreground. For example, exit code 4 at
                // time t sets next to t+4s, and a background process is not retried until it
                // becomes active.
                if (!e.verified && e.attempts < 2 && !(e.next > DateTime.UtcNow) && (e.next == default(DateTime) || id == activePid)) {
                    try {
                        e.child = Process.Start(new ProcessStartInfo(
                            Path.Combine(dir, "OfficeTwinRibbon.exe"), id.ToString()) {
                            UseShellExecute = false, CreateNoWindow = true
                        });
                    } catch (Exception ex) {
                        ++e.attempts;
                        // The log file is overwritten on each failure and holds only the HResult.
                        try { File.WriteAllText(Path.Combine(dir, "monitor.log"), "helper launch " + ex.HResult); } catch { }
                    }
                }
            }
        }
        // The keys are copied because removing while enumerating the dictionary would throw, and
        // entries with a running helper stay until it exits.
        foreach (int id in new List<int>(entries.Keys)) {
            if (keep.Contains(id)) continue;
            Process child = entries[id].child;
            if (child != null) { if (!child.HasExited) continue; child.Dispose(); }
            entries.Remove(id);
        }
    }
}
