/*
 * Adds two nested enums to the partial GridControl: an internal one with four divider kinds across
 * data and header rows and columns, and a private one naming grid regions, including None.
 */
using System.Diagnostics.CodeAnalysis;
using Fast.Config;
using Fast.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fast.Wpf;

namespace Fast.Grid;
public partial class GridControl : System.Windows.Controls.Grid, IFluentGrid<GridControl>, IFastAttachable<GridControl>, IEditingSurface {
    internal enum DividerKind { DataColumn, DataRow, ColumnHeaderRow, RowHeaderColumn }

    private enum Region {
        None,
        Corner,
        ColumnHeader,
        RowHeader,
        Body
    }
}
