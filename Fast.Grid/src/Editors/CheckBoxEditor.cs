using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fast.Wpf;

namespace Fast.Grid.Editors;

/// <summary>Edits a bool cell as a check box that a click or Space flips.</summary>
public sealed class CheckBoxEditor : ICellEditor
{
    private readonly BoolCheckElement _check = new();
    private readonly Border _host;

    public CheckBoxEditor()
    {
        _host = new Border { Child = _check, Focusable = true, FocusVisualStyle = null };
        _host.MouseLeftButtonDown += (_, e) =>
        {
            _check.Toggle();
            e.Handled = true;
        };
        _host.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Space) return;
            _check.Toggle();
            e.Handled = true;
        };
    }

    public FrameworkElement Element => _host;

    public void Begin(CellEditContext ctx)
    {
        // The host scales the editor by the zoom, so the cell's zoomed padding is taken back to logical size.
        double zoom = ctx.Zoom > 0 ? ctx.Zoom : 1;
        _host.Padding = new Thickness(ctx.PaddingX / zoom, 0, ctx.PaddingX / zoom, 0);
        _host.Background = PopupThemeStyling.CellBackground(ctx);
        _check.HAlign = ctx.HAlign;
        _check.CheckForeground = PopupThemeStyling.CellForeground(ctx);
        _check.CheckBorderBrush = ctx.Palette.Brush("CheckBoxBorderColor");
        _check.IsChecked = ctx.Value is true;
    }

    public bool TryGetValue(out object? value)
    {
        value = _check.IsChecked;
        return true;
    }

    /// <summary>Space flips the box rather than reaching the grid.</summary>
    public bool HandlesKey(Key key) => key == Key.Space;

    public void FocusEditor() => _host.Focus();
}

/// <summary>Creates editors for bool values.</summary>
public sealed class CheckBoxEditorFactory : ICellEditorFactory
{
    public bool CanEdit(Type valueType, object value, IReadOnlyList<object> sourceList)
        => value is bool || TypeUtil.Strip(valueType) == typeof(bool);

    public ICellEditor Create() => new CheckBoxEditor();
}
