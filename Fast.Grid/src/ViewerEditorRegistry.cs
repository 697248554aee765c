/*
 * Picks the viewer that draws a cell and the editor that edits it by asking each registered item
 * whether it accepts the value type and value. Lists are scanned from last to first, so the last
 * matching registration wins. CreateDefault registers the built-in set in an order that puts the
 * plain text viewer and text box editor at the lowest priority.
 */
using System.Collections.Generic;
using Fast.Grid.Editors;
using Fast.Grid.Viewers;
using Fast.Wpf;

namespace Fast.Grid;

/// <summary>
/// Maps value types to viewers and editors (ordered: later registrations take precedence).
/// </summary>
public sealed class ViewerEditorRegistry
{
    private readonly List<ICellViewer> _viewers = new();
    private readonly List<ICellEditorFactory> _editors = new();
    /// <summary>
    /// Returned when no registered viewer accepts the value, so ResolveViewer never returns null.
    /// </summary>
    private readonly TextViewer _fallbackViewer = new();

    public void RegisterViewer(ICellViewer viewer) => _viewers.Add(viewer);
    public void RegisterEditor(ICellEditorFactory factory) => _editors.Add(factory);

    public ICellViewer ResolveViewer(System.Type? valueType, object? value)
    {
        // Scans from the end. With the default set, a Color value matches ColorViewer before the
        // TextViewer registered first.
        for (var i = _viewers.Count - 1; i >= 0; i--)
            if (_viewers[i].CanRender(valueType, value))
                return _viewers[i];
        return _fallbackViewer;
    }

    public bool CanEdit(System.Type? valueType, object? value, IReadOnlyList<object>? sourceList)
    {
        // Uses the same reverse scan and test as ResolveEditor, so a true result here means
        // ResolveEditor finds a factory.
        for (var i = _editors.Count - 1; i >= 0; i--)
            if (_editors[i].CanEdit(valueType, value, sourceList))
                return true;
        return false;
    }

    public ICellEditor? ResolveEditor(System.Type? valueType, object? value, IReadOnlyList<object>? sourceList)
    {
        // Each call builds a new editor from the first matching factory.
        for (var i = _editors.Count - 1; i >= 0; i--)
            if (_editors[i].CanEdit(valueType, value, sourceList))
                return _editors[i].Create();
        return null;
    }

    /// <summary>
    /// Registration order sets priority: entries added later are tried first, so
    /// DoubleCellEditorFactory takes precedence over TextBoxEditorFactory when both accept a value.
    /// </summary>
    public static ViewerEditorRegistry CreateDefault()
    {
        var r = new ViewerEditorRegistry();
        r.RegisterViewer(new TextViewer());
        r.RegisterViewer(new RowNumberViewer());
        r.RegisterViewer(new DateTimeViewer());
        r.RegisterViewer(new EnumViewer());
        r.RegisterViewer(new UrlViewer());
        r.RegisterViewer(new FileNameViewer());
        r.RegisterViewer(new HtmlViewer());
        r.RegisterViewer(new ChartViewer());
        r.RegisterViewer(new TileViewer());
        r.RegisterViewer(new ColorViewer());
        r.RegisterViewer(new BoolViewer());
        r.RegisterViewer(new RatingViewer());
        r.RegisterViewer(new ActionViewer());
        r.RegisterEditor(new TextBoxEditorFactory());
        r.RegisterEditor(new ColorEditorFactory());
        r.RegisterEditor(new AutoCompleteEditorFactory());
        r.RegisterEditor(new CheckBoxEditorFactory());
        r.RegisterEditor(new RatingEditorFactory());
        r.RegisterEditor(new CsvCheckListEditorFactory());
        r.RegisterEditor(new DoubleCellEditorFactory());
        return r;
    }
}
