/*
 * Tests the avatar's command service two ways: once by starting the built program and sending it
 * HTTP queries on the port from its config file, and once by calling Command directly on an
 * AvatarWindow inside the test. The remaining tests check Constrain and AvatarAnimation directly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class AvatarTests {
    [Fact]
    public void ServiceAnswersVersionAndSignInWithItsPolls() {
        string exe = Path.Combine(Programs.Dir, "OfficeTwinAvatar.exe"), request = "abc_DEF." + new string('a', 43);
        string port = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["port"].Value;
        using (var avatar = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }))
        using (var web = new WebClient()) {
            Func<string, string> ask = q => web.DownloadString("http://localhost:" + port + "/?" + q);
            try {
                string version = null;
                // The listener is not up until the process has started, so each WebException waits
                // 200 ms and tries again, for at most 100 tries (about 20 s).
                for (int i = 0; i < 100 && version == null; i++) try { version = ask("op=version"); } catch (WebException) { Thread.Sleep(200); }
                Assert.Equal("{\"version\":\"2.37.0\"}", version);
                Assert.Equal("{\"waiting\":true}", ask("op=signin&host=Word&id=1&request=" + request));
                string result = ask("op=poll&id=1");
                // Keeps polling while the answer is waiting, for at most 50 polls 200 ms apart.
                for (int i = 0; i < 50 && result == "{\"waiting\":true}"; i++) { Thread.Sleep(200); result = ask("op=poll&id=1"); }
                Assert.Equal("{\"error\":\"failed\"}", result);
                // A duplicate id, a malformed request, an unknown host and a sixth attempt are refused.
                Assert.Equal("{\"error\":\"failed\"}", ask("op=signin&host=Word&id=1&request=" + request));
                Assert.Equal("{\"error\":\"failed\"}", ask("op=signin&host=Word&id=2&request=abc"));
                Assert.Equal("{\"error\":\"failed\"}", ask("op=signin&host=Outlook&id=2&request=" + request));
                for (int id = 2; id <= 5; id++) Assert.Equal("{\"waiting\":true}", ask("op=signin&host=Excel&id=" + id + "&request=" + request));
                Assert.Equal("{\"error\":\"failed\"}", ask("op=signin&host=Excel&id=6&request=" + request));
                Assert.Equal("{}", ask("op=signin-close&id=1"));
                // After signin-close, a poll of the same id answers expired rather than failed.
                Assert.Equal("{\"error\":\"expired\"}", ask("op=poll&id=1"));
            } finally { avatar.Kill(); }
        }
    }

    [Fact]
    public void BindAndMotionDriveTheBubbleAndTypedTextIsFetched() {
        using (var avatar = new AvatarWindow()) {
            // Command calls Invoke for bind and motion, and Invoke needs the window handle, which
            // Show creates.
            avatar.Show();
            Assert.Equal("{}", avatar.Command("bind", null, null, "Word", null));
            // Single also checks that binding opened exactly one Companion form.
            var bubble = Application.OpenForms.OfType<Companion>().Single();
            Label status = bubble.Controls.OfType<Label>().Single();
            Assert.True(bubble.Visible);
            Assert.Equal("Word  ·  点击与我对话", status.Text);
            avatar.Command("motion", null, null, null, "work");
            Assert.Equal("Word  ·  正在处理", status.Text);
            avatar.Command("motion", null, null, null, "idle");
            Assert.False(bubble.Visible);
            bubble.Expand();
            bubble.Controls.OfType<TextBox>().Single().Text = "  hi ";
            bubble.Controls.OfType<Button>().Single(b => b.Text == "↑").PerformClick();
            Assert.Equal("{\"payload\":\"text:hi\"}", avatar.Command("fetch", null, null, null, null));
            // The first fetch removed the only queued payload, so the queue is empty and the
            // answer is "{}".
            Assert.Equal("{}", avatar.Command("fetch", null, null, null, null));
        }
    }

    [Fact]
    public void ThemeWithoutPowerPointAnswersEmpty() {
        // The fields are joined by newlines and the result is Base64-encoded to form the theme
        // payload.
        string request = Convert.ToBase64String(Encoding.UTF8.GetBytes("consult\nFF0000\n00FF00\n0000FF\n3\n256\n258\n1\nC:\\deck.pptx"));
        using (var avatar = new AvatarWindow()) Assert.Equal("{}", avatar.Command("theme", null, null, null, request));
    }

    [Fact]
    public void ConstrainKeepsTheWindowInsideTheWorkingArea() {
        var area = new Rectangle(0, 0, 1920, 1040);
        // Width 100 in a 1920-wide area caps x at 1820, and y -5 is raised to the top, 0.
        Assert.Equal(new Point(1820, 0), AvatarWindow.Constrain(new Point(1900, -5), area, new Size(100, 100)));
        // x -30 is raised to 0, and y 1000 is capped at 1040 - 100 = 940.
        Assert.Equal(new Point(0, 940), AvatarWindow.Constrain(new Point(-30, 1000), area, new Size(100, 100)));
    }

    [Fact]
    public void OneShotClipsFallBackToIdleAndIdleNeverRepeatsAGesture() {
        // Seeding Random with 1 makes the later idle choices the same on every run.
        var animation = new AvatarAnimation(AvatarMotionAtlas.Load(), new Random(1));
        animation.Set("work", 0);
        animation.Frame(60000);
        Assert.Equal("work", animation.Clip);
        // A clip set at 60000 while work is playing leaves work in place.
        animation.Set("accepted", 60000);
        Assert.Equal("work", animation.Clip);
        animation.Set("ack", 0);
        // ack set at time 0 starts at frame 32; by 1000 ms it has ended and the animation is back
        // at idle frame 0.
        Assert.Equal(32, animation.Frame(0));
        Assert.Equal(0, animation.Frame(1000));
        Assert.Equal("idle", animation.Clip);
        animation.Set("idle", 0);
        animation.Frame(30000);
        string first = animation.Clip;
        animation.Frame(40000);
        animation.Frame(60000);
        // After 60 s of idle the clip is a gesture, and it is a different one from the gesture
        // seen at 30 s.
        Assert.NotEqual("idle", animation.Clip);
        Assert.NotEqual(first, animation.Clip);
    }
}
