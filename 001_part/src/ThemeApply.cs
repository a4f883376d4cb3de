/*
 * Static helpers decode Base64 UTF-8 text, convert hex colours to OLE integers, and normalise file
 * URIs or paths to backslash form.
 */
using System;
using System.Drawing;
using System.Text;

internal static partial class ThemeApply {
    static string Decode(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
    /// <summary>
    /// Example: "FF0000" gives 255, because OLE colour integers keep red in the lowest byte.
    /// </summary>
    static int ColorValue(string value) { return ColorTranslator.ToOle(ColorTranslator.FromHtml("#" + value)); }
    static string PathName(string s) {
        Uri u;
        // Input that is not an absolute file URI skips this, so its slashes are only flipped and
        // trimmed.
        if (Uri.TryCreate(s, UriKind.Absolute, out u) && u.IsFile) s = u.LocalPath;
        return s.Replace('/', '\\').Trim();
    }
}
