using Fast.Grid;

namespace Fast.Model;

/// <summary>A link-styled cell that runs <see cref="Handler"/> with the model row when it is clicked.</summary>
public sealed record ActionCell(string Label, Action<int>? Handler)
{
    public override string ToString() => Label;
}

/// <summary>
/// A cell value written in the light HTML subset that <see cref="HtmlLite"/> reads. Its text is the
/// markup; the clipboard takes the plain text.
/// </summary>
public sealed record HtmlContent(string Html) : IClipboardText
{
    public string ToClipboardText() => HtmlLite.Parse(Html).Text;

    public override string ToString() => Html;
}

/// <summary>A comma-separated list of labels, edited through a check list.</summary>
public sealed record CsvText(string Text)
{
    public override string ToString() => Text;
}

/// <summary>A small in-cell chart: a line through the values, or bars when <see cref="Bars"/> is set.</summary>
public sealed record ChartData(IReadOnlyList<double> Values, bool Bars = false)
{
    public override string ToString() => string.Join(" ", Values);
}

/// <summary>A cell value that chooses the text the clipboard takes for it.</summary>
public interface IClipboardText
{
    string ToClipboardText();
}
