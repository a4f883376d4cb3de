/*
 * Builds a minimal .docx with System.IO.Packaging, runs OpenDocument.exe --copy on it, then reads
 * the parts of the copy to check the task-pane extension and the exit codes.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Xunit;

public class OpenDocumentTests {
    /// <summary>
    /// A new GUID in front of the name gives each call its own temporary path.
    /// </summary>
    static string Work(string name) { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name); }

    static string Document() {
        string path = Work("-src.docx");
        // CreateNew throws if the file is already there; the package holds only a main document
        // part and the root officeDocument relationship.
        using (var pkg = Package.Open(path, FileMode.CreateNew)) {
            var main = pkg.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
            using (var w = new StreamWriter(main.GetStream())) w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body/></w:document>");
            pkg.CreateRelationship(main.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
        }
        return path;
    }

    /// <summary>
    /// Returns the text of every part whose content type matches, so a count of zero or more than
    /// one can be asserted.
    /// </summary>
    static string[] Parts(string path, string contentType) {
        using (var pkg = Package.Open(path, FileMode.Open, FileAccess.Read))
            return pkg.GetParts().Where(p => p.ContentType == contentType).Select(p => { using (var r = new StreamReader(p.GetStream())) return r.ReadToEnd(); }).ToArray();
    }

    [Fact]
    public void CopyAttachesTaskPaneWithManifestVersionOnce() {
        string src = Document(), dst = Work("-dst.docx"), again = Work("-again.docx");
        Assert.Equal(0, Programs.Run("OpenDocument.exe", "--copy", src, dst));
        var extension = Assert.Single(Parts(dst, "application/vnd.ms-office.webextension+xml"));
        Assert.Contains("version=\"2.37.0\"", extension);
        Assert.Contains("19bd6f06-9bc6-4a22-808d-fd5d3c79f2e5", extension);
        // A second copy of the copy reuses its extension and pane.
        Assert.Equal(0, Programs.Run("OpenDocument.exe", "--copy", dst, again));
        Assert.Single(Parts(again, "application/vnd.ms-office.webextension+xml"));
        // Splitting on "<taskpane " and skipping the text before the first match leaves one piece
        // per taskpane element, and there must be exactly one.
        Assert.Single(Parts(again, "application/vnd.ms-office.webextensiontaskpanes+xml").Single().Split(new[] { "<taskpane " }, StringSplitOptions.None).Skip(1));
    }

    [Fact]
    public void CopyRefusesOtherExtensionOrExistingDestination() {
        string src = Document(), existing = Document();
        // Exit code 1 for a .xlsx destination, then for a destination that already exists, then
        // for a source that does not exist.
        Assert.Equal(1, Programs.Run("OpenDocument.exe", "--copy", src, Work("-dst.xlsx")));
        Assert.Equal(1, Programs.Run("OpenDocument.exe", "--copy", src, existing));
        Assert.Equal(1, Programs.Run("OpenDocument.exe", "--copy", Work("-missing.docx"), Work("-dst.docx")));
    }
}
