namespace Fast.Grid;

/// <summary>
/// An Alt+drag text selection inside one column: the same character span on every row from
/// <see cref="TopRow"/> to <see cref="BottomRow"/>, like a block selection in a text editor.
/// Rows are view rows; character positions are offsets into each cell's display text.
/// </summary>
public sealed class TextBlockSelection
{
    public int TopRow { get; set; }

    public int BottomRow { get; set; }

    public int Column { get; set; }

    /// <summary>Row where the drag began.</summary>
    public int AnchorRow { get; set; }

    /// <summary>Row the pointer is on now.</summary>
    public int FocusRow { get; set; }

    public int AnchorChar { get; set; }

    public int FocusChar { get; set; }

    /// <summary>Length of the anchor row's display text when the block was last set.</summary>
    public int AnchorLength { get; set; }

    /// <summary>The selected span of one row's text: between the anchor and focus offsets, cut to the text.</summary>
    public (int Start, int Length) SpanFor(string text)
    {
        int length = text?.Length ?? 0;
        int start = Math.Clamp(Math.Min(AnchorChar, FocusChar), 0, length);
        int end = Math.Clamp(Math.Max(AnchorChar, FocusChar), 0, length);
        return (start, end - start);
    }

    /// <summary>The text with the selected span taken out.</summary>
    public string Remove(string text) => Replace(text, null);

    /// <summary>The text with the selected span replaced by <paramref name="insert"/> (null removes it).</summary>
    public string Replace(string text, string? insert)
    {
        text ??= string.Empty;
        var (start, length) = SpanFor(text);
        return text[..start] + (insert ?? string.Empty) + text[(start + length)..];
    }

    public bool Covers(int viewRow, int col) => col == Column && viewRow >= TopRow && viewRow <= BottomRow;
}
