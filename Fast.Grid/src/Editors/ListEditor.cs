/*
 * Defines two cell editors and their factories. TextBoxEditor shows a value as text and converts
 * the text back to the column's target type. RatingEditor wraps a TextBoxEditor to edit the star
 * count as an int and wraps the result back into a Rating. The factories decide by runtime value
 * or stripped declared type, and each Create returns a new editor. Begin must run before
 * TryGetValue, because it sets the target type that the conversion uses.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Fast.Grid.ColorPicker;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Editors;

/// <summary>Editor for Rating values. New instance per edit session.</summary>
public sealed class RatingEditor : ICellEditor
{
    private readonly TextBoxEditor _inner = new();

    public FrameworkElement Element => _inner.Element;

    public void Begin(CellEditContext ctx)
    {
        // The star count goes in as an int, or 0 when the value is not a Rating. Setting
        // TargetType to int makes the inner editor parse the text as an integer.
        _inner.Begin(new CellEditContext
        {
            Value = (ctx.Value as Rating)?.Stars ?? 0,
            TargetType = typeof(int),
            Palette = ctx.Palette,
            Typeface = ctx.Typeface,
            FontSize = ctx.FontSize,
            Background = ctx.Background,
            Foreground = ctx.Foreground,
            InitialText = ctx.InitialText
        });
    }

    public bool TryGetValue(out object value)
    {
        value = null;
        // Fails when the inner conversion fails or yields something other than an int.
        if (!_inner.TryGetValue(out var v) || v is not int i)
            return false;
        // Out-of-range input is clamped rather than rejected: typing 7 gives Rating(5), and -2
        // gives Rating(0).
        value = new Rating(Math.Clamp(i, 0, 5));
        return true;
    }

    public bool HandlesKey(Key key)
    {
        return false;
    }

    public void FocusEditor()
    {
        _inner.FocusEditor();
    }
}

/// <summary>Creates editors for Rating values.</summary>
public sealed class RatingEditorFactory : ICellEditorFactory
{
    public bool CanEdit(Type valueType, object value, IReadOnlyList<object> sourceList)
    {
        return value is Rating || TypeUtil.Strip(valueType) == typeof(Rating);
    }

    public ICellEditor Create()
    {
        return new RatingEditor();
    }
}

/// <summary>Plain text box editor.</summary>
public sealed class TextBoxEditor : ICellEditor
{
    private readonly System.Windows.Controls.TextBox _box = new();
    private Type _targetType;

    public FrameworkElement Element => _box;

    public void Begin(CellEditContext ctx)
    {
        // Stored for TryGetValue, which converts the text to this type.
        _targetType = ctx.TargetType;
        EditorStyling.MakeBorderless(_box, ctx);
        // With InitialText, that text replaces the value and the caret goes to the end so typing
        // continues. Otherwise the whole value text is selected so typing replaces it.
        _box.Text = ctx.InitialText ?? ValueToText(ctx.Value);
        if (ctx.InitialText != null)
        {
            _box.CaretIndex = _box.Text.Length;
        }
        else
        {
            _box.SelectAll();
        }
    }

    private static string ValueToText(object value)
    {
        return value switch
        {
            null => string.Empty,
            FileName fn => fn.Path,
            DateTime dt => dt.ToString("g"),
            _ => value.ToString() ?? string.Empty
        };
    }

    public bool TryGetValue(out object value)
    {
        value = null;
        var text = _box.Text;
        // The branches are checked in order: raw text for string, object or no type; FileName and
        // Uri built directly; blank text gives null for a Nullable type; anything else goes to
        // ValueConversion.
        var target = TypeUtil.Strip(_targetType);
        try
        {
            if (target == null || target == typeof(string) || target == typeof(object))
            {
                value = text;
                return true;
            }

            if (target == typeof(FileName))
            {
                value = new FileName(text, false);
                return true;
            }

            if (target == typeof(Uri))
            {
                value = new Uri(text, UriKind.RelativeOrAbsolute);
                return true;
            }

            // This checks the unstripped type, so for int? the text "  " gives null, while for int
            // it falls through to ConvertTo.
            if (string.IsNullOrWhiteSpace(text) && _targetType != null &&
                Nullable.GetUnderlyingType(_targetType) != null)
            {
                value = null;
                return true;
            }

            value = ValueConversion.ConvertTo(text, target);
            return true;
        }
        catch
        {
            // Any exception from construction or conversion means the text is rejected. The editor
            // keeps its text and reports false.
            return false;
        }
    }

    public bool HandlesKey(Key key)
    {
        return false;
    }

    public void FocusEditor()
    {
        _box.Focus();
    }
}

/// <summary>Fallback text editor for any value except row numbers.</summary>
public sealed class TextBoxEditorFactory : ICellEditorFactory
{
    public bool CanEdit(Type valueType, object value, IReadOnlyList<object> sourceList)
    {
        // Accepts every value except a RowNumber, whether matched by its value or by its stripped
        // declared type.
        return value is not RowNumber && TypeUtil.Strip(valueType) != typeof(RowNumber);
    }

    public ICellEditor Create()
    {
        return new TextBoxEditor();
    }
}
