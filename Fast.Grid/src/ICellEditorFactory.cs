using System;
using System.Collections.Generic;

namespace Fast.Grid;

/// <summary>Creates cell editors for the value types it can edit.</summary>
public interface ICellEditorFactory
{
    /// <summary>
    /// sourceList is passed alongside the value type and value.
    /// </summary>
    bool CanEdit(Type valueType, object value, IReadOnlyList<object> sourceList);
    ICellEditor Create();
}
