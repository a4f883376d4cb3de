/*
 * Static helpers decode Base64 UTF-8 text, convert hex colours to OLE integers, and normalise file
 * URIs or paths to backslash form.
 *
 * Restyles the open PowerPoint deck from a nine-line request and returns JSON counts, or "{}" when
 * any check or call fails. Run decodes the payload and checks the style name, three hex colours,
 * slide count, first and last slide IDs and file path against the active presentation, then walks
 * every shape on every slide. A chart is switched within its type pair and recoloured only when
 * all its series share that type; title, subtitle, body and qualifying text boxes get fonts and
 * colours by style. A failure on one shape only raises the skipped count.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

internal static class ThemeApply {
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
    internal static string Run(string payload)
    {
        // Empty or oversized payloads are rejected before decoding; the limit applies to the raw
        // payload.
        if (string.IsNullOrEmpty(payload) || payload.Length > 5500) return "{}";
        try
        {
            var p = Decode(payload).Split('\n');
            // The decoded request must have exactly nine lines: style, three colours, slide count,
            // first slide ID, last slide ID, chart flag and path.
            if (p.Length != 9 || !Regex.IsMatch(p[0], "^(consult|network|editorial|dashboard|ribbon|split|lab|formal)$"))
                return "{}";
            for (int x = 1; x < 4; x++) if (!Regex.IsMatch(p[x], "^[A-F0-9a-f]{6}$")) return "{}";
            // Throws if no running instance is registered, and the outer catch then returns "{}".
            dynamic app = Marshal.GetActiveObject("PowerPoint.Application");
            // Restyling is refused while a slide show or protected view window is open.
            if (app.SlideShowWindows.Count != 0 || app.ProtectedViewWindows.Count != 0) return "{}";
            dynamic active = app.ActivePresentation;
            int slideCount = (int)active.Slides.Count;
            if (slideCount < 1 || slideCount.ToString() != p[4]
                || active.Slides[1].SlideID.ToString() != p[5]
                || active.Slides[slideCount].SlideID.ToString() != p[6])
                return "{}";
            string requestedPath = PathName(p[8]);
            // Both paths go through PathName before an ordinal case-insensitive compare, and an
            // empty result for the requested path rejects the request.
            if (requestedPath.Length == 0 || !string.Equals(PathName((string)active.FullName), requestedPath, StringComparison.OrdinalIgnoreCase))
                return "{}";
            int accent = ColorValue(p[1]), soft = ColorValue(p[2]), grid = ColorValue(p[3]);
            string s = p[0];
            // Only the editorial and formal styles give titles the serif fonts.
            bool serif = s == "editorial" || s == "formal";
            int applied = 0, labels = 0, skipped = 0;
            // Group this apply into a single undo entry.
            app.StartNewUndoEntry();
            for (int i = 1; i <= slideCount; i++)
            {
                dynamic slide = active.Slides[i];
                int count = (int)slide.Shapes.Count;
                for (int n = 1; n <= count; n++)
                {
                    try
                    {
                        dynamic shape = slide.Shapes[n];
                        if (shape.HasChart == -1)
                        {
                            // When the chart flag is not "1", charts are left alone and are not
                            // counted as skipped.
                            if (p[7] != "1") continue;
                            dynamic chart = shape.Chart;
                            int originalType = (int)chart.ChartType;
                            int resultingType = originalType;
                            // Each supported type belongs to a pair, and the style only picks a
                            // member of that pair: a type-57 chart under "network" becomes 51,
                            // while under "lab" it stays 57.
                            if (originalType == 51 || originalType == 57)
                            {
                                resultingType = (s == "consult" || s == "editorial" || s == "formal" || s == "lab") ? 57 : 51;
                            }
                            else if (originalType == 4 || originalType == 65)
                            {
                                resultingType = (s == "split" || s == "editorial") ? 4 : 65;
                            }
                            else if (originalType == 5 || originalType == -4120)
                            {
                                resultingType = (s == "formal" || s == "ribbon") ? 5 : -4120;
                            }
                            else
                            {
                                skipped++;
                                continue;
                            }
                            // A series whose type differs from the chart's, or one off axis group
                            // 1 outside the 5/-4120 pair, marks the chart mixed, and it is skipped
                            // unchanged.
                            dynamic series = chart.SeriesCollection();
                            bool safe = true;
                            for (int c = 1; c <= series.Count; c++)
                            {
                                if (series.Item(c).ChartType != originalType
                                    || (originalType != 5 && originalType != -4120 && series.Item(c).AxisGroup != 1))
                                    safe = false;
                            }
                            if (!safe)
                            {
                                skipped++;
                                continue;
                            }
                            if (resultingType != originalType) chart.ChartType = resultingType;
                            applied++;
                            // Only the first two series are recoloured, the first with the soft
                            // colour and the second with the grid colour. The 4/65 pair is
                            // coloured through the line and the 51/57 pair through the fill.
                            if (originalType != 5 && originalType != -4120)
                            {
                                for (int c = 1; c <= Math.Min(2, (int)series.Count); c++)
                                {
                                    dynamic fmt = series.Item(c).Format;
                                    if (originalType == 4 || originalType == 65)
                                        fmt.Line.ForeColor.RGB = c == 1 ? soft : grid;
                                    else
                                        fmt.Fill.ForeColor.RGB = c == 1 ? soft : grid;
                                }
                            }
                            continue;
                        }
                        // Shapes without text are ignored and not counted.
                        if (shape.HasTextFrame != -1 || shape.TextFrame.HasText != -1) continue;
                        // Non-placeholders get 0, so among them only type-17 shapes pass the next
                        // filter.
                        int placeholder = shape.Type == 14 ? (int)shape.PlaceholderFormat.Type : 0;
                        bool title = placeholder == 1 || placeholder == 3;
                        bool subtitle = placeholder == 4;
                        if (!title && !subtitle && placeholder != 2 && placeholder != 7 && shape.Type != 17) continue;
                        // Shapes with a visible fill keep their styling.
                        if (shape.Fill.Visible == -1) continue;
                        dynamic range = shape.TextFrame.TextRange;
                        // A text box near the top counts as a title: on a 540-point-high slide its
                        // top must be under 102.6, with under 65 characters and a font of at least
                        // 21.
                        if (shape.Type == 17 && shape.Top < active.PageSetup.SlideHeight * 0.19
                            && range.Length < 65 && range.Font.Size >= 21)
                            title = true;
                        // Other text boxes are restyled only when their colour type is 1.
                        if (!title && !subtitle && shape.Type == 17 && range.Font.Color.Type != 1) continue;
                        dynamic font = range.Font;
                        if (title || subtitle)
                        {
                            font.NameFarEast = title && serif ? "宋体" : "微软雅黑";
                            font.Name = title && serif ? "Georgia" : "Aptos";
                            font.Bold = title ? -1 : 0;
                            font.Color.RGB = title ? accent : soft;
                            // A title at 24 points with 20 characters in a 500 by 60 box is raised
                            // to 26.
                            if (title && font.Size > 0 && font.Size < 26 && range.Length <= 20
                                && shape.Width > 420 && shape.Height >= 48)
                                font.Size = 26;
                        }
                        else
                        {
                            // Body text keeps its fonts. Only paragraphs with colour type 1 are
                            // recoloured: first-level ones of up to 22 characters get the soft
                            // colour and the rest get the accent colour.
                            int paragraphs = (int)range.Paragraphs().Count;
                            for (int pi = 1; pi <= paragraphs; pi++)
                            {
                                dynamic paragraph = range.Paragraphs(pi, 1);
                                if (paragraph.Font.Color.Type == 1)
                                {
                                    dynamic color = paragraph.Font.Color;
                                    color.RGB = paragraph.IndentLevel == 1 && paragraph.Length <= 22 ? soft : accent;
                                }
                            }
                        }
                        // Counts every restyled text shape, titles included.
                        labels++;
                    }
                    catch { skipped++; }
                }
            }
            // Example result: {"charts":2,"labels":14,"skipped":1}.
            return "{\"charts\":" + applied + ",\"labels\":" + labels + ",\"skipped\":" + skipped + "}";
        }
        catch { return "{}"; }
    }
}
