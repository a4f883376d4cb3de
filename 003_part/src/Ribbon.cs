/*
 * Checks, for one running PowerPoint, Word or Excel process given by its id, whether the add-in's
 * ribbon tab is visible, and if it is not, opens the matching starter file so Office loads the
 * add-in. Main maps the process to a shared static index, which selects the entry in every
 * parallel table. It then checks the registration and the starter file's hash before RibbonState
 * reads the ribbon through UI Automation. Load finds the application object, opens and closes the
 * starter, and polls RibbonState again. Each outcome is written as a one-line state to a
 * per-application log that Report later shows, and Main's exit code reports it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using Microsoft.Win32;

internal class Ribbon {
    private static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// These tables and the hash table are parallel: position 0 is PowerPoint, 1 is Word and 2 is
    /// Excel, and index picks one position for the whole run.
    /// </summary>
    private static readonly string[] names = { "PowerPoint", "Word", "Excel" };
    private static readonly string[] processes = { "POWERPNT", "WINWORD", "EXCEL" };
    private static readonly string[] frames = { "PPTFrameClass", "OpusApp", "XLMAIN" };
    private static readonly string[] surfaces = { "paneClassDC", "_WwG", "EXCEL7" };
    private static readonly string[] extensions = { ".pptx", ".docx", ".xlsx" };
    /// <summary>
    /// Expected SHA-256 of each starter file, in BitConverter's dash-separated uppercase hex form,
    /// so Valid can compare the strings directly.
    /// </summary>
    private static readonly string[] hashes = {
        "A0-BF-07-00-A8-2A-CB-83-C8-F5-E7-1B-EC-24-0C-8B-57-CF-5A-1A-89-32-11-BE-D5-F0-EB-DA-D4-34-70-46",
        "F7-5C-84-C7-5A-5D-86-4B-83-03-FF-D9-15-C6-90-63-AA-BC-23-62-8B-02-92-FA-36-D3-6A-EB-2B-56-C5-4B",
        "8E-13-62-7B-6B-81-97-5D-42-68-20-26-A7-F9-DF-AF-E2-F0-60-6A-64-05-26-0C-F7-E6-90-84-8A-B7-32-C8"
    };
    internal const string Addin = "19bd6f06-9bc6-4a22-808d-fd5d3c79f2e5";
    private const string Version = "2.37.0";
    /// <summary>
    /// Set once in Main from the process name; RibbonState, Load and State all read it implicitly,
    /// so it must be set before they run.
    /// </summary>
    private static int index = -1;

    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out int pid);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder b, int count);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr w, Callback cb, IntPtr arg);
    private delegate bool Callback(IntPtr w, IntPtr arg);
    [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint objectId, ref Guid iid, [MarshalAs(UnmanagedType.IDispatch)] out object result);

    private static string host { get { return names[index]; } }
    private static string Resource(int i) { return Path.Combine(dir, "Ribbon" + extensions[i]); }
    private static string Log(int i) { return Path.Combine(dir, names[i] + "-startup.log"); }
    /// <summary>
    /// Overwrites the log, so each file holds only the latest state, prefixed by a sortable local
    /// timestamp; write failures are ignored.
    /// </summary>
    private static void State(string value) { try { File.WriteAllText(Log(index), DateTime.Now.ToString("s") + " " + value); } catch { } }

    /// <summary>
    /// A missing or unreadable starter file makes the catch return false, the same result as a hash
    /// mismatch.
    /// </summary>
    private static bool Valid(int i) {
        try {
            using(var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Resource(i)))) == hashes[i];
        } catch { return false; }
    }

    /// <summary>
    /// Registration counts only if the per-user value names an existing file that is this folder's
    /// manifest.xml, compared ignoring case; a missing value gives null, which File.Exists rejects.
    /// </summary>
    private static bool Registered() {
        var path = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Office\16.0\WEF\Developer", Addin, null) as string;
        return File.Exists(path) && string.Equals(path, Path.Combine(dir, "manifest.xml"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a read-only text report and shows it in a modal window. It covers registration, the
    /// connection process and the startup shortcut, and for each application the starter hash, the
    /// running Office versions and the last logged state.
    /// </summary>
    private static void Report() {
        var text = new StringBuilder();
        text.AppendLine("AI分身办公 " + Version + "  ·  本机加载诊断");
        var profile = Path.Combine(dir, "Office-profile.txt");
        if(File.Exists(profile)) text.AppendLine(File.ReadAllText(profile));
        text.AppendLine("检测时间  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        text.AppendLine("当前用户插件注册  " + (Registered() ? "正常" : "缺失或路径不匹配，请用当前 Windows 账号安装"));
        text.AppendLine("连接服务  " + (Process.GetProcessesByName("OfficeTwinAvatar").Length > 0 ? "运行中" : "未运行，请从开始菜单打开「召唤助手」"));
        var startup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "AI分身办公连接服务.lnk");
        text.AppendLine("登录启动快捷方式  " + (File.Exists(startup) ? "已创建" : "缺失"));
        foreach(var name in processes) {
            int i=Array.IndexOf(processes,name); text.AppendLine(); text.AppendLine(names[i] + "  ·  启动资源" + (Valid(i)?"正常":"需重新安装"));
            var office = Process.GetProcessesByName(name);
            if(office.Length==0) text.AppendLine("尚未打开，请打开一个普通文档。");
            // Reading MainModule can throw for a process that cannot be inspected; such lines are
            // skipped, and each Process is disposed.
            foreach(var process in office) using(process) try { text.AppendLine("Office 文件版本  " + process.MainModule.FileVersionInfo.FileVersion); } catch { }
            if(File.Exists(Log(i))) text.AppendLine("最近检查  " + File.ReadAllText(Log(i)));
        }
        text.AppendLine(); text.AppendLine("present / verified  顶部已检测到 AI分身办公"); text.AppendLine("waiting / inactive  打开文档并切到前台，等待功能区加载"); text.AppendLine("protected / busy  保护视图、放映或编辑中，稍后复查"); text.AppendLine("unconfirmed / unavailable  请从开始菜单 → AI分身办公打开对应应用的启动文件，查看 Office 给出的加载提示。"); text.AppendLine("如提示管理员限制，请联系管理员核对加载项策略和 Office 版本。无需更改宏安全设置。");
        var monitor = Path.Combine(dir, "monitor.log");
        if(File.Exists(monitor)) text.AppendLine("服务信息  " + File.ReadAllText(monitor));
        var window = new System.Windows.Forms.Form{Text="AI分身办公 · 加载诊断",Width=640,Height=540,StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen};
        var box = new System.Windows.Forms.TextBox{ReadOnly=true,Multiline=true,ScrollBars=System.Windows.Forms.ScrollBars.Vertical,Dock=System.Windows.Forms.DockStyle.Fill,Text=text.ToString(),Font=new System.Drawing.Font("Microsoft YaHei UI",10F)};
        // Selecting an empty range at 0 leaves the caret at the top with no text highlighted.
        window.Controls.Add(box); box.Select(0,0); window.ShowDialog();
    }

    private static int Owner(IntPtr w) { int pid; GetWindowThreadProcessId(w, out pid); return pid; }

    /// <summary>
    /// Returns 2 when a tab whose name, with spaces removed, contains the add-in title sits in the
    /// tab row of an eligible frame. Returns 1 when no such tab exists but some frame shows a row
    /// of at least two tabs; handle is then the last such frame. Otherwise returns 0.
    /// </summary>
    private static int RibbonState(int id, out IntPtr handle) {
        handle = IntPtr.Zero;
        var frames = AutomationElement.RootElement.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, id));
        var tabs = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem);
        var foreground = GetForegroundWindow();
        foreach(AutomationElement frame in frames) {
            if(frame.Current.ClassName != Ribbon.frames[index]) continue;
            var h = (IntPtr)frame.Current.NativeWindowHandle;
            // When this process owns the foreground window, only that frame is examined; if
            // another process is in front, every frame of this process stays eligible.
            if(h != foreground && Owner(foreground) == id) continue;
            if(frame.Current.IsOffscreen || IsIconic(h) || !IsWindowEnabled(h)) continue;
            // The first tab item found is taken as part of the ribbon, and its parent's tab
            // children form the row that is searched.
            var first = frame.FindFirst(TreeScope.Descendants, tabs);
            if(first == null) continue;
            var parent = TreeWalker.ControlViewWalker.GetParent(first);
            if(parent == null) continue;
            var siblings = parent.FindAll(TreeScope.Children, tabs);
            foreach(AutomationElement item in siblings) if(item.Current.Name.Replace(" ", "").Contains("AI分身办公")) return 2;
            if(siblings.Count >= 2) handle = h;
        }
        return handle != IntPtr.Zero ? 1 : 0;
    }

    /// <summary>
    /// Returns the target process's application object, or null. It first walks the frame's child
    /// windows for this application's document surface class and reads Application from the
    /// accessible native object. The callback returns false to stop the walk once a result is
    /// found.
    /// </summary>
    private static object ApplicationFor(IntPtr root, int id) {
        object result = null;
        EnumChildWindows(root, delegate(IntPtr w, IntPtr arg) {
            var builder = new StringBuilder(100); GetClassName(w, builder, builder.Capacity);
            if(!string.Equals(builder.ToString(), surfaces[index], StringComparison.OrdinalIgnoreCase) || Owner(w) != id) return true;
            var iid = new Guid("00020400-0000-0000-C000-000000000046"); object native;
            if(AccessibleObjectFromWindow(w, unchecked((uint)-16), ref iid, out native) == 0 && native != null) {
                try { result = native.GetType().InvokeMember("Application", System.Reflection.BindingFlags.GetProperty, null, native, null); }
                catch { }
            }
            return result == null;
        }, IntPtr.Zero);
        if(result != null) return result;
        // Falls back to the running object table, which may return another process's instance, so
        // the result is checked. Word is checked by its active window's handle and Excel by its
        // main handle; PowerPoint is accepted only when it is the single such process in this
        // session.
        var application = Marshal.GetActiveObject(host + ".Application");
        if(index != 0) {
            int windowHandle = index == 1 ? (int)((dynamic)application).ActiveWindow.Hwnd : (int)((dynamic)application).Hwnd;
            if(Owner(new IntPtr(windowHandle)) != id) return null;
        } else {
            int live = 0;
            foreach(var process in Process.GetProcessesByName(processes[index])) using(process) if(process.SessionId==Process.GetCurrentProcess().SessionId) live++;
            if(live != 1) return null;
        }
        return application;
    }

    /// <summary>
    /// Return codes match Main: 0 verified, 1 opened but not confirmed, 4 nothing to act on or
    /// focus lost, 5 protected, presenting or busy. Every blocking case is checked before anything
    /// is opened.
    /// </summary>
    private static int Load(IntPtr frame, int id) {
        dynamic application = ApplicationFor(frame, id);
        if(application == null || application.Windows.Count == 0) return 4;
        if(application.ProtectedViewWindows.Count > 0 || index == 0 && application.SlideShowWindows.Count > 0) {
            State("protected"); return 5;
        }
        if(index == 2 && (!application.Ready || !application.Interactive)) { State("busy"); return 5; }
        var target = application.ActiveWindow; if(target == null) return 4;
        var expected = Resource(index);
        var document = index == 0 ? application.ActivePresentation : index == 1 ? application.ActiveDocument : application.ActiveWorkbook;
        if(document == null) return 4;
        string opened = (string)document.FullName;
        // If the active file is the starter itself, the run stops rather than opening it again.
        if(string.Equals(opened, expected, StringComparison.OrdinalIgnoreCase)) { State("starter"); return 4; }
        if(index != 0) {
            dynamic collection = index == 1 ? application.Documents : application.Workbooks;
            // Office collections are 1-based, so n runs from 1 to Count inclusive; a starter
            // already open by name is reported as busy.
            int n = 1;
            while(n <= collection.Count) {
                if(string.Equals((string)collection[n].Name, Path.GetFileName(expected), StringComparison.OrdinalIgnoreCase)) { State("busy"); return 5; }
                n++;
            }
        }
        // Focus is checked again just before opening, since the user may have switched windows
        // during the checks above.
        if(GetForegroundWindow() != frame || Owner(frame) != id) { State("inactive"); return 4; }
        dynamic starter = null;
        try {
            State("loading");
            if(index == 0) starter = application.Presentations.Open(expected, -1, -1, -1);
            else if(index == 1) starter = application.Documents.Open(FileName: expected, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: true);
            else starter = application.Workbooks.Open(Filename: expected, UpdateLinks: 0, ReadOnly: true, IgnoreReadOnlyRecommended: true, AddToMru: false);
            // The starter's window state is changed and the user's original window is reactivated,
            // errors ignored, so the user's document stays in front.
            try { if(index==0) starter.Windows[1].WindowState=2; } catch { }
            try { target.Activate(); } catch { }
            // Waits up to 16 × 500 ms = 8 s, probes the ribbon only from the sixth pass (after 3
            // s) and stops early once the tab appears.
            for(int i=0;i<16;i++) {
                System.Threading.Thread.Sleep(500);
                if(i>=5) { IntPtr ignored; try { if(RibbonState(id,out ignored)==2) break; } catch { } }
            }
        } finally {
            // Closing is retried up to six times, 400 ms apart, and the first success breaks out
            // of the loop.
            if(starter != null) for(int i = 0; i < 6; i++) try {
                if(index == 0) starter.Close();
                else if(index == 1) starter.Close(SaveChanges: 0);
                else starter.Close(SaveChanges: false);
                break;
            } catch { System.Threading.Thread.Sleep(400); }
        }
        // After closing, the ribbon is polled up to 6 × 800 ms = 4.8 s before the result is logged
        // as unconfirmed.
        for(int i = 0; i < 6; i++) {
            System.Threading.Thread.Sleep(800); IntPtr unused;
            if(RibbonState(id, out unused) == 2) { State("verified"); return 0; }
        }
        State("unconfirmed"); return 1;
    }

    [System.STAThread]
    private static int Main(string[] args) {
        try {
            // Each switch must be the only argument; otherwise that single argument must parse as
            // a process id, or the exit code is 2.
            if(args.Length == 1 && args[0] == "--configure") return OfficeProfile.Install(dir);
            if(args.Length == 1 && args[0] == "--diagnose") { Report(); return 0; }
            int id;
            if(args.Length != 1 || !int.TryParse(args[0], out id)) return 2;
            using(var process = Process.GetProcessById(id)) {
                index = Array.FindIndex(processes, delegate(string n){return string.Equals(n,process.ProcessName,StringComparison.OrdinalIgnoreCase);});
                // A process that is not one of the three Office executables, or that runs in
                // another session, is refused with code 2.
                if(index < 0 || process.SessionId != Process.GetCurrentProcess().SessionId) return 2;
                if(!Registered()) { State("registration missing"); return 3; }
                if(!Valid(index)) { State("invalid resource"); return 3; }
                IntPtr target; int state = RibbonState(id, out target);
                if(state == 2) { State("present"); return 0; }
                if(state == 0) { State("waiting"); return 4; }
                // With state 1, target is the frame that showed a tab row, and it must also be the
                // foreground window.
                if(target != GetForegroundWindow()) { State("inactive"); return 4; }
                // A short pause lets a ribbon that is still loading appear before the starter is
                // opened; the second probe can clear target, which ends the run with 4.
                System.Threading.Thread.Sleep(1100);
                if(RibbonState(id, out target) == 2) { State("present"); return 0; }
                if(target == IntPtr.Zero || target != GetForegroundWindow()) return 4;
                return Load(target, id);
            }
        } catch(Exception failure) { if(index >= 0) State("unavailable " + failure.GetBaseException().GetType().Name + " " + failure.GetBaseException().HResult); return 1; }
    }
}
