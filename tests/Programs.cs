using System.Diagnostics;
using System.IO;

/// <summary>Starts one of the built programs from the shared output folder, as RibbonMonitor does.</summary>
internal static class Programs {
    internal static readonly string Dir = Path.GetDirectoryName(typeof(Programs).Assembly.Location);

    internal static int Run(string exe, params string[] args) {
        using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Dir, exe), string.Join(" ", args)) { UseShellExecute = false, RedirectStandardError = true })) {
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
