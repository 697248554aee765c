using System;
using System.Windows;
using System.Windows.Media;

namespace Fast.Grid;

/// <summary>Specialized cell renderer for particular value types.</summary>
public interface ICellViewer
{
    /// <summary>
    /// Returns whether this viewer renders the given type or value.
    /// </summary>
    bool CanRender(Type valueType, object value);
    void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx);
    Size MeasureContent(CellRenderContext ctx);
}
