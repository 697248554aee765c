using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace Fast.Wpf;

// Observable binding adapter for the global roundness held by ControlCorners. It raises a change for all
// properties whenever ControlCorners reports that the roundness changed.
public sealed class ControlCornersView : INotifyPropertyChanged
{
    /// <summary>
    /// Subscribes exactly once, because the private constructor only runs for Current. The handler
    /// is never removed.
    /// </summary>
    private ControlCornersView() => ControlCorners.Current.Changed += Raise;

    public static ControlCornersView Current { get; } = new ControlCornersView();

    public event PropertyChangedEventHandler? PropertyChanged;

    // The radius shapes, each resolved from its designed radius.
    public CornerRadius Button => Corners(4);
    public CornerRadius Field => Corners(3);
    public CornerRadius Small => Corners(2);

    // Resolved radius, for geometry that needs a plain double.
    public static double Radius(double designed) => ControlCorners.Current.Of(designed);

    // Resolved radius as a uniform CornerRadius.
    public static CornerRadius Corners(double designed) => new CornerRadius(ControlCorners.Current.Of(designed));

    // A binding to a live property of this view, like Bind(nameof(Button)), so the consumer keeps tracking
    // the current roundness.
    public static Binding Bind(string propertyName) => new Binding(propertyName) { Source = Current };

    // Touches Current so its constructor subscribes to the changes before the first read. Idempotent.
    public static void Ensure() => _ = Current;

    /// <summary>
    /// A null property name tells WPF that every property changed, so each binding to Button, Field
    /// or Small reads its value again.
    /// </summary>
    private void Raise() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
