/*
 * Implements a borderless top-most bubble tied to the avatar form, in two sizes: a 38-pixel status
 * strip that a timer closes, and a 114-pixel panel with a text box and buttons. Every user action
 * goes through Dispatch, which raises Submit and locks input until Bind or Motion("accepted" or
 * "failed") unlocks it. Motion maps the avatar's mode to the status text and dot colour, and Place
 * keeps the bubble next to the avatar inside the screen's working area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Borderless quick-input bubble shown beside the avatar. It peeks with a
// status line and expands into a box for typed requests.
internal sealed class Companion : Form {
    private readonly TextBox edit = new TextBox();
    private readonly Label status = new Label();
    private readonly Button send = new Button();
    /// <summary>
    /// Closes the status strip 4.2 seconds after the last Peek, but only while it is collapsed.
    /// </summary>
    private readonly Timer fade = new Timer { Interval = 4200 };
    private readonly Form owner;
    /// <summary>
    /// state picks the dot colour in OnPaint, and host is one of the four names Bind accepts.
    /// </summary>
    private string state = "idle", host = "Office";
    private bool expanded;
    /// <summary>
    /// waiting runs from Dispatch until a reply arrives, and it both blocks a second Dispatch and
    /// keeps the expanded bubble open when it loses focus.
    /// </summary>
    private bool waiting;
    internal event Action<string> Submit;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, string l);
    /// <summary>
    /// Showing never takes focus from the Office window, so Expand has to call Activate itself.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 128; return p; } }
    internal Companion(Form avatar) {
        owner = avatar;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.White;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Font = new Font("Microsoft YaHei UI", 9);
        ForeColor = Color.FromArgb(34, 44, 57);
        Text = "AI分身办公 · 快捷对话";
        status.SetBounds(26, 9, 242, 24); status.AutoEllipsis = true; status.Cursor = Cursors.Hand; status.Click += (o, e) => Expand(); Controls.Add(status);
        edit.SetBounds(14, 47, 235, 26); edit.BorderStyle = BorderStyle.None; edit.MaxLength = 2000;
        edit.AccessibleName = "给当前 Office 文件发指令"; Controls.Add(edit);
        // The placeholder hint is sent as a window message, which needs the edit's handle and
        // therefore has to wait for HandleCreated.
        edit.HandleCreated += (o, e) => SendMessage(edit.Handle, 0x1501, (IntPtr)1, "输入要求，回车发送");
        // Both keys are suppressed so they are not passed on to the text box after being handled
        // here.
        edit.KeyDown += (o, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Send(); } else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Hide(); } };
        Add(send, "↑", 256, 38, 34, 31, () => Send()); send.BackColor = Color.FromArgb(25, 48, 59); send.ForeColor = Color.White; send.AccessibleName = "发送";
        // Submit payloads are "" for the full conversation, ":voice", ":attach", or typed text
        // prefixed with "text:".
        var full = new Button(); Add(full, "完整对话", 8, 77, 83, 28, () => Dispatch(""));
        var voice = new Button(); Add(voice, "语音", 96, 77, 54, 28, () => Dispatch(":voice"));
        var attach = new Button(); Add(attach, "附件", 156, 77, 54, 28, () => Dispatch(":attach"));
        var close = new Button(); Add(close, "×", 267, 5, 28, 25, () => Hide());
        fade.Tick += (o, e) => { fade.Stop(); if (!expanded) Hide(); };
        // Hiding always collapses the bubble, so the next Peek starts from the strip.
        VisibleChanged += (o, e) => { if (!Visible) expanded = false; };
        Deactivate += (o, e) => { if (expanded && !waiting) Hide(); };
        avatar.VisibleChanged += (o, e) => { if (!avatar.Visible) { Hide(); edit.Clear(); } }; avatar.Disposed += (o, e) => { fade.Dispose(); Dispose(); };
    }
    private void Add(Button b, string caption, int x, int y, int w, int h, Action click) { b.Text = caption; b.SetBounds(x, y, w, h); b.Cursor = Cursors.Hand; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.BackColor = Color.FromArgb(242, 245, 247); b.Click += (o, e) => click(); Controls.Add(b); }
    private void Send() { string t = edit.Text.Trim(); if (t.Length > 0) Dispatch("text:" + t); }
    /// <summary>
    /// For example, typing "  hi " and pressing Enter raises Submit("text:hi"), and a second Enter
    /// before any reply does nothing.
    /// </summary>
    private void Dispatch(string t) { if (waiting) return; waiting = true; send.Enabled = false; edit.ReadOnly = true; status.Text = "正在连接 " + host + "…"; if (Submit != null) Submit(t); }
    /// <summary>
    /// Unknown names fall back to "Office", and the input lock is cleared before the "ack" peek.
    /// </summary>
    internal void Bind(string name) { host = name == "Excel" || name == "PowerPoint" || name == "Word" ? name : "Office"; edit.Clear(); waiting = false; send.Enabled = true; edit.ReadOnly = false; expanded = false; Motion("ack"); }
    internal void Motion(string mode) {
        if (!owner.Visible) return;
        // Motion does nothing while the avatar is hidden, so waiting stays as it was. "accepted"
        // clears and hides the bubble and returns before the status text changes, while "failed"
        // unlocks input and then shows its message.
        if (mode == "accepted" || mode == "failed") { waiting = false; send.Enabled = true; edit.ReadOnly = false; if (mode == "accepted") { edit.Clear(); Hide(); expanded = false; return; } }
        // Modes without their own text, such as "ack" and "idle", show the click prompt.
        state = mode; status.Text = host + "  ·  " + (mode == "work" ? "正在处理" : mode == "speak" ? "正在讲解" : mode == "listen" ? "正在听" : mode == "done" ? "已完成" : mode == "failed" ? "请关闭已有对话再发送" : "点击与我对话");
        Invalidate();
        if (mode == "idle" && !expanded) { Hide(); return; }
        if (!expanded && mode != "idle") Peek();
    }
    private void Place() {
        // The bubble first goes left of the avatar, vertically centred on it. If that overflows
        // the left edge, it moves to the right side, and if that also overflows it is pinned 10
        // pixels from the right edge, above the avatar when there is room and below it otherwise.
        Rectangle area = Screen.FromControl(owner).WorkingArea; Point p = new Point(owner.Left - Width - 6, owner.Top + (owner.Height - Height) / 2);
        if (p.X < area.Left) p.X = owner.Right + 6; if (p.X + Width > area.Right) { p.X = area.Right - Width - 10; p.Y = owner.Top > area.Top + Height ? owner.Top - Height - 6 : owner.Bottom + 6; }
        Location = AvatarWindow.Constrain(p, area, Size);
    }
    private void Shape(bool full) {
        // The arcs below read Width and Height, so they must follow this resize, and the old
        // region is disposed only after the new one is assigned.
        expanded = full; ClientSize = new Size(302, full ? 114 : 38);
        using (GraphicsPath p = new GraphicsPath()) {
            int radius = 28; p.AddArc(0, 0, radius, radius, 180, 90); p.AddArc(Width - radius, 0, radius, radius, 270, 90); p.AddArc(Width - radius, Height - radius, radius, radius, 0, 90); p.AddArc(0, Height - radius, radius, radius, 90, 90); p.CloseFigure();
            Region old = Region; Region = new Region(p); if (old != null) old.Dispose();
        }
        Place(); if (!Visible) Show();
    }
    /// <summary>
    /// Peek never shrinks an expanded bubble that is showing, and restarting the timer extends the
    /// close delay.
    /// </summary>
    internal void Peek() { if (expanded && Visible) return; Shape(false); fade.Stop(); fade.Start(); }
    internal void Expand() { fade.Stop(); Shape(true); Activate(); edit.Focus(); }
    internal void Toggle() { if (Visible && expanded) Hide(); else Expand(); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The dot is orange-red after a failure, dark orange while working, and teal otherwise.
        graphics.FillEllipse(state == "failed" ? Brushes.OrangeRed : state == "work" ? Brushes.DarkOrange : Brushes.Teal, 11, 15, 8, 8);
        if (expanded) graphics.DrawLine(Pens.Gainsboro, 12, 34, 287, 34);
    }
}
