using System.Windows;
using System.Windows.Input;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Editors;

/// <summary>
/// Edits a cell that has a source list: an editable combo that suggests the list's entries as the
/// user types. An entry picked or typed in full stands for its source item; other text is converted
/// to the cell's type.
/// </summary>
public sealed class AutoCompleteEditor : ICellEditor
{
    private readonly AutoCompleteComboBoxEngine _combo = new() { Template = ChromeComboBox.EditableTemplate() };
    private List<string> _choices = [];
    private IReadOnlyList<object>? _source;
    private Type? _targetType;
    private bool _selectAll;

    public AutoCompleteEditor()
    {
        _combo.Setting = new GridAutoCompleteComboBoxSetting(() => _combo.ItemsSource);
        AutoCompleteCaretGuard.Attach(_combo);
        AutoCompleteFreeTextGuard.Attach(_combo);
        AutoCompleteHighlight.ApplyItemTemplate(_combo);
        ComboDropDownSizer.Attach(_combo);
    }

    public FrameworkElement Element => _combo;

    public void Begin(CellEditContext ctx)
    {
        _targetType = ctx.TargetType;
        _source = ctx.SourceList;
        _choices = ctx.SourceList?.Select(DisplayOf).ToList() ?? [];
        _combo.ItemsSource = _choices;
        EditorStyling.MakeBorderless(_combo, ctx);
        PopupThemeStyling.ApplyComboDropdown(_combo, ctx);
        _combo.Text = ctx.InitialText ?? DisplayOf(ctx.Value);
        // Typed-in initial text is continued; an existing value is selected for replacement.
        _selectAll = ctx.InitialText == null;
    }

    private static string DisplayOf(object? item)
        => item is IColoredListItem colored ? colored.DisplayText : item?.ToString() ?? string.Empty;

    public bool TryGetValue(out object? value)
    {
        var text = _combo.Text ?? string.Empty;
        var target = TypeUtil.Strip(_targetType);
        int index = _choices.FindIndex(c => string.Equals(c, text, StringComparison.CurrentCultureIgnoreCase));
        if (index >= 0 && _source![index] is { } item && (target is null || target.IsInstanceOfType(item)))
        {
            value = item;
            return true;
        }

        try
        {
            value = _targetType is null ? text : ValueConversion.ConvertTo(text, _targetType);
            return true;
        }
        catch
        {
            value = null;
            return false;
        }
    }

    /// <summary>While the suggestions are open, Enter picks one and Escape closes them.</summary>
    public bool HandlesKey(Key key) => _combo.IsDropDownOpen && key is Key.Enter or Key.Escape;

    public void FocusEditor()
    {
        _combo.ApplyTemplate();
        var box = AutoCompleteCaretGuard.FindEditableTextBox(_combo);
        if (box is null)
        {
            _combo.Focus();
            return;
        }
        box.Focus();
        if (_selectAll)
        {
            AutoCompleteCaretGuard.AllowSelectAll(_combo);
            box.SelectAll();
        }
        else
        {
            box.CaretIndex = box.Text.Length;
        }
    }
}

/// <summary>Creates autocomplete editors for cells with a non-empty source list.</summary>
public sealed class AutoCompleteEditorFactory : ICellEditorFactory
{
    public bool CanEdit(Type valueType, object value, IReadOnlyList<object> sourceList)
        => sourceList is { Count: > 0 };

    public ICellEditor Create() => new AutoCompleteEditor();
}
