using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fast.ColorPicker;
using Fast.Grid.ColorPicker;
using Fast.Grid.Viewers;

namespace Fast.Grid.Editors;

/// <summary>
/// Edits a colour cell: a text box with the colour's name or hex, and the colour picker opened over it
/// (Down opens it again). A colour picked there goes into the box, and Enter commits it like typed text.
/// </summary>
public sealed class ColorEditor : ICellEditor
{
    private readonly System.Windows.Controls.TextBox _box = new();
    /// <summary>Built on first use, so an edit started by typing builds no picker.</summary>
    private ColorPickerPopup? _picker;
    private CellEditContext? _ctx;

    /// <summary>An edit that ends (Enter, Escape, a click elsewhere) while the picker is open closes the picker too.</summary>
    public ColorEditor() => _box.Unloaded += (_, _) => _picker?.Close();

    public FrameworkElement Element => _box;

    public void Begin(CellEditContext ctx)
    {
        _ctx = ctx;
        EditorStyling.MakeBorderless(_box, ctx);
        _box.Text = ctx.InitialText ?? (ToMediaColor(ctx.Value) is { } color ? ColorFormatting.Format(color) : string.Empty);
        if (ctx.InitialText != null)
        {
            // Typing into the cell edits the text; the picker stays shut.
            _box.CaretIndex = _box.Text.Length;
            return;
        }
        _box.SelectAll();
        // Opened at Loaded priority, once the box is in the visual tree to place the picker under.
        _box.Dispatcher.BeginInvoke(ShowPicker, DispatcherPriority.Loaded);
    }

    private static Color? ToMediaColor(object? value) => value switch
    {
        FastColor fast => ColorFormatting.ToMediaColor(fast),
        Color color => color,
        _ => null,
    };

    /// <summary>Blocks until the picker is accepted or cancelled; a cancel leaves the text as it was.</summary>
    private void ShowPicker()
    {
        if (_ctx is not { } ctx || !_box.IsLoaded || _picker?.IsOpen == true)
            return;
        var initial = ToMediaColor(ctx.Value) ?? Colors.White;
        ColorFormatting.TryParse(_box.Text, ref initial);
        _picker ??= new ColorPickerPopup();
        if (_picker.Show(_box, initial, ctx.ColorPaletteProvider?.Invoke(), ctx.Palette, out var picked))
        {
            _box.Text = ColorFormatting.Format(picked);
            _box.SelectAll();
        }
        _box.Focus();
    }

    /// <summary>
    /// Colour text of the cell's type (a media Color or a FastColor); blank text clears a cell that
    /// can be empty. False for text that is no colour.
    /// </summary>
    public bool TryGetValue(out object? value)
    {
        value = null;
        var targetType = _ctx?.TargetType;
        if (string.IsNullOrWhiteSpace(_box.Text))
            return targetType is not { IsValueType: true } || Nullable.GetUnderlyingType(targetType) != null;
        Color color = default;
        if (!ColorFormatting.TryParse(_box.Text, ref color))
            return false;
        var target = TypeUtil.Strip(targetType);
        value = target == typeof(Color) || (target != typeof(FastColor) && _ctx?.Value is Color)
            ? color
            : ColorFormatting.ToGridColor(color);
        return true;
    }

    public bool HandlesKey(Key key)
    {
        if (key == Key.Down && _picker?.IsOpen != true)
        {
            _box.Dispatcher.BeginInvoke(ShowPicker, DispatcherPriority.Input);
            return true;
        }
        return false;
    }

    public void FocusEditor() => _box.Focus();
}

/// <summary>Creates editors for FastColor and media Color values.</summary>
public sealed class ColorEditorFactory : ICellEditorFactory
{
    public bool CanEdit(Type valueType, object value, IReadOnlyList<object> sourceList)
        => ColorViewer.IsColorValue(valueType, value);

    public ICellEditor Create() => new ColorEditor();
}
