/*
 * Provides a themed slider drawn as three non-hit-testable Borders (track, fill, thumb) on a
 * Canvas. Mouse presses, drags and keys are turned into a Value that is clamped to the range and
 * can be snapped to ticks. Each change to Minimum, Maximum, Orientation or Value, each size change
 * and each chrome pass re-runs LayoutParts to place the parts. A Value change also raises the
 * control's own ValueChanged event with the old and new values.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>A themed horizontal or vertical slider.
///
/// This composite is pure WPF and follows the active palette from the first layout pass.</summary>
public sealed class Slider : ChromeControl
{
	/// <summary>
	/// Minimum, Maximum and Orientation callbacks only relayout; they never re-clamp or re-snap an
	/// existing Value.
	/// </summary>
	public static readonly DependencyProperty MinimumProperty =
		DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(Slider),
			new PropertyMetadata(0d, OnLayoutChanged));
	public static readonly DependencyProperty MaximumProperty =
		DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(Slider),
			new PropertyMetadata(100d, OnLayoutChanged));
	/// <summary>
	/// Binds two-way by default. A Value set directly skips Snap; only the mouse and keyboard paths
	/// clamp and snap.
	/// </summary>
	public static readonly DependencyProperty ValueProperty =
		DependencyProperty.Register(nameof(Value), typeof(double), typeof(Slider),
			new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnValueChanged));
	public static readonly DependencyProperty OrientationProperty =
		DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(Slider),
			new PropertyMetadata(Orientation.Horizontal, OnLayoutChanged));
	/// <summary>
	/// Has no change callback, so turning snapping on does not move the current Value onto a tick.
	/// </summary>
	public static readonly DependencyProperty IsSnapToTickEnabledProperty =
		DependencyProperty.Register(nameof(IsSnapToTickEnabled), typeof(bool), typeof(Slider),
			new PropertyMetadata(false));
	public static readonly DependencyProperty TickFrequencyProperty =
		DependencyProperty.Register(nameof(TickFrequency), typeof(double), typeof(Slider),
			new PropertyMetadata(0d));
	public static readonly DependencyProperty SmallChangeProperty =
		DependencyProperty.Register(nameof(SmallChange), typeof(double), typeof(Slider),
			new PropertyMetadata(1d));
	public static readonly DependencyProperty LargeChangeProperty =
		DependencyProperty.Register(nameof(LargeChange), typeof(double), typeof(Slider),
			new PropertyMetadata(10d));

	/// <summary>The thumb's logical diameter. The track starts after half this value.</summary>
	public const double ThumbSize = 14;
	/// <summary>
	/// Cross-axis size of the track and fill, which are centred across the control.
	/// </summary>
	private const double TrackThickness = 4;

	private readonly Border _track;
	private readonly Border _fill;
	private readonly Border _thumb;
	private readonly Canvas _root;
	private DoubleCollection? _ticks;
	/// <summary>
	/// Set on a left press and cleared on release or on lost capture; mouse moves change Value only
	/// while it is set and the left button is down.
	/// </summary>
	private bool _dragging;

	public Slider()
	{
		// The parts ignore hit-testing so every press lands on the control itself and its input
		// overrides.
		_track = new Border
		{
			CornerRadius = ControlCornersView.Corners(2),
			BorderThickness = new Thickness(1),
			IsHitTestVisible = false,
			SnapsToDevicePixels = true
		};
		_fill = new Border
		{
			CornerRadius = ControlCornersView.Corners(2),
			IsHitTestVisible = false,
			SnapsToDevicePixels = true
		};
		_thumb = new Border
		{
			Width = ThumbSize,
			Height = ThumbSize,
			CornerRadius = ControlCornersView.Corners(ThumbSize / 2),
			BorderThickness = new Thickness(1),
			IsHitTestVisible = false,
			SnapsToDevicePixels = true
		};
		_root = new Canvas();

		Focusable = true;
		MinHeight = 18;
		MinWidth = 18;
		Cursor = Cursors.Hand;
		// Transparent rather than null backgrounds let WPF hit-test the empty areas, so presses
		// anywhere on the control are received.
		Background = System.Windows.Media.Brushes.Transparent;
		_root.Background = System.Windows.Media.Brushes.Transparent;
		// The order of adding sets the z-order: fill above track, thumb on top.
		_root.Children.Add(_track);
		_root.Children.Add(_fill);
		_root.Children.Add(_thumb);
		Content = _root;
		// LayoutParts does nothing at zero size, so this handler does the first real layout once
		// the control has a size.
		SizeChanged += (_, _) => LayoutParts();
		ApplyChrome();
		ApplyDisabledLook();
	}

	public double Minimum
	{
		get => (double)GetValue(MinimumProperty);
		set => SetValue(MinimumProperty, value);
	}

	public double Maximum
	{
		get => (double)GetValue(MaximumProperty);
		set => SetValue(MaximumProperty, value);
	}

	public double Value
	{
		get => (double)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public Orientation Orientation
	{
		get => (Orientation)GetValue(OrientationProperty);
		set => SetValue(OrientationProperty, value);
	}

	public bool IsSnapToTickEnabled
	{
		get => (bool)GetValue(IsSnapToTickEnabledProperty);
		set => SetValue(IsSnapToTickEnabledProperty, value);
	}

	public double TickFrequency
	{
		get => (double)GetValue(TickFrequencyProperty);
		set => SetValue(TickFrequencyProperty, value);
	}

	public double SmallChange
	{
		get => (double)GetValue(SmallChangeProperty);
		set => SetValue(SmallChangeProperty, value);
	}

	public double LargeChange
	{
		get => (double)GetValue(LargeChangeProperty);
		set => SetValue(LargeChangeProperty, value);
	}

	/// <summary>
	/// A plain field, not a dependency property: assigning it neither relayouts nor re-snaps Value.
	/// Snap and Step read it only while IsSnapToTickEnabled is true.
	/// </summary>
	public DoubleCollection? Ticks
	{
		get => _ticks;
		set => _ticks = value;
	}

	/// <summary>
	/// Hides the inherited event; OnValueChanged raises it after the parts are moved.
	/// </summary>
	public new event RoutedPropertyChangedEventHandler<double>? ValueChanged;

	/// <summary>
	/// Returns this typed as Slider so setup calls can be chained.
	/// </summary>
	public Slider Attach(FastServices services)
	{
		base.Attach(services);
		return this;
	}

	protected override void OnApplyChrome()
	{
		var surface = Palette.Brush("HeaderBackground");
		var accent = Palette.Brush("SelectionColor");
		var border = Palette.Brush("BorderColor");
		// A contrast of the accent colour, so the thumb border stays visible against its accent
		// fill.
		var focus = ChromeSystemColors.ContrastOf(Palette, "SelectionColor");
		_track.Background = surface;
		_track.BorderBrush = border;
		_track.CornerRadius = ControlCornersView.Corners(2);
		_fill.Background = accent;
		_fill.CornerRadius = ControlCornersView.Corners(2);
		_thumb.Background = accent;
		_thumb.BorderBrush = focus;
		_thumb.CornerRadius = ControlCornersView.Corners(ThumbSize / 2);
		LayoutParts();
	}

	protected override void ApplyDisabledLook() => DimWhenDisabled(0.45);

	/// <summary>
	/// A press jumps Value to the pointer straight away and captures the mouse so the drag goes on
	/// outside the bounds.
	/// </summary>
	protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		if (!IsEnabled) { base.OnPreviewMouseLeftButtonDown(e); return; }
		Focus();
		CaptureMouse();
		_dragging = true;
		SetFromPoint(e.GetPosition(this));
		e.Handled = true;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (_dragging && e.LeftButton == MouseButtonState.Pressed)
		{
			SetFromPoint(e.GetPosition(this));
			e.Handled = true;
		}
		else base.OnMouseMove(e);
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		if (_dragging)
		{
			_dragging = false;
			// Releasing capture raises LostMouseCapture, whose override also clears _dragging.
			if (IsMouseCaptured) ReleaseMouseCapture();
			e.Handled = true;
		}
		else base.OnMouseLeftButtonUp(e);
	}

	/// <summary>
	/// Covers capture taken away by something else, so later moves with the button up elsewhere do
	/// not drag.
	/// </summary>
	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		_dragging = false;
		base.OnLostMouseCapture(e);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (!IsEnabled) { base.OnKeyDown(e); return; }
		// Direction ignores Orientation: Left, Down and PageDown always decrease. The page keys
		// use LargeChange.
		var previous =
			e.Key is Key.Left or Key.Down or Key.PageDown;
		var next =
			e.Key is Key.Right or Key.Up or Key.PageUp;
		if (e.Key == Key.Home)
		{
			Value = Snap(Minimum);
			e.Handled = true;
		}
		else if (e.Key == Key.End)
		{
			Value = Snap(Maximum);
			e.Handled = true;
		}
		else if (previous)
		{
			Value = Step(false, e.Key is Key.PageDown or Key.PageUp);
			e.Handled = true;
		}
		else if (next)
		{
			Value = Step(true, e.Key is Key.PageDown or Key.PageUp);
			e.Handled = true;
		}
		else base.OnKeyDown(e);
	}

	/// <summary>
	/// Maps the pointer onto the travel, which is the control length minus the thumb and starts
	/// half a thumb in. Example: width 214, X 107, range 0–100 gives span 200, normalized
	/// (107−7)/200 = 0.5 and Value 50. Vertically the top is Maximum.
	/// </summary>
	private void SetFromPoint(Point pos)
	{
		var min = Minimum;
		var max = Maximum;
		if (max <= min) max = min + 1;
		double normalized;
		if (Orientation == Orientation.Horizontal)
		{
			// The floor of 1 keeps the span positive when the control is smaller than the thumb.
			var span = Math.Max(1, ActualWidth - ThumbSize);
			normalized = (pos.X - ThumbSize / 2) / span;
		}
		else
		{
			var span = Math.Max(1, ActualHeight - ThumbSize);
			normalized = 1 - ((pos.Y - ThumbSize / 2) / span);
		}
		Value = Snap(min + Math.Clamp(normalized, 0, 1) * (max - min));
	}

	/// <summary>
	/// With snapping and explicit Ticks it moves to the next tick in that direction and ignores the
	/// increments. If no tick lies that way, it adds the increment and snaps. When Value is on the
	/// last tick, that snap returns the same tick.
	/// </summary>
	private double Step(bool forward, bool large)
	{
		if (IsSnapToTickEnabled && TryNearestTick(Value, forward, out var adjacentTick))
			return adjacentTick;
		var increment = large ? LargeChange : SmallChange;
		if (increment <= 0) increment = 1;
		return Snap(Value + (forward ? increment : -increment));
	}

	/// <summary>
	/// Clamps first, then snaps. Explicit Ticks win over TickFrequency, and on equal distance the
	/// earlier tick wins. The grid is counted from Minimum and Math.Round rounds midpoints to even.
	/// Example: min 0, frequency 10: 34→30, 35→40, 25→20.
	/// </summary>
	private double Snap(double value)
	{
		var min = Minimum;
		var max = Maximum;
		if (max <= min) max = min + 1;
		value = Math.Clamp(value, min, max);
		if (!IsSnapToTickEnabled) return value;
		if (_ticks is { Count: > 0 })
		{
			var best = _ticks[0];
			var bestDistance = Math.Abs(value - best);
			for (var i = 1; i < _ticks.Count; i++)
			{
				var distance = Math.Abs(value - _ticks[i]);
				if (distance < bestDistance) { best = _ticks[i]; bestDistance = distance; }
			}
			// A tick outside the range yields the nearer bound.
			return Math.Clamp(best, min, max);
		}
		var frequency = TickFrequency;
		if (frequency > 0)
		{
			var ticks = Math.Round((value - min) / frequency);
			return Math.Clamp(min + ticks * frequency, min, max);
		}
		return value;
	}

	/// <summary>
	/// The 1e-9 margin keeps a Value already on a tick, give or take rounding noise, from choosing
	/// that same tick. Example: ticks {0, 25, 50} at 25 give 50 forward and 0 backward.
	/// </summary>
	private bool TryNearestTick(double current, bool forward, out double tick)
	{
		tick = current;
		if (_ticks is not { Count: > 0 }) return false;
		var best = forward ? double.PositiveInfinity : double.NegativeInfinity;
		var found = false;
		foreach (var candidate in _ticks)
			if (forward && candidate > current + 1e-9 && candidate < best)
			{
				best = candidate;
				found = true;
			}
			else if (!forward && candidate < current - 1e-9 && candidate > best)
			{
				best = candidate;
				found = true;
			}
		if (!found) return false;
		tick = Math.Clamp(best, Minimum, Maximum <= Minimum ? Minimum + 1 : Maximum);
		return true;
	}

	/// <summary>
	/// The thumb's left edge sits at travel × normalized, so its centre lines up with the fill end
	/// at inset + travel × normalized. Example: width 214, Value 50 of 0–100: travel 200, fill 100
	/// wide from 7, thumb at 100, centre 107.
	/// </summary>
	private void LayoutParts()
	{
		var width = ActualWidth;
		var height = ActualHeight;
		// Actual sizes are zero before the first layout pass; SizeChanged calls this again later.
		if (width <= 0 || height <= 0) return;
		var min = Minimum;
		var max = Maximum;
		if (max <= min) max = min + 1;
		// Clamping keeps an out-of-range Value drawn within the track.
		var normalized = Math.Clamp((Value - min) / (max - min), 0, 1);
		var inset = ThumbSize / 2;
		if (Orientation == Orientation.Horizontal)
		{
			var travel = Math.Max(0, width - ThumbSize);
			var top = (height - TrackThickness) / 2;
			Canvas.SetLeft(_track, inset);
			Canvas.SetTop(_track, top);
			_track.Width = travel;
			_track.Height = TrackThickness;
			Canvas.SetLeft(_fill, inset);
			Canvas.SetTop(_fill, top);
			_fill.Width = travel * normalized;
			_fill.Height = TrackThickness;
			Canvas.SetLeft(_thumb, travel * normalized);
			Canvas.SetTop(_thumb, (height - ThumbSize) / 2);
		}
		else
		{
			// Vertical fill grows up from the bottom, so its top and the thumb move by travel × (1
			// − normalized).
			var travel = Math.Max(0, height - ThumbSize);
			var left = (width - TrackThickness) / 2;
			Canvas.SetLeft(_track, left);
			Canvas.SetTop(_track, inset);
			_track.Width = TrackThickness;
			_track.Height = travel;
			Canvas.SetLeft(_fill, left);
			Canvas.SetTop(_fill, inset + travel * (1 - normalized));
			_fill.Width = TrackThickness;
			_fill.Height = travel * normalized;
			Canvas.SetLeft(_thumb, (width - ThumbSize) / 2);
			Canvas.SetTop(_thumb, travel * (1 - normalized));
		}
	}

	private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is Slider slider) slider.LayoutParts();
	}

	/// <summary>
	/// Runs for every change, whether from bindings, direct sets or input, after WPF has stored the
	/// new value.
	/// </summary>
	private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Slider slider) return;
		slider.LayoutParts();
		slider.ValueChanged?.Invoke(slider, new RoutedPropertyChangedEventArgs<double>(
			(double)e.OldValue, (double)e.NewValue));
	}
}
