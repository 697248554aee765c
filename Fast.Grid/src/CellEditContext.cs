using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid;

/// <summary>
/// Inputs to a cell editor: the current value, the target type, lookup list context, style, and theme.
/// </summary>
public sealed class CellEditContext
{
    /// <summary>
    /// Value, TargetType and SourceList are passed unchanged to factories to pick the editor.
    /// </summary>
    public object? Value { get; init; }
    public Type? TargetType { get; init; }
    public IReadOnlyList<object>? SourceList { get; init; }
    public IReadOnlyList<double>? SpinValues { get; init; }
    public CellStyle? Style { get; init; }
    public required ThemePalette Palette { get; init; }
    public required Typeface Typeface { get; init; }
    public double FontSize { get; init; }
    public Brush? Background { get; init; }
    public Brush? Foreground { get; init; }
    public HAlign HAlign { get; init; } = HAlign.Left;
    /// <summary>
    /// Zoom is applied by the host; editor elements are built at logical size.
    /// </summary>
    public double Zoom { get; init; } = 1.0;
    /// <summary>
    /// When non-null, the editor seeds its initial text from this string instead of <see cref="Value"/>.
    /// </summary>
    public string? InitialText { get; init; }
    /// <summary>
    /// Optional source for color palette swatches; when absent, color editors use ColorPicker defaults.
    /// </summary>
    public System.Func<System.Collections.Generic.IEnumerable<System.Windows.Media.Color>>? ColorPaletteProvider { get; init; }

    /// <summary>Horizontal padding used by the cell (zoom-space).</summary>
    public double PaddingX { get; init; }
    /// <summary>Vertical padding used by the cell (zoom-space).</summary>
    public double PaddingY { get; init; }

    /// <summary>Logical cell width (before zoom) for popup editors (dropdowns, spin lists).</summary>
    public double CellLogicalWidth { get; init; }
    /// <summary>Logical cell height (before zoom).</summary>
    public double CellLogicalHeight { get; init; }
}

/// <summary>
/// A live cell editor: a framework element hosted by <c>GridCellEditHost</c> plus a small
/// commit/cancel protocol. Editors commit on Enter/Tab/focus-loss and cancel on Escape.
/// </summary>
public interface ICellEditor
{
    /// <summary>The element to host inside the grid (unzoomed; the host handles zoom).</summary>
    FrameworkElement Element { get; }

    /// <summary>Prepare the editor with the current value and context before it is shown.</summary>
    void Begin(CellEditContext ctx);

    /// <summary>
    /// Try to read the edited value. Returns false if the current text/value is invalid; the
    /// host then keeps the editor open.
    /// </summary>
    bool TryGetValue(out object? value);

    /// <summary>True if this editor wants to consume <paramref name="key"/> as part of its own editing.</summary>
    bool HandlesKey(Key key);

    /// <summary>Give keyboard focus to the editing control once the host has attached it.</summary>
    void FocusEditor();

    /// <summary>
    /// Called once per commit with the editor <see cref="Element"/> already measured at its final
    /// on-screen size (<c>zoom × logical cell</c>, pre-<see cref="FrameworkElement.LayoutTransform"/>).
    /// The default does nothing. Override only when the editor background art
    /// must fill the cell rectangle exactly (for example the shared double numeric editor).
    /// </summary>
    void ApplyFinalClientSize(double zoom, double logicalWidth, double logicalHeight, double padX, double padY)
    {
    }
}
