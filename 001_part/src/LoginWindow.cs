/*
 * Runs WeChat QR sign-in in an embedded browser window and hands each outcome back to a caller
 * that polls for it. LoginWindows keeps pending attempts in a dictionary keyed by caller id,
 * guarded by a lock because Command may run on any thread. Each window is created on the
 * dispatcher's UI thread. Each LoginWindow loads a fixed page, accepts messages only from one
 * return page, validates them and reports one JSON result through its callback. Command returns
 * that result on later polls. Prune drops attempts that are too old or no longer polled and closes
 * their windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class LoginWindow : Form
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    private static string NetworkArguments()
    {
        // ProxyEnable is a DWORD, so an enabled proxy converts to the string "1"; a non-empty
        // AutoConfigURL means a PAC script, which this code does not translate.
        if (!string.Equals(System.Convert.ToString(Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                "ProxyEnable", 0)), "1")
            || !string.IsNullOrWhiteSpace(System.Convert.ToString(Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                "AutoConfigURL", ""))))
        {
            return "";
        }
        foreach (string root in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
        {
            foreach (string path in new[] {
                @"\Software\Policies\Microsoft\Edge",
                @"\Software\Policies\Microsoft\Edge\WebView2",
                @"\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings"
            })
            {
                foreach (string name in new[] { "ProxyMode", "ProxySettings", "ProxyServer", "ProxySettingsPerUser" })
                {
                    // The presence of any of these values, whatever its content, turns the
                    // override off.
                    if (Microsoft.Win32.Registry.GetValue(root + path, name, null) != null) return "";
                }
            }
        }
        string proxy = System.Convert.ToString(Microsoft.Win32.Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
            "ProxyServer", ""));
        if (!System.Text.RegularExpressions.Regex.IsMatch(proxy,
            @"^(localhost|127\.0\.0\.1):[0-9]{1,5}$")) return "";
        string bypass = System.Convert.ToString(Microsoft.Win32.Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
            "ProxyOverride", ""));
        // The allowed characters exclude quotes, so the list cannot end the quoted argument built
        // below.
        if (!System.Text.RegularExpressions.Regex.IsMatch(bypass, @"^[a-zA-Z0-9.*;:\-_<>\[\]/ ]{0,2048}$"))
            return "";
        return "--proxy-server=" + proxy
            + " --proxy-bypass-list=\"" + bypass + ";open.weixin.qq.com;*.weixin.qq.com;res.wx.qq.com;res2.wx.qq.com;wx.gtimg.com;res.wx.qq.com.cn\"";
    }

    /// <summary>
    /// Wraps a raw window handle so it can be passed as the owner to Form.Show.
    /// </summary>
    private sealed class OfficeOwner : IWin32Window
    {
        public IntPtr Handle { get; set; }
    }

    /// <summary>
    /// Owns the window by the foreground window only when that window belongs to the process
    /// matching host; any host other than "Excel" or "Word" maps to "POWERPNT".
    /// </summary>
    internal void Present(string host)
    {
        IntPtr fg = GetForegroundWindow();
        uint pid;
        GetWindowThreadProcessId(fg, out pid);
        string want = host == "Excel" ? "EXCEL" : host == "Word" ? "WINWORD" : "POWERPNT";
        bool owned = false;
        try
        {
            using (var p = Process.GetProcessById((int)pid))
            {
                owned = string.Equals(p.ProcessName, want, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (ArgumentException) { }
        if (owned)
        {
            StartPosition = FormStartPosition.CenterParent;
            Show(new OfficeOwner { Handle = fg });
        }
        else
        {
            Show();
        }
        Activate();
    }

    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
        new System.Web.Script.Serialization.JavaScriptSerializer();
    internal const string Origin = "https://office.hub.example";
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 web;
    private readonly string request;
    private readonly Action<string> report;
    /// <summary>
    /// Ensures report runs at most once, so a later close cannot overwrite a ticket or failure
    /// already delivered.
    /// </summary>
    private bool delivered;

    internal LoginWindow(string start, string host, Action<string> result)
    {
        web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        request = start;
        report = result;
        Text = "AI分身办公 · 示例中心微信登录 · " + host;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(440, 605);
        MinimumSize = new Size(350, 420);
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        Controls.Add(web);
        // WebView2 setup waits for Shown, and IsDisposed is rechecked after each await because the
        // window may have been closed meanwhile.
        Shown += async (s, e) =>
        {
            try
            {
                string profile = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AI-Office-Twin", "AccountWebView");
                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, profile,
                    new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(NetworkArguments()));
                if (IsDisposed) return;
                var controllerOptions = environment.CreateCoreWebView2ControllerOptions();
                controllerOptions.ProfileName = "WechatScan";
                // The in-private profile keeps cookies and storage from persisting past this
                // window.
                controllerOptions.IsInPrivateModeEnabled = true;
                await web.EnsureCoreWebView2Async(environment, controllerOptions);
                if (IsDisposed) return;
                var view = web.CoreWebView2;
                view.Settings.AreDevToolsEnabled = false;
                view.Settings.AreDefaultContextMenusEnabled = false;
                view.Settings.IsPasswordAutosaveEnabled = false;
                view.Settings.IsGeneralAutofillEnabled = false;
                view.NewWindowRequested += (a, b) => b.Handled = true;
                view.PermissionRequested += (a, b) => b.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
                view.NavigationStarting += (a, b) =>
                {
                    Uri target;
                    if (!Uri.TryCreate(b.Uri, UriKind.Absolute, out target)
                        || target.Scheme != "https"
                        || (target.Host != "hub.example"
                            && target.Host != "office.hub.example"
                            && target.Host != "open.weixin.qq.com")) b.Cancel = true;
                };
                view.WebMessageReceived += (a, b) =>
                {
                    Uri source;
                    // Query and fragment are ignored, but scheme, host and path must match the
                    // return page exactly.
                    if (!Uri.TryCreate(b.Source, UriKind.Absolute, out source)
                        || source.GetLeftPart(UriPartial.Path) != Origin + "/office-auth/return.html") return;
                    try
                    {
                        string message = b.TryGetWebMessageAsString();
                        // The length cap runs before deserializing; a non-string message makes
                        // TryGetWebMessageAsString throw, and that exception is caught below.
                        if (message == null || message.Length > 4000) return;
                        var fields = Json.Deserialize<Dictionary<string, string>>(message);
                        string type;
                        string state;
                        if (!fields.TryGetValue("type", out type) || type != "hub-return"
                            || !fields.TryGetValue("state", out state)
                            || !System.Text.RegularExpressions.Regex.IsMatch(state, @"^[\w-]{43}$")) return;
                        string ticket;
                        fields.TryGetValue("ticket", out ticket);
                        string error;
                        fields.TryGetValue("error", out error);
                        // A valid ticket takes precedence over an error. A message with neither is
                        // dropped and the window keeps waiting. Only validated fields are
                        // re-serialized, so extra fields never reach the caller.
                        if (!string.IsNullOrEmpty(ticket)
                            && System.Text.RegularExpressions.Regex.IsMatch(ticket,
                                @"^[A-Za-z0-9_-]{1,2300}\.[A-Za-z0-9_-]{43}$"))
                        {
                            Finish(Json.Serialize(new { type = type, state = state, ticket = ticket }));
                        }
                        else if (error == "expired" || error == "cancelled")
                        {
                            Finish(Json.Serialize(new { type = type, state = state, error = error }));
                        }
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                };
                // The request goes in the URL fragment, so it is not part of the HTTP request sent
                // to the server.
                view.Navigate(Origin + "/office-auth/open.html?desktop=1#" + request);
            }
            catch (Exception)
            {
                // Reports failure before closing; the "cancelled" sent by FormClosed is then
                // ignored because delivered is already set.
                if (!IsDisposed) { Finish("{\"error\":\"failed\"}"); Close(); }
            }
        };
        // Closing the window without a result reports "cancelled".
        FormClosed += (s, e) => Finish("{\"error\":\"cancelled\"}");
    }

    private void Finish(string message)
    {
        if (delivered) return;
        delivered = true;
        report(message);
    }
}

internal sealed class LoginWindows
{
    private sealed class Attempt
    {
        internal LoginWindow Window;
        internal string Result;
        internal DateTime Seen;
        internal DateTime Expires;
    }

    private readonly Control dispatcher;
    private readonly Dictionary<string, Attempt> entries = new Dictionary<string, Attempt>();

    internal LoginWindows(Control ui) { dispatcher = ui; }

    /// <summary>
    /// "signin" registers an attempt and opens its window later on the UI thread. "signin-close"
    /// removes the attempt and closes its window. Any other op with a known id polls. An unknown id
    /// answers "expired".
    /// </summary>
    internal string Command(string op, string id, string request, string host)
    {
        lock (entries)
        {
            if (op == "signin")
            {
                // Rejects a duplicate id and allows at most five attempts at once.
                if (entries.ContainsKey(id) || entries.Count >= 5 || request == null
                    || request.Length > 2000
                    || !System.Text.RegularExpressions.Regex.IsMatch(request,
                        @"^[a-zA-Z0-9_-]+\.[a-zA-Z0-9_-]{43}$")
                    || (host != "Excel" && host != "Word" && host != "PowerPoint"))
                    return "{\"error\":\"failed\"}";
                var attempt = new Attempt
                {
                    Seen = DateTime.UtcNow,
                    Expires = DateTime.UtcNow.AddMinutes(8)
                };
                entries[id] = attempt;
                dispatcher.BeginInvoke((Action)(() =>
                {
                    lock (entries)
                    {
                        // Close or Prune may have removed the attempt before this queued callback
                        // runs, in which case no window is created.
                        if (!entries.ContainsKey(id)) return;
                        attempt.Window = new LoginWindow(request,
                            host,
                            result =>
                            {
                                // The callback runs on the UI thread while Command reads Result
                                // under the same lock from other threads.
                                lock (entries) attempt.Result = result;
                            });
                        attempt.Window.Present(host);
                    }
                }));
                return "{\"waiting\":true}";
            }
            Attempt value;
            if (!entries.TryGetValue(id, out value)) return "{\"error\":\"expired\"}";
            value.Seen = DateTime.UtcNow;
            if (op == "signin-close")
            {
                // Removed first, so the "cancelled" written when the window closes lands on a
                // detached attempt that is never read.
                entries.Remove(id);
                dispatcher.BeginInvoke((Action)(() =>
                {
                    if (value.Window != null && !value.Window.IsDisposed) value.Window.Close();
                }));
                return "{}";
            }
            // A stored result is returned on every poll until the attempt is closed or pruned.
            return value.Result ?? "{\"waiting\":true}";
        }
    }

    /// <summary>
    /// Example: an attempt created at 10:00 and last polled at 10:03 is removed by a Prune at
    /// 10:05:30, because Seen is older than two minutes. Keys are copied first so entries can be
    /// removed during the loop.
    /// </summary>
    internal void Prune()
    {
        lock (entries)
        {
            foreach (string key in new List<string>(entries.Keys))
            {
                Attempt value = entries[key];
                if (value.Expires <= DateTime.UtcNow || value.Seen <= DateTime.UtcNow.AddMinutes(-2))
                {
                    entries.Remove(key);
                    if (value.Window != null && !value.Window.IsDisposed) value.Window.Close();
                }
            }
        }
    }
}

/// <summary>
/// Being const, the value is compiled into any referencing assembly at its build time.
/// </summary>
internal static class PackageVersion
{
    internal const string Current = "2.37.0";
}
