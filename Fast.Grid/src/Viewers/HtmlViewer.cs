/*
 * Draws an HtmlContent cell as styled text: HtmlLite.Parse reduces the markup to plain text plus
 * runs that carry bold, italic and underline flags over absolute character offsets. Render splits
 * the text on newlines, cuts each line into chunks at run boundaries and draws each chunk with its
 * own typeface, moving x by the chunk's width. MeasureContent sizes the cell from the longest line
 * measured in bold, multiplied by the line count.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class HtmlViewer : ICellViewer
{
    public bool CanRender(Type valueType, object? value) => value is HtmlContent || valueType == typeof(HtmlContent);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (ctx.Value is not HtmlContent html)
        {
            return;
        }

        var (text, runs) = HtmlLite.Parse(html.Html);
        if (text.Length == 0)
        {
            return;
        }

        bounds = IdentityColorPaint.ApplySwatch(dc, bounds, ctx);
        dc.PushClip(new RectangleGeometry(bounds));
        var x0 = bounds.X + ctx.PaddingX;
        var y = bounds.Y + ctx.PaddingY;
        var lineAbs = 0;
        // Line height comes from a fixed sample, so every line moves down by the same step
        // whatever its content.
        var lineHeight = ctx.TextCache.Measure("Ag", ctx.Typeface, ctx.FontSize, wrap: false).Height;
        foreach (var line in text.Split('\n'))
        {
            var x = x0;
            var i = 0;
            while (i < line.Length)
            {
                var abs = lineAbs + i;
                // Run offsets are absolute across the whole text, so the line-local index is
                // shifted by lineAbs; when no run covers abs, FirstOrDefault yields a default run
                // with Length 0 and no styling.
                var run = runs.FirstOrDefault(r => abs >= r.Start && abs < r.Start + r.Length);
                // Inside a run the chunk ends at the run's end, capped at the line end; outside
                // any run it ends where the next run starts. E.g. lineAbs 10, run Start 12 Length
                // 5, i 4: abs 14, so next is min(line length, 7).
                var next = run.Length > 0 ? Math.Min(line.Length, (run.Start + run.Length) - lineAbs) : NextRunBoundary(runs, abs, lineAbs, line.Length);
                var chunk = line[i..next];
                var typeface = ctx.Palette.GetTypeface(ctx.Typeface.FontFamily.Source, run.Bold, run.Italic);
                var ft = ctx.TextCache.Get(chunk, typeface, ctx.FontSize, ctx.Foreground, double.PositiveInfinity, false, false);
                if (run.Underline)
                {
                    ft.SetTextDecorations(System.Windows.TextDecorations.Underline);
                }

                dc.DrawText(ft, new Point(x, y));
                x += ft.WidthIncludingTrailingWhitespace;
                i = next;
            }

            // The +1 counts the '\n' removed by Split, which keeps lineAbs aligned with the run
            // offsets.
            lineAbs += line.Length + 1;
            y += lineHeight;
        }

        // Pops the clip pushed above; both early returns happen before the push.
        dc.Pop();
    }

    /// <summary>
    /// Returns the line-local index where unstyled text ends: the earliest run start after abs
    /// within this line, or the line length when there is none.
    /// </summary>
    private static int NextRunBoundary(List<HtmlLite.Run> runs, int abs, int lineStart, int lineLength)
    {
        var end = lineStart + lineLength;
        foreach (var run in runs)
        {
            if (run.Start > abs && run.Start < end)
            {
                end = run.Start;
            }
        }

        return end - lineStart;
    }

    public System.Windows.Size MeasureContent(CellRenderContext ctx)
    {
        if (ctx.Value is not HtmlContent html)
        {
            return System.Windows.Size.Empty;
        }

        var (text, _) = HtmlLite.Parse(html.Html);
        // Trailing newlines are trimmed so they do not add empty lines to the measured height.
        text = text.TrimEnd('\r', '\n');
        if (text.Length == 0)
        {
            return System.Windows.Size.Empty;
        }

        var longest = text.Split('\n').OrderByDescending(l => l.Length).FirstOrDefault() ?? string.Empty;
        // Measuring in bold gives the width needed if the whole longest line is bold.
        var size = ctx.TextCache.Measure(
            longest,
            ctx.Palette.GetTypeface(ctx.Typeface.FontFamily.Source, bold: true),
            ctx.FontSize,
            wrap: false);
        // Height is one measured line per newline-separated line; e.g. "a\nbb\nccc" gives three
        // lines of the height of "ccc".
        var lines = text.Count(c => c == '\n') + 1;

        return size.IsEmpty
            ? System.Windows.Size.Empty
            : new System.Windows.Size(size.Width, size.Height * lines);
    }
}
