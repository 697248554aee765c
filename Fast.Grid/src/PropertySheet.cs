/*
 * Wraps a GridControl as a property editor for any object. Setting SelectedObject rebuilds the
 * grid from rows that PropertySheetRows derives from the object's runtime type. Category rows
 * become bold merged captions, and property rows bind their value cell to the object by property
 * name. Edits in the value column are turned back into a property name through the same row list
 * and raised as PropertyValueChanged. Refresh only repaints, so values changed on the object
 * elsewhere show without a rebuild.
 */
namespace Fast.Grid;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Fast.Config;
using Fast.Model;

/// <remarks>
/// A <see cref="UserControl"/> that renders its <see cref="SelectedObject"/>'s properties as a
/// three-column grid (setting / value / information). Each value cell is bound to the object's
/// property; category rows span all three columns.
/// </remarks>
public sealed class PropertySheet : UserControl, IFastAttachable<PropertySheet> {
    /// <summary>
    /// The data key under which the target object is registered, which every value cell binds
    /// against.
    /// </summary>
    private const string DataKey = "Settings";
    private readonly GridControl _grid;
    private object? _selectedObject;
    private IReadOnlyList<PropertySheetRow> _rows = Array.Empty<PropertySheetRow>();

    /// <summary>Pixel width of the property-name (left) column. Affects the next <see cref="Rebuild"/>.</summary>
    public double NameColumnWidth { get; set; } = 240;

    public PropertySheet() {
        _grid = new GridControl { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        _grid.HideRowHeaders();
        _grid.Model.CellValueEdited += OnCellValueEdited;
        Content = _grid;
        // Running Rebuild with no object yet gives an empty three-column sheet from the start.
        Rebuild();
    }

    /// <summary>Raised when a property value is edited.</summary>
    public event Action<string>? PropertyValueChanged;

    public object? SelectedObject {
        get => _selectedObject;
        set {
            // Assigning the same instance again does nothing. Use Refresh to show changed values.
            if (ReferenceEquals(_selectedObject, value))
                return;

            _selectedObject = value;
            Rebuild();
        }
    }

    /// <summary>
    /// Forwards the services to the embedded grid.
    /// </summary>
    public PropertySheet Attach(FastServices services) {
        _grid.Attach(services);
        return this;
    }

    public void Refresh() => _grid.RepaintCells();

    private void Rebuild() {
        object? target = SelectedObject;
        // A null target yields zero rows, but the columns are still configured.
        _rows = target is null ? (IReadOnlyList<PropertySheetRow>)Array.Empty<PropertySheetRow>() : PropertySheetRows.For(target.GetType());
        _grid.Batch(g => {
            g.Model.ResetColumnStructure(0, 3);
            _ = g.Data(new Dictionary<string, object?> { [DataKey] = target })
                .Dimensions(_rows.Count, 3)
                .Options(cfg => cfg.FixedColumns(1).AllowSort(false).RowHeaderNumbers(false, 1))
                .Column(0, c => c.Key("Property").Caption("Setting", "Setting", "Setting name").Width(NameColumnWidth).ReadOnly(true)
                    .Style(s => s.Alignment(HAlign.Left)))
                .Column(1, c => c.Key("Value").Caption("Value", "Value", "Setting value").RelativeWidth(1, 140)
                    .Style(s => s.Alignment(HAlign.Left)))
                .Column(2, c => c.Key("Information").Caption("Information", "Info", "What the setting does").RelativeWidth(2, 300)
                    .ReadOnly(true).Style(s => s.Alignment(HAlign.Left)));
            for (int i = 0; i < _rows.Count; i++) {
                PropertySheetRow row = _rows[i];
                if (row.IsCategory) {
                    _ = g.Cell(i, 0, c => c.Value(row.Caption).ReadOnly(true).Style(s => s.Bold(true)));
                    _ = g.Cell(i, 1, c => c.Value(string.Empty!).ReadOnly(true));
                    _ = g.Cell(i, 2, c => c.Value(string.Empty!).ReadOnly(true));
                    // Merges one row across all three columns so the category caption spans the
                    // full row.
                    _ = g.Merge(i, 0, 1, 3);
                    continue;
                }

                _ = g.Cell(i, 0, c => c.Value(row.Caption).ReadOnly(true));
                _ = g.Cell(i, 1, c => {
                    // Binds to the property by name on the DataKey object. Read-only properties
                    // are locked, and a Choices list becomes the cell's source list.
                    _ = c.Bind(DataKey, row.PropertyName)
                        .Style(s => s.Alignment(HAlign.Left));
                    if (row.IsReadOnly)
                        _ = c.ReadOnly(true);
                    if (row.Choices is IReadOnlyList<string> choices)
                        _ = c.SourceList(choices);
                });
                _ = g.Cell(i, 2, c => c.Value(row.Description ?? string.Empty).ReadOnly(true));
            }
        });
    }

    private void OnCellValueEdited(int row, int col, object? value) {
        // Only value-column edits within the row list count. Rows with a null PropertyName raise
        // nothing.
        if (col != 1 || row < 0 || row >= _rows.Count)
            return;

        string? prop = _rows[row].PropertyName;
        if (prop is not null)
            PropertyValueChanged?.Invoke(prop);
    }
}
