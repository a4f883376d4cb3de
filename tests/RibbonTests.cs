/*
 * Runs OfficeTwinRibbon.exe to check that --configure writes the registry value and profile, and
 * that bad arguments get exit code 2.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class RibbonTests {
    [Fact]
    public void ConfigureRegistersManifestAndWritesProfile() {
        Assert.Equal(0, Programs.Run("OfficeTwinRibbon.exe", "--configure"));
        // The value name is the add-in id, and it is read under the current user's key.
        Assert.Equal(Path.Combine(Programs.Dir, "manifest.xml"), Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Office\16.0\WEF\Developer", "19bd6f06-9bc6-4a22-808d-fd5d3c79f2e5", null));
        Assert.Contains(Path.Combine(Programs.Dir, "manifest.xml"), File.ReadAllText(Path.Combine(Programs.Dir, "Office-profile.txt")));
    }

    [Fact]
    public void CheckRefusesProcessThatIsNotOfficeOrBadArguments() {
        // The test's own process id is a real process, but not an Office one.
        Assert.Equal(2, Programs.Run("OfficeTwinRibbon.exe", Process.GetCurrentProcess().Id.ToString()));
        Assert.Equal(2, Programs.Run("OfficeTwinRibbon.exe", "notapid"));
        Assert.Equal(2, Programs.Run("OfficeTwinRibbon.exe", "1", "2"));
    }
}
