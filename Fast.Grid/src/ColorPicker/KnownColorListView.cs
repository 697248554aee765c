/*
 * Shows a two-column grid of color rows, a swatch and a name, built from the known color names
 * with optional extra colors placed first. The columns are bound once, either on Loaded or on the
 * first LoadColors call, whichever comes first. LoadColors rebuilds the item list and rebinds the
 * grid. A selection change or a single click raises ColorSelected with the current row's color; a
 * double-click raises ColorSelected and then ColorAccepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fast.ColorPicker;
using Fast.Grid.Viewers;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.ColorPicker;

/// <summary>
/// Embedded GridControl showing the full .NET named-color list, optionally
/// preceded by extra colors.
/// First column is a color swatch; second column is the color name.
/// </summary>
public sealed class KnownColorListView : UserControl
{
    private readonly GridControl _grid = new() { AllowUiZoom = false };
    private readonly List<KnownColorItem> _items = [];
    /// <summary>
    /// Guards EnsureColumns so the columns are defined only once, whichever of Loaded and
    /// LoadColors runs first.
    /// </summary>
    private bool _wired;

    public event Action<Color> ColorSelected;
    public event Action<Color> ColorAccepted;

    public KnownColorListView()
    {
        GridModelFluent.HideRowHeaders(_grid);

        _grid.Registry.RegisterViewer(new ColorSwatchViewer());

        Content = _grid;

        Loaded += (_, _) => EnsureColumns();
        _grid.PreviewMouseLeftButtonUp += OnGridClick;
        _grid.PreviewMouseLeftButtonDown += OnGridMouseDown;
        _grid.Selection.SelectionChanged += OnSelectionChanged;
    }

    public void LoadColors(IEnumerable<Color> extraColors = null)
    {
        // The columns must exist before the items are bound.
        EnsureColumns();
        _items.Clear();
        foreach (var name in ColorFormatting.KnownColorNamesList)
        {
            Color color = default;
            // A name that fails to parse is skipped, not added with a default color.
            if (ColorFormatting.TryParse(name, ref color))
                _items.Add(new KnownColorItem(name, color));
        }

        // Each extra not already in the list, compared by Color, is inserted at index 0. So extras
        // [A, B] end up as B, A, then the named colors, and an extra equal to a named color is not
        // listed twice.
        if (extraColors != null)
        {
            foreach (var color in extraColors)
            {
                // A known name is used when there is one; otherwise the hex RGB text.
                var name = ColorFormatting.TryGetKnownName(color) ?? ColorFormatting.FormatHexRgb(color);
                if (_items.All(i => i.Color != color))
                    _items.Insert(0, new KnownColorItem(name, color));
            }
        }

        GridFluent.From(_grid, _items);
        _grid.Refresh();
    }

    public void ApplyTheme(ThemePalette palette)
    {
        _grid.Palette.Theme = palette.Theme;
        _grid.Palette.Layout = palette.Layout;
        _grid.Palette.Invalidate();

        // The Name column is renamed only after EnsureColumns has created two columns. The short
        // caption is the translated text abbreviated to 10 characters.
        var nameHeader = Translate("Color.Column.Name", "Name");
        if (_grid.Model.ColumnCount >= 2)
            _grid.Model.GetOrCreateColumn(1).Caption = new Caption(nameHeader, Caption.Abbreviate(nameHeader, 10), nameHeader);
        _grid.Refresh();
    }

    private static string Translate(string key, string fallback) =>
        ChromeProviders.Translate(key, fallback);

    private void EnsureColumns()
    {
        if (_wired) return;
        _wired = true;

        _grid.Batch(g =>
        {
            g.HideRowHeaders();
            g.From(_items)
                .Col(i => i.Swatch, c => c
                    .Width(44)
                    .Caption("", "", "Color swatch")
                    .ReadOnly(true))
                .Col(i => i.Name, c => c
                    .Width(220)
                    .Caption("Name", "Name", "Color name")
                    .ReadOnly(true));
        });
    }

    private void OnSelectionChanged()
    {
        var item = CurrentItem();
        if (item != null)
            ColorSelected?.Invoke(item.Color);
    }

    private void OnGridClick(object sender, MouseButtonEventArgs e)
    {
        var item = CurrentItem();
        if (item != null)
            ColorSelected?.Invoke(item.Color);
    }

    private void OnGridMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Single presses are ignored here. On a double-click on a valid row the event is marked
        // handled, so the grid's own handling of the press is skipped.
        if (e.ClickCount < 2) return;
        var item = CurrentItem();
        if (item == null) return;
        e.Handled = true;
        ColorSelected?.Invoke(item.Color);
        ColorAccepted?.Invoke(item.Color);
    }

    private KnownColorItem CurrentItem()
    {
        // The current row is a view index, so it is range-checked and then mapped to a model index
        // before indexing _items. Null means there is no valid current row.
        var viewRow = _grid.Selection.Current.Row;
        if (viewRow < 0 || viewRow >= _items.Count) return null;
        var modelRow = _grid.Model.ViewToModelRow(viewRow);
        if (modelRow < 0 || modelRow >= _items.Count) return null;
        return _items[modelRow];
    }
}

/// <summary>Row model for the known-colors grid.</summary>
public sealed class KnownColorItem
{
    public KnownColorItem(string name, Color color)
    {
        Name = name;
        Color = color;
        // Each item's swatch cell is built once, from the grid form of its color.
        Swatch = new ColorSwatchCell(ColorFormatting.ToGridColor(color));
    }

    public string Name { get; }
    public Color Color { get; }
    public ColorSwatchCell Swatch { get; }
}
