/*
 * Copies an existing .docx, .xlsx or .pptx into a new file and embeds a web add-in task pane in
 * the copy so the pane shows when it opens. Main gets the source and destination either from
 * "--copy src dst" arguments or from file dialogs, then calls Copy. Copy duplicates the source
 * into a temporary file beside the destination and opens it as a package. Attach then edits the
 * task pane and web extension parts, and Copy moves the finished file into place. Attach reuses a
 * task pane part and a web extension that already name the add-in, so a second run adds no
 * duplicate entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

internal static class OpenDocument
{
    /// <summary>
    /// Compared case-insensitively with each web extension's reference id, and written into any new
    /// one.
    /// </summary>
    const string Addin = "19bd6f06-9bc6-4a22-808d-fd5d3c79f2e5";
    static readonly XNamespace Pane = "http://schemas.microsoft.com/office/webextensions/taskpanes/2010/11";
    static readonly XNamespace Web = "http://schemas.microsoft.com/office/webextensions/webextension/2010/11";
    static readonly XNamespace Ref = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Relationship type base; "webextensiontaskpanes" is appended for the package-level link and
    /// "webextension" for links from the task pane part.
    /// </summary>
    const string Rel = "http://schemas.microsoft.com/office/2011/relationships/";

    static Uri Part(string name) { return PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative)); }
    /// <summary>
    /// Prohibits DTDs, uses no resolver and caps input at 8,388,608 characters; preserving
    /// whitespace keeps the existing layout when the part is written back.
    /// </summary>
    static XDocument Read(PackagePart p) { using (var s = p.GetStream()) { var r = System.Xml.XmlReader.Create(s, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8L * 1024 * 1024 }); try { return XDocument.Load(r, LoadOptions.PreserveWhitespace); } finally { r.Dispose(); } } }
    /// <summary>
    /// FileMode.Create truncates the part stream, so the new XML fully replaces the old content.
    /// </summary>
    static void Write(PackagePart p, XDocument x) { using (var s = p.GetStream(FileMode.Create, FileAccess.Write)) x.Save(s); }

    static void Attach(Package pkg, string prefix)
    {
        // Any part under /_xmlsignatures/ makes the package count as signed, and it is rejected
        // before any edit.
        if (pkg.GetParts().Any(p => p.Uri.OriginalString.StartsWith("/_xmlsignatures/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("请选择未签名的工作副本。");
        // SingleOrDefault throws if the package has more than one task pane relationship.
        var rel = pkg.GetRelationshipsByType(Rel + "webextensiontaskpanes").SingleOrDefault();
        PackagePart tp;
        XDocument panes;
        // With no task pane part yet, one is created in the format's folder and linked from the
        // package root; for example, prefix "xl" gives /xl/webextensions/taskpanes.xml.
        if (rel == null)
        {
            tp = pkg.CreatePart(Part(prefix + "/webextensions/taskpanes.xml"), "application/vnd.ms-office.webextensiontaskpanes+xml", CompressionOption.Normal);
            pkg.CreateRelationship(tp.Uri, TargetMode.Internal, Rel + "webextensiontaskpanes");
            panes = new XDocument(new XElement(Pane + "taskpanes"));
        }
        else { tp = pkg.GetPart(PackUriHelper.ResolvePartUri(rel.SourceUri, rel.TargetUri)); panes = Read(tp); }

        string refId = null;
        // A matching web extension keeps its existing relationship id, so no second extension is
        // created.
        foreach (var r in tp.GetRelationshipsByType(Rel + "webextension").Where(r => r.TargetMode == TargetMode.Internal))
        {
            var d = Read(pkg.GetPart(PackUriHelper.ResolvePartUri(tp.Uri, r.TargetUri)));
            var x = d.Root.Element(Web + "reference"); if (x != null && string.Equals((string)x.Attribute("id"), Addin, StringComparison.OrdinalIgnoreCase)) { refId = r.Id; break; }
        }
        if (refId == null)
        {
            // Reads the Version child of the root of manifest.xml beside the executable, in any
            // namespace; Single throws on none or several.
            string version = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest.xml")).Root.Elements().Single(e => e.Name.LocalName == "Version").Value;
            // A random GUID in the part name keeps the new part from clashing with existing parts.
            var p = pkg.CreatePart(Part(prefix + "/webextensions/office-twin-" + Guid.NewGuid().ToString("N") + ".xml"), "application/vnd.ms-office.webextension+xml", CompressionOption.Normal);
            Write(p, new XDocument(new XElement(Web + "webextension",
                new XAttribute("id", Guid.NewGuid().ToString("B")),
                new XElement(Web + "reference", new XAttribute("id", Addin), new XAttribute("version", version), new XAttribute("store", "developer"), new XAttribute("storeType", "Registry")),
                new XElement(Web + "alternateReferences"),
                new XElement(Web + "properties", new XElement(Web + "property", new XAttribute("name", "Office.AutoShowTaskpaneWithDocument"), new XAttribute("value", "true"))),
                new XElement(Web + "bindings"))));
            refId = tp.CreateRelationship(p.Uri, TargetMode.Internal, Rel + "webextension").Id;
        }
        // A pane whose webextensionref r:id equals refId is only made visible; otherwise a new
        // pane is docked on the right, 350 wide.
        var existing = panes.Root.Elements(Pane + "taskpane").FirstOrDefault(e => e.Elements(Pane + "webextensionref").Any(r => (string)r.Attribute(Ref + "id") == refId));
        if (existing != null) existing.SetAttributeValue("visibility", "1");
        else panes.Root.Add(new XElement(Pane + "taskpane", new XAttribute("dockstate", "right"), new XAttribute("visibility", "1"), new XAttribute("width", "350"), new XAttribute("row", "1"), new XElement(Pane + "webextensionref", new XAttribute(Ref + "id", refId))));
        Write(tp, panes);
    }

    static void Copy(string src, string dst)
    {
        string ext = Path.GetExtension(src).ToLowerInvariant();
        // For example, "Report.XLSX" lowers to ".xlsx" and gives "xl"; any other extension gives
        // null.
        string prefix = ext == ".docx" ? "word" : ext == ".xlsx" ? "xl" : ext == ".pptx" ? "ppt" : null;
        // Rejects an unsupported type, a destination with a different extension, or a destination
        // that already exists.
        if (prefix == null || !string.Equals(ext, Path.GetExtension(dst), StringComparison.OrdinalIgnoreCase) || File.Exists(dst)) throw new IOException("请选择相同格式的新文件名。");
        // The temporary file sits in the destination's directory, so the final File.Move stays
        // within one folder.
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dst)), Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var work = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                using (var input = File.OpenRead(src)) input.CopyTo(work);
                // Rewinds after the copy so Package.Open reads from the start.
                work.Position = 0;
                // Disposing the package flushes its edits into the temporary stream before that
                // stream closes and is moved.
                using (var pkg = Package.Open(work, FileMode.Open, FileAccess.ReadWrite)) Attach(pkg, prefix);
            }
            File.Move(temp, dst); // No replacement, overwrite or delete of the original.
        }
        finally
        {
            // Deletes the temporary file only after a failure; after a successful move it no
            // longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    [STAThread] static int Main(string[] args)
    {
        // Runs headless only with exactly three arguments, the first being "--copy"; anything else
        // shows dialogs.
        bool headless = args.Length == 3 && args[0] == "--copy";
        // Any exception returns exit code 1, shown in a message box or, when headless, written to
        // standard error.
        try
        {
            if (headless) { Copy(args[1], args[2]); return 0; }
            using (var open = new OpenFileDialog { Title = "选择已有文件", Filter = "Office 文件|*.docx;*.xlsx;*.pptx" })
            {
                // Cancelling either dialog exits with code 0.
                if (open.ShowDialog() != DialogResult.OK) return 0;
                string ext = Path.GetExtension(open.FileName);
                // Suggests the same folder and a suffixed name with the same extension, which Copy
                // requires.
                using (var save = new SaveFileDialog { Title = "保存带插件的工作副本", InitialDirectory = Path.GetDirectoryName(open.FileName), Filter = "Office 文件|*" + ext, FileName = Path.GetFileNameWithoutExtension(open.FileName) + "-AI分身办公" + ext })
                {
                    if (save.ShowDialog() != DialogResult.OK) return 0;
                    Copy(open.FileName, save.FileName);
                    // Opens the new copy in its associated application.
                    Process.Start(new ProcessStartInfo(save.FileName) { UseShellExecute = true });
                }
            }
            return 0;
        }
        catch (Exception e) { if (!headless) MessageBox.Show(e.Message, "AI分身办公"); else Console.Error.WriteLine(e.Message); return 1; }
    }
}
