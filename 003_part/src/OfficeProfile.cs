/*
 * Registers the add-in for the current user the way Ribbon.Registered reads it back, and writes
 * the Office-profile.txt that Ribbon.Report shows.
 */
using System;
using System.IO;
using Microsoft.Win32;

internal static class OfficeProfile {
    /// <summary>
    /// Returns Main's exit code: 0 once the value and the profile are written, 1 when either fails.
    /// </summary>
    internal static int Install(string dir) {
        try {
            string manifest = Path.Combine(dir, "manifest.xml");
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Office\16.0\WEF\Developer", Ribbon.Addin, manifest);
            File.WriteAllText(Path.Combine(dir, "Office-profile.txt"), "插件清单  " + manifest + Environment.NewLine + "注册用户  " + Environment.UserName + Environment.NewLine + "注册时间  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return 0;
        } catch (Exception) { return 1; }
    }
}
