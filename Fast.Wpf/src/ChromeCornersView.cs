/*
 * Exposes the theme's window and tab corner radii as bindable WPF properties through a single
 * shared instance. Every value is read live from ChromeCorners.Current, and the constructor
 * subscribes to its Changed event so that bindings refresh whenever the radii change.
 */
using System.ComponentModel;
using System.Windows;

namespace Fast.Wpf
{
    public sealed class ChromeCornersView : INotifyPropertyChanged
    {
        public static ChromeCornersView Current { get; } = new ChromeCornersView();

        private ChromeCornersView()
        {
            ChromeCorners.Current.Changed += Raise;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public double WindowRadius => ChromeCorners.Current.Window;
        public CornerRadius WindowCorners => new(WindowRadius);
        public CornerRadius WindowTopCorners => new(WindowRadius, WindowRadius, 0, 0);

        public double TabRadius => ChromeCorners.Current.Tab;
        public CornerRadius TabCorners => new(TabRadius);
        public CornerRadius TabTopCorners => new(TabRadius, TabRadius, 0, 0);

        public double ScoopRadius => TabRadius;

        /// <summary>
        /// Touching Current runs the static initializer, so the subscription exists before any
        /// radius changes.
        /// </summary>
        public static void Ensure() => _ = Current;

        private void Raise()
        {
            // A null property name tells WPF that every property changed, so all CornerRadius
            // values are rebuilt together.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }
}
