/*
 * Builds the CellRenderContext objects that viewers use to draw or measure body cells, column/row
 * header cells and row-number cells, filling each unset style field from palette defaults. Body
 * contexts look up the value type and source list in the model only when the caller did not supply
 * them. Header contexts use the header font size, centered text and optional default bold, and
 * row-number contexts copy a header context before overriding value and alignment. Cells and
 * headers share one foreground rule. The file also answers effective-range queries, collects the
 * colors in use, and registers a ShowOuterBorder property that reapplies the outer chrome when it
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Fast.Config;
using Fast.Grid.ColorPicker;
using Fast.Grid.Viewers;
using Fast.Model;

namespace Fast.Grid;

public partial class GridControl
{
    #region Cell rendering

    /// <summary>
    /// Unpacks a CellLook so its precomputed value type and source list, when set, spare the full
    /// overload its model lookups.
    /// </summary>
    internal CellRenderContext CreateRenderContext(
        int modelRow, int col, GridModel.CellLook look, int viewRow = -1) =>
        CreateRenderContext(
            modelRow,
            col,
            look.Style,
            look.Value,
            viewRow,
            look.ValueType,
            look.SourceList);

    internal CellRenderContext CreateRenderContext(
        int modelRow,
        int col,
        CellStyle style,
        object value,
        int viewRow = -1,
        Type? valueType = null,
        IReadOnlyList<object?>? sourceList = null)
    {
        // A negative viewRow, the default, means the caller did not know the view row, so it is
        // mapped from the model row.
        if (viewRow < 0)
            viewRow = Model.ModelToViewRow(modelRow);

        // The model is asked for the type only when the caller passed null.
        valueType ??= Model.GetCellValueType(modelRow, col);
        // Value and type are passed so an identity-colored value can get a contrasting foreground
        // when no explicit one is set.
        var fg = ResolveForeground(style, "Foreground", valueType, value);
        // Zoom stays 1.0 here, while RasterScale carries the grid zoom times the display scale:
        // for example, grid Zoom 1.5 at 1.25 pixels per dip gives 1.875. Without an explicit
        // HAlign, alignment is derived from the value type and value.
        return new CellRenderContext
        {
            Value = value,
            ValueType = valueType,
            Style = style,
            SourceList = sourceList ?? Model.GetCellSourceList(modelRow, col),
            Palette = Palette,
            TextCache = TextCache,
            Typeface = Palette.GetTypeface(
                style?.FontFamily,
                style?.Bold ?? false,
                style?.Italic ?? false),
            FontSize = style?.FontSize ?? Palette.FontSize,
            Foreground = fg,
            HAlign = style?.HAlign ?? CellAlign.For(valueType, value),
            VAlign = style?.VAlign ?? VAlign.Middle,
            Rotation = style?.Rotation ?? 0,
            Wrap = style?.WrapText ?? false,
            PaddingX = Palette.CellPaddingX,
            PaddingY = Palette.CellPaddingY,
            Zoom = 1.0,
            RasterScale = Zoom * TextCache.PixelsPerDip,
            ViewRow = viewRow,
            Grid = this,
            Column = col,
        };
    }

    /// <summary>
    /// Cell foreground in priority order: explicit <see cref="CellStyle.Foreground"/>,
    /// then the contrast color of the value's identity fill,
    /// then the theme brush for the passed key.
    /// </summary>
    private Brush ResolveForeground(
        CellStyle style,
        string themeFallbackKey,
        Type valueType = null,
        object value = null) =>
        style?.Foreground is { } explicitFg ? Palette.BrushOf(explicitFg)
        : Fast.Grid.Viewers.IdentityColorPaint.FillColor(style, valueType, value) is { } fill
            ? Palette.BrushOf(fill.ContrastForeground())
        : Palette.Brush(themeFallbackKey);

    /// <summary>
    /// Headers carry no value; boldByDefault only applies when the style leaves Bold unset.
    /// </summary>
    internal CellRenderContext CreateHeaderRenderContext(CellStyle style, bool boldByDefault = true)
    {
        // Vertical header text gets a little extra padding on both axes.
        var rotation = style?.Rotation ?? 0.0;
        var paddingX = Palette.CellPaddingX;
        var paddingY = Palette.CellPaddingY;
        // For example, palette paddings of 2 and 1 become 4 and 3 for rotated header text, while
        // larger paddings are kept as they are.
        if (TextRenderCache.IsVerticalTextRotation(rotation))
        {
            paddingX = Math.Max(paddingX, 4);
            paddingY = Math.Max(paddingY, 3);
        }

        // No value type or value is passed, so the identity-fill step sees nulls and the choice
        // comes down to the explicit foreground or the HeaderForeground theme brush.
        var fg = ResolveForeground(style, "HeaderForeground");
        return new CellRenderContext
        {
            Value = null,
            Style = style,
            Palette = Palette,
            TextCache = TextCache,
            Typeface = Palette.GetTypeface(
                style?.FontFamily,
                style?.Bold ?? boldByDefault,
                style?.Italic ?? false),
            FontSize = style?.FontSize ?? Palette.HeaderFontSize,
            Foreground = fg,
            HAlign = style?.HAlign ?? HAlign.Center,
            VAlign = style?.VAlign ?? VAlign.Middle,
            Rotation = rotation,
            Wrap = style?.WrapText ?? false,
            PaddingX = paddingX,
            PaddingY = paddingY,
            Zoom = 1.0,
            Grid = this,
        };
    }

    /// <summary>
    /// Reuses a header context so the row number gets the header font, color and padding, including
    /// the extra padding for vertical text, but aligns right unless the style says otherwise.
    /// </summary>
    internal CellRenderContext CreateRowHeaderNumberContext(int viewRow, CellStyle? style)
    {
        // The RowNumber is built only from the configured start value; the row being drawn travels
        // separately in ViewRow.
        var number = new RowNumber(Model.Config.RowHeaderNumberStart);
        var headerContext = CreateHeaderRenderContext(style);
        return new CellRenderContext
        {
            Value = number,
            ValueType = typeof(RowNumber),
            Style = style,
            Palette = headerContext.Palette,
            TextCache = headerContext.TextCache,
            Typeface = headerContext.Typeface,
            FontSize = headerContext.FontSize,
            Foreground = headerContext.Foreground,
            HAlign = style?.HAlign ?? HAlign.Right,
            VAlign = headerContext.VAlign,
            Rotation = headerContext.Rotation,
            Wrap = headerContext.Wrap,
            PaddingX = headerContext.PaddingX,
            PaddingY = headerContext.PaddingY,
            Zoom = headerContext.Zoom,
            ViewRow = viewRow,
            Grid = headerContext.Grid,
        };
    }

    #endregion

    #region Queries

    /// <summary>
    /// An invalid cell returns a one-cell range without touching the model; a valid one may widen
    /// to cover its merge.
    /// </summary>
    public GridRange GetEffectiveRange(CellRef viewCell) =>
        viewCell.IsValid
            ? Model.GetEffectiveViewRange(viewCell.Row, viewCell.Column)
            : GridRange.Single(viewCell);

    #endregion

    #region Colors

    /// <summary>
    /// Colors used by this grid's model and palette.
    /// </summary>
    private IEnumerable<Color> CollectModelRuntimeColors()
    {
        // Delegates to the collector, which reads both the model and the palette.
        return Fast.Grid.ColorPicker.FastColorCollector.Collect(Model, Palette);
    }

    #endregion

    /// <summary>
    /// A nullable bool with a null default, so the property has an unset state; every change calls
    /// ApplyOuterChrome on the owning grid.
    /// </summary>
    public static readonly DependencyProperty ShowOuterBorderProperty =
        DependencyProperty.Register(
            nameof(ShowOuterBorder), typeof(bool?), typeof(GridControl),
            new PropertyMetadata(null, (d, _) => ((GridControl)d).ApplyOuterChrome()));
}
