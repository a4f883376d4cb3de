/*
 * Starts the program: the avatar, a borderless top-most layered form drawn through Gdi from the
 * embedded sprite sheet at the frame AvatarAnimation gives, with the Companion bubble beside it, the
 * timers for RibbonMonitor and LoginWindows, and the command service the Office add-in calls on
 * localhost. A left-button press drags the avatar while GetAsyncKeyState reports the button held;
 * a press that never moved toggles the bubble.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Windows.Forms;

internal sealed class AvatarWindow : Form {
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly AvatarMotionAtlas atlas = AvatarMotionAtlas.Load();
    private readonly Bitmap sheet = new Bitmap(typeof(AvatarWindow).Assembly.GetManifestResourceStream("AvatarSheet.png"));
    private readonly AvatarAnimation animation;
    private readonly Companion companion;
    private readonly LoginWindows logins;
    private readonly RibbonMonitor monitor = new RibbonMonitor();
    /// <summary>Submit payloads wait here until the add-in fetches them.</summary>
    private readonly ConcurrentQueue<string> submitted = new ConcurrentQueue<string>();
    private int shown = -1;
    private Point grab;
    private bool dragging, moved;
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x80000; return p; } }
    internal AvatarWindow() {
        animation = new AvatarAnimation(atlas, new Random());
        companion = new Companion(this);
        companion.Submit += t => submitted.Enqueue(t);
        logins = new LoginWindows(this);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        Text = "AI分身办公";
        Size = new Size(sheet.Width / atlas.columns, sheet.Height / atlas.rows);
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(area.Right - Width - 24, area.Bottom - Height - 24);
        MouseDown += (o, e) => { if (e.Button == MouseButtons.Left) { dragging = true; moved = false; grab = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top); } };
        Every(1000 / atlas.fps, Step);
        Every(3000, monitor.Tick);
        Every(30000, logins.Prune);
    }
    private void Every(int interval, Action tick) { var t = new Timer { Interval = interval }; t.Tick += (o, e) => tick(); t.Start(); Disposed += (o, e) => t.Dispose(); }
    /// <summary>Keeps a window of this size inside the area, e.g. x 1900 for width 100 becomes 1820 in a 1920-wide area.</summary>
    internal static Point Constrain(Point p, Rectangle area, Size size) {
        return new Point(Math.Max(area.Left, Math.Min(p.X, area.Right - size.Width)), Math.Max(area.Top, Math.Min(p.Y, area.Bottom - size.Height)));
    }
    private void Step() {
        if (dragging) {
            Point p = new Point(Cursor.Position.X - grab.X, Cursor.Position.Y - grab.Y);
            if ((Gdi.GetAsyncKeyState(1) & 0x8000) == 0) { dragging = false; if (!moved) companion.Toggle(); }
            else if (moved || Math.Abs(p.X - Left) + Math.Abs(p.Y - Top) > 4) { moved = true; Location = Constrain(p, Screen.FromPoint(Cursor.Position).WorkingArea, Size); }
        }
        int frame = animation.Frame(clock.ElapsedMilliseconds);
        if (frame != shown && IsHandleCreated) Draw(frame);
    }
    /// <summary>Copies one frame of the sheet into a premultiplied DIB section and hands it to UpdateLayeredWindow.</summary>
    private void Draw(int frame) {
        shown = frame;
        IntPtr screen = Gdi.GetDC(IntPtr.Zero), dc = Gdi.CreateCompatibleDC(screen), pixels;
        var info = new Gdi.BitmapInfo { header = new Gdi.BitmapHeader { size = 40, width = Width, height = -Height, planes = 1, bits = 32 } };
        IntPtr dib = Gdi.CreateDIBSection(screen, ref info, 0, out pixels, IntPtr.Zero, 0), old = Gdi.SelectObject(dc, dib);
        using (var image = new Bitmap(Width, Height, Width * 4, PixelFormat.Format32bppPArgb, pixels))
        using (Graphics g = Graphics.FromImage(image)) {
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(sheet, new Rectangle(0, 0, Width, Height), frame % atlas.columns * Width, frame / atlas.columns * Height, Width, Height, GraphicsUnit.Pixel);
        }
        Gdi.Pt point = new Gdi.Pt(Left, Top), size = new Gdi.Pt(Width, Height), source = new Gdi.Pt(0, 0);
        var blend = new Gdi.Blend { opacity = 255, alpha = 1 };
        Gdi.UpdateLayeredWindow(Handle, screen, ref point, ref size, dc, ref source, 0, ref blend, 2);
        Gdi.SelectObject(dc, old); Gdi.DeleteObject(dib); Gdi.DeleteDC(dc); Gdi.ReleaseDC(IntPtr.Zero, screen);
    }
    /// <summary>
    /// Answers one request of the add-in with the JSON text the called code returns. Bind and motion
    /// run on the UI thread; sign-in, theme, fetch and version answer on the caller's thread.
    /// </summary>
    internal string Command(string op, string id, string request, string host, string payload) {
        string next;
        switch (op) {
            case "theme": return ThemeApply.Run(payload);
            case "bind": Invoke((Action)(() => companion.Bind(host))); return "{}";
            case "motion": Invoke((Action)(() => { animation.Set(payload, clock.ElapsedMilliseconds); companion.Motion(payload); })); return "{}";
            case "fetch": return submitted.TryDequeue(out next) ? new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { payload = next }) : "{}";
            case "version": return "{\"version\":\"" + PackageVersion.Current + "\"}";
            default: return logins.Command(op, id, request, host);
        }
    }
    /// <summary>Each request names its fields in the query string, e.g. /?op=signin-close&amp;id=7.</summary>
    private void Serve(HttpListener listener) {
        while (true) {
            HttpListenerContext c = listener.GetContext();
            var q = c.Request.QueryString;
            string answer;
            try { answer = Command(q["op"], q["id"], q["request"], q["host"], q["payload"]); } catch (Exception) { answer = "{\"error\":\"failed\"}"; }
            byte[] body = Encoding.UTF8.GetBytes(answer);
            c.Response.AddHeader("Access-Control-Allow-Origin", LoginWindow.Origin);
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        var avatar = new AvatarWindow();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:" + ConfigurationManager.AppSettings["port"] + "/");
        listener.Start();
        avatar.Load += (o, e) => new System.Threading.Thread(() => avatar.Serve(listener)) { IsBackground = true }.Start();
        Application.Run(avatar);
    }
}
