namespace Fast.Wpf;

/// <summary>The edge a tab strip is docked to.</summary>
public enum TabStripPlacement
{
    Top,
    Bottom,
    Left,
    Right,
}
