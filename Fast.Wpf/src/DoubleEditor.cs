/*
 * A WPF numeric editor built entirely in code: an outer Border holds a TextBox and a column of two
 * RepeatButtons. Every way of changing the number ends in ApplyFromInput: committed typing, arrow
 * keys, the wheel, spin clicks, vertical drag scrubbing, binding writes to Value or IntValue, and
 * changes to limits or decimal places. ApplyFromInput snaps to the allowed rungs, normalizes,
 * writes both properties under a re-entrancy counter, redraws the text and raises ValueChanged. A
 * pending flag protects typed but uncommitted text from being overwritten by redraws. Scrubbing is
 * a three-state gesture (Idle, Pending, Active) run from preview mouse handlers. Release, a move
 * without the button, Escape, capture loss, window deactivation, unload, hiding and disabling all
 * lead to EndDrag, which undoes the capture and the cursor override.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>Numeric editor: chrome over a text value with spin buttons, keyboard, wheel and drag stepping.</summary>
public sealed class DoubleEditor : ChromeControl
{
    /// <summary>
    /// Fixed width of the spin-button column, in device-independent pixels.
    /// </summary>
    private const double SpinWidth = 18;

    /// <summary>
    /// Two-way by default, so edits flow back to bindings. OnValueChanged sends external writes
    /// through ApplyFromInput for normalization, but skips writes made by ApplyFromInput itself.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(DoubleEditor),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    /// <summary>
    /// Integer mirror of Value. A write from outside is used as the candidate number, so Value
    /// follows it through the same snapping and normalization.
    /// </summary>
    public static readonly DependencyProperty IntValueProperty =
        DependencyProperty.Register(nameof(IntValue), typeof(int), typeof(DoubleEditor),
            new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIntValueChanged));

    /// <summary>
    /// Defaults to 2. The change callback clamps the count through DoubleEdit.ClampPlaces and then
    /// re-normalizes the current Value.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.Register(nameof(DecimalPlaces), typeof(int), typeof(DoubleEditor),
            new PropertyMetadata(2, OnDecimalPlacesChanged));

    /// <summary>
    /// Each Use flag gates its matching limit. A change to any of the four limit properties
    /// re-normalizes the current Value through OnConstraintChanged.
    /// </summary>
    public static readonly DependencyProperty UseMinLimitProperty =
        DependencyProperty.Register(nameof(UseMinLimit), typeof(bool), typeof(DoubleEditor),
            new PropertyMetadata(false, OnConstraintChanged));

    public static readonly DependencyProperty MinLimitProperty =
        DependencyProperty.Register(nameof(MinLimit), typeof(double), typeof(DoubleEditor),
            new PropertyMetadata(0.0, OnConstraintChanged));

    public static readonly DependencyProperty UseMaxLimitProperty =
        DependencyProperty.Register(nameof(UseMaxLimit), typeof(bool), typeof(DoubleEditor),
            new PropertyMetadata(false, OnConstraintChanged));

    public static readonly DependencyProperty MaxLimitProperty =
        DependencyProperty.Register(nameof(MaxLimit), typeof(double), typeof(DoubleEditor),
            new PropertyMetadata(100.0, OnConstraintChanged));

    /// <summary>
    /// Has no change callback: it is read only when a step or scrub is computed, so changing it
    /// leaves the current Value as it is.
    /// </summary>
    public static readonly DependencyProperty IncrementProperty =
        DependencyProperty.Register(nameof(Increment), typeof(double), typeof(DoubleEditor),
            new PropertyMetadata(1.0));

    /// <summary>
    /// Toggling it re-runs the whole chrome pass (OnApplyChrome) through ApplyChrome.
    /// </summary>
    public static readonly DependencyProperty ShowBorderProperty =
        DependencyProperty.Register(nameof(ShowBorder), typeof(bool), typeof(DoubleEditor),
            new PropertyMetadata(true, OnChromePropertyChanged));

    /// <summary>
    /// Visual parts built once in the constructor; OnApplyChrome restyles them whenever the palette
    /// or ShowBorder changes.
    /// </summary>
    private readonly Border _chrome;
    private readonly System.Windows.Controls.TextBox _inner;
    private readonly Border _spin;
    private readonly RepeatButton _up;
    private readonly RepeatButton _down;
    private readonly Path _upGlyph;
    private readonly Path _downGlyph;
    /// <summary>
    /// _upHost carries a one-pixel bottom border that draws the divider between the two buttons;
    /// its brush is set in OnApplyChrome.
    /// </summary>
    private readonly Border _upHost;
    private readonly Border _downHost;
    /// <summary>
    /// Both brushes start transparent and are replaced by palette-derived brushes in OnApplyChrome.
    /// </summary>
    private Brush _hoverBrush;
    private Brush _pressedBrush;
    /// <summary>
    /// Nonzero while ApplyFromInput writes Value and IntValue. The property callbacks and Commit
    /// return early while it is set, which stops the writes from recursing back into
    /// ApplyFromInput.
    /// </summary>
    private int _syncDepth;
    /// <summary>
    /// True when the text box holds text not yet applied, whether typed by the user or set through
    /// Text. RefreshText leaves the buffer alone while it is set.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Set while SetDisplay writes the buffer, so the TextChanged handler does not mark a
    /// programmatic write as pending.
    /// </summary>
    private bool _syncingText;
    /// <summary>
    /// Set at the end of the constructor. The limit, decimal-place and chrome callbacks do nothing
    /// before then.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Idle: no gesture. Pending: the button is down on the spin column or the text, but no
    /// threshold is crossed yet. Active: scrubbing, with mouse capture and the resize cursor.
    /// </summary>
    private enum DragArm { Idle, Pending, Active }

    private DragArm _dragArm = DragArm.Idle;
    /// <summary>
    /// Chooses which thresholds the Pending state tests: the spin thresholds or the text
    /// thresholds.
    /// </summary>
    private bool _dragFromSpin;
    /// <summary>
    /// Set once a press turns into a scrub, so RepeatButton clicks during the drag add no extra
    /// steps.
    /// </summary>
    private bool _ignoreSpinClick;
    /// <summary>
    /// Position in this control's coordinates. For spin drags it is reset to where scrubbing
    /// starts; for text drags it stays at the press point.
    /// </summary>
    private Point _dragOrigin;
    /// <summary>
    /// Value when scrubbing began. Each scrub step count is applied to this baseline as an absolute
    /// offset rather than adding up, so moving from 3 steps back to 2 gives the baseline moved by 2
    /// steps.
    /// </summary>
    private double _dragBaseline;
    /// <summary>
    /// Step count last applied by ApplyScrub; a mouse move that yields the same count does nothing.
    /// </summary>
    private int _dragAppliedSteps;
    /// <summary>
    /// True only while this control owns the current Mouse.OverrideCursor.
    /// </summary>
    private bool _cursorOverridden;
    // The mouse cursor in effect just before *we* set the drag-resize cursor. Restored on release so an
    // enclosing component's own cursor is never clobbered.
    private Cursor _cursorBefore;
    /// <summary>
    /// Re-entrancy guard: ReleaseMouseCapture inside EndDrag raises LostMouseCapture, which can
    /// call EndDrag again.
    /// </summary>
    private bool _endingDrag;
    /// <summary>
    /// Re-entrancy guard: changing Cursor or Mouse.OverrideCursor can trigger a cursor query, whose
    /// handler calls ClearDragCursor again.
    /// </summary>
    private bool _clearingCursor;

    // Window we watch for deactivation while a drag-resize is in flight. PreviewMouseLeftButtonDown never fires for a
    // click on another (or the desktop) window, and a dropdown/popup winning the capture never delivers our release,
    // so if the window loses focus we cancel the gesture deterministically — the resize cursor is reverted despite the
    // dead mouse.
    private Window _dragWindow;
    /// <summary>
    /// Delegate cached in a field so that RemoveHandler is given the same instance that AddHandler
    /// registered.
    /// </summary>
    private MouseEventHandler _windowMouseMove;

    /// <summary>
    /// Normalized ladder of rungs. When it is null or empty, stepping falls back to Increment and
    /// the limits.
    /// </summary>
    private double[] _allowed;

    /// <summary>Prebuilt ladder rungs that turn the spinner into a discrete walk: stepping lands on the adjacent
    /// rung, Value and IntValue snap to a rung, and clearing the property restores ordinary scrubbing.</summary>
    public IReadOnlyList<double> AllowedValues
    {
        get => _allowed;
        // Setting the ladder does not change the current Value. Snapping to a rung happens at the
        // next pass through ApplyFromInput.
        set => _allowed = SpinLadder.Normalize(value);
    }

    public DoubleEditor()
    {
        // Initial border settings only; OnApplyChrome later replaces the thickness, the brush and
        // the corners depending on ShowBorder.
        _chrome = new Border { BorderThickness = new Thickness(1), CornerRadius = ControlCornersView.Corners(3), SnapsToDevicePixels = true };
        _inner = new System.Windows.Controls.TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 2, 4, 2),
            FocusVisualStyle = null,
        };
        // A left edge only, which draws the vertical divider between the text and the spin column.
        _spin = new Border { Width = SpinWidth, BorderThickness = new Thickness(1, 0, 0, 0), SnapsToDevicePixels = true };
        _hoverBrush = Brushes.Transparent;
        _pressedBrush = Brushes.Transparent;

        // The control can take focus but is skipped by Tab. OnGotKeyboardFocus passes any focus it
        // gets on to the inner text box.
        Focusable = true;
        IsTabStop = false;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        MinWidth = 72;

        (_up, _upGlyph) = CreateSpinButton(up: true);
        (_down, _downGlyph) = CreateSpinButton(up: false);

        // Clicks are ignored once a press has become a scrub, so the drag alone sets the value.
        _up.Click += (_, _) => { if (!_ignoreSpinClick) Increase(); };
        _down.Click += (_, _) => { if (!_ignoreSpinClick) Decrease(); };
        HookSpin(_up);
        HookSpin(_down);

        _upHost = new Border { BorderThickness = new Thickness(0, 0, 0, 1), SnapsToDevicePixels = true, Child = _up };
        _downHost = new Border { SnapsToDevicePixels = true, Child = _down };
        var spinStack = new Grid();
        // Two equal star rows split the spin column's height evenly between the up and down
        // buttons.
        spinStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        spinStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_upHost, 0);
        Grid.SetRow(_downHost, 1);
        spinStack.Children.Add(_upHost);
        spinStack.Children.Add(_downHost);
        _spin.Child = spinStack;

        var row = new Grid();
        // The text takes all remaining width; the spin column is auto-sized to SpinWidth.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_inner, 0);
        Grid.SetColumn(_spin, 1);
        row.Children.Add(_inner);
        row.Children.Add(_spin);

        _chrome.Child = row;
        Content = _chrome;

        // Any user edit marks the buffer pending; writes from SetDisplay are excluded through
        // _syncingText.
        _inner.TextChanged += (_, _) => { if (!_syncingText) _pending = true; };
        _inner.PreviewKeyDown += OnInnerKeyDown;
        // Leaving the text box commits the buffer. Unparseable text reverts to the last value.
        _inner.LostKeyboardFocus += (_, _) => Commit();
        PreviewMouseWheel += OnWheel;
        // Unloading or hiding in the middle of a gesture must not leave the mouse captured or the
        // resize cursor showing.
        Unloaded += (_, _) => EndDrag();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                EndDrag();
            }
        };

        // Resize cursor is shown and cleared via Preview* handlers that also see already-handled events, so the
        // control learns about a release or a move before its content does.
        AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(OnMouseMoveClearCursor), handledEventsToo: true);
        // Registered with handledEventsToo, so a release or a move is seen even after inner
        // content has marked it handled.
        AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseUpClearCursor), handledEventsToo: true);
        AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnKeyDownCancelDrag), handledEventsToo: true);
        AddHandler(Mouse.QueryCursorEvent, new QueryCursorEventHandler(OnDragQueryCursor), handledEventsToo: true);

        // _ready is set before the first chrome pass. The initial RefreshText then shows the
        // formatted default Value.
        _ready = true;
        ApplyChrome();
        ApplyDisabledLook();
        RefreshText();
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int IntValue
    {
        get => (int)GetValue(IntValueProperty);
        set => SetValue(IntValueProperty, value);
    }

    public int DecimalPlaces
    {
        get => (int)GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    public bool UseMinLimit
    {
        get => (bool)GetValue(UseMinLimitProperty);
        set => SetValue(UseMinLimitProperty, value);
    }

    public double MinLimit
    {
        get => (double)GetValue(MinLimitProperty);
        set => SetValue(MinLimitProperty, value);
    }

    public bool UseMaxLimit
    {
        get => (bool)GetValue(UseMaxLimitProperty);
        set => SetValue(UseMaxLimitProperty, value);
    }

    public double MaxLimit
    {
        get => (double)GetValue(MaxLimitProperty);
        set => SetValue(MaxLimitProperty, value);
    }

    public double Increment
    {
        get => (double)GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    /// <summary>False: chromeless (background from host, no border).</summary>
    public bool ShowBorder
    {
        get => (bool)GetValue(ShowBorderProperty);
        set => SetValue(ShowBorderProperty, value);
    }

    public string Text
    {
        get => _inner.Text;
        // Stores the raw text as pending, so RefreshText will not replace it. It is applied at the
        // next Commit (Enter, focus loss or the start of a scrub), and StepBy steps from it if it
        // parses.
        set => SetDisplay(value, pending: true);
    }

    public TextAlignment TextAlignment
    {
        get => _inner.TextAlignment;
        set => _inner.TextAlignment = value;
    }

    public FontFamily FontFamily
    {
        get => _inner.FontFamily;
        set => _inner.FontFamily = value;
    }

    public double FontSize
    {
        get => _inner.FontSize;
        set => _inner.FontSize = value;
    }

    public FontWeight FontWeight
    {
        get => _inner.FontWeight;
        set => _inner.FontWeight = value;
    }

    public FontStyle FontStyle
    {
        get => _inner.FontStyle;
        set => _inner.FontStyle = value;
    }

    /// <summary>Raised after <see cref="Value"/> changes, with the old and new value.</summary>
    public event RoutedPropertyChangedEventHandler<double> ValueChanged;

    /// <summary>
    /// Hides UIElement.Focus, so it takes effect only through a DoubleEditor-typed reference; it
    /// moves focus straight to the text box.
    /// </summary>
    public new bool Focus() => _inner.Focus();

    /// <summary>Select the whole buffer.</summary>
    public void SelectAll() => _inner.SelectAll();

    /// <summary>Park the edit caret at the end of the buffer.</summary>
    public void CaretToEnd() => _inner.CaretIndex = _inner.Text.Length;

    /// <summary>
    /// One step up or down; shared by the spin buttons, the arrow keys and the wheel.
    /// </summary>
    public void Increase() => StepBy(+1);

    public void Decrease() => StepBy(-1);

    /// <summary>Apply the in-progress text; falls back to the last committed value on an invalid buffer.</summary>
    public bool Commit()
    {
        // A commit during a property sync would re-enter ApplyFromInput. On success, the current
        // Value is passed as previous, so ValueChanged fires only on a real change. On failure,
        // clearing pending lets RefreshText restore the formatted value.
        if (_syncDepth > 0)
        {
            return false;
        }

        if (DoubleEdit.TryParse(Text, DecimalPlaces, out double parsed))
        {
            ApplyFromInput(parsed, Value);
            return true;
        }

        _pending = false;
        RefreshText();
        return false;
    }

    /// <summary>
    /// Returns this so that construction and attachment can be chained.
    /// </summary>
    public DoubleEditor Attach(FastServices services)
    {
        base.Attach(services);
        return this;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Focus that lands on the outer control is sent on to the text box, which does the actual
        // editing.
        if (!ReferenceEquals(e.NewFocus, _inner))
        {
            _inner.Focus();
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Disabling in the middle of a gesture cancels it, releasing the capture and the cursor.
        if (ReferenceEquals(e.Property, IsEnabledProperty) && !IsEnabled)
        {
            EndDrag();
        }
    }

    protected override void OnApplyChrome()
    {
        var (wellBrush, insetForeground) = InputChrome.Brushes(Palette);
        SolidColorBrush borderBrush = InputChrome.BorderBrush(Palette);

        // Borderless mode takes its well and text colors from the control's own Background and
        // Foreground when these are solid brushes.
        if (!ShowBorder)
        {
            if (Background is SolidColorBrush chromeBg)
            {
                wellBrush = chromeBg;
            }

            if (Foreground is SolidColorBrush chromeFg)
            {
                insetForeground = chromeFg;
            }
        }

        SolidColorBrush selection = Palette.Brush("SelectionColor");
        Brush selectionText = ChromeSystemColors.ContrastOf(Palette, "SelectionColor");

        // Bordered boxes take rounded corners; the borderless variant keeps square corners.
        var chromeRadius = ShowBorder ? ControlCornersView.Corners(3) : new CornerRadius(0);

        _chrome.Background = wellBrush;
        _chrome.BorderBrush = ShowBorder ? borderBrush : Brushes.Transparent;
        _chrome.BorderThickness = ShowBorder ? new Thickness(1) : new Thickness(0);
        _chrome.CornerRadius = chromeRadius;
        RoundedClip.ApplyTo(_chrome, chromeRadius);

        _inner.Background = Brushes.Transparent;
        _inner.Foreground = insetForeground;
        _inner.CaretBrush = insetForeground;
        _inner.SelectionBrush = selection;
        _inner.SelectionTextBrush = selectionText;
        _inner.BorderBrush = Brushes.Transparent;
        _inner.Padding = ShowBorder ? new Thickness(6, 2, 4, 2) : new Thickness(2, 0, 2, 0);
        // Only the bordered mode forces the palette font size; the borderless mode keeps whatever
        // FontSize was set.
        if (ShowBorder)
        {
            _inner.FontSize = Palette.FontSize;
        }

        _spin.BorderBrush = borderBrush;
        _spin.Background = Brushes.Transparent;
        _upHost.BorderBrush = borderBrush;
        _upGlyph.Fill = insetForeground;
        _downGlyph.Fill = insetForeground;

        Color hoverColor = Palette.ColorOf("HoverOverlay");
        _hoverBrush = Palette.Brush("HoverOverlay");
        // The pressed fill is the hover color with alpha raised by 48 and capped at 255: alpha 40
        // becomes 88, and alpha 230 becomes 255. It is frozen because it is never changed after
        // creation.
        _pressedBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Min(255, hoverColor.A + 48), hoverColor.R, hoverColor.G, hoverColor.B));
        _pressedBrush.Freeze();
        // Re-applies the fills so buttons under the mouse pick up the new brushes at once.
        SetSpinFill(_up, _up.IsMouseOver, pressed: false);
        SetSpinFill(_down, _down.IsMouseOver, pressed: false);

        // Font size plus 10, clamped to 22 to 34: 12 gives 22, 16 gives 26, and 30 gives 34. A
        // zero text-box font size falls back to the palette size.
        double fieldHeight = Math.Clamp((_inner.FontSize > 0 ? _inner.FontSize : Palette.FontSize) + 10, 22, 34);
        if (ShowBorder)
        {
            _chrome.MinHeight = fieldHeight;
            MinHeight = fieldHeight;
        }
        else
        {
            _chrome.MinHeight = 0;
            MinHeight = 0;
        }

        // The borderless variant paints its well color on the control itself; the bordered one
        // leaves that to _chrome.
        Background = ShowBorder ? Brushes.Transparent : wellBrush;

        ChromeSystemColors.ApplyWindowChrome(_inner.Resources, wellBrush, insetForeground, borderBrush, selection, selectionText);

        // Re-formats the text after any font or style change; it has no effect while a typed
        // buffer is pending.
        RefreshText();
    }

    protected override void ApplyDisabledLook()
    {
        DimWhenDisabled(0.45, Cursors.IBeam);
    }

    /// <summary>
    /// Steps from the buffer when it parses, so typed text counts: with Value 1 and the buffer
    /// holding "5", Up steps from 5. A ladder moves one rung; otherwise SpinDrag.ValueAfterSteps
    /// applies Increment, DecimalPlaces and the limits.
    /// </summary>
    private void StepBy(int direction)
    {
        if (!IsEnabled || direction == 0)
        {
            return;
        }

        double start = Value;
        if (DoubleEdit.TryParse(Text, DecimalPlaces, out double parsed))
        {
            start = parsed;
        }

        double stepOnce;
        double[] rungs = _allowed;
        if (rungs is { Length: > 0 })
        {
            stepOnce = SpinLadder.Move(rungs, start, direction);
        }
        else
        {
            stepOnce = SpinDrag.ValueAfterSteps(
                start, direction, Increment, DecimalPlaces,
                UseMinLimit, MinLimit, UseMaxLimit, MaxLimit);
        }

        ApplyFromInput(stepOnce, Value);
    }

    private void ApplyFromInput(double candidate, double previous)
    {
        // A nonzero depth means this call came from a property callback fired by our own write
        // below, so it must not run again.
        if (_syncDepth > 0)
        {
            return;
        }

        double[] rungs = _allowed;
        if (rungs is { Length: > 0 })
        {
            // Snapping to a rung happens before normalization, so the decimal places and limits
            // still have the final say.
            candidate = SpinLadder.Nearest(rungs, candidate);
        }

        double normalized = DoubleEdit.Normalize(candidate, DecimalPlaces, UseMinLimit, MinLimit, UseMaxLimit, MaxLimit);
        int normalizedInt = DoubleEdit.ToInt(normalized);

        // The depth counter makes OnValueChanged and OnIntValueChanged return early during these
        // writes. SetCurrentValue changes the value without replacing a binding on the property.
        _syncDepth++;
        try
        {
            if (!Same(Value, normalized))
            {
                SetCurrentValue(ValueProperty, normalized);
            }

            if (IntValue != normalizedInt)
            {
                SetCurrentValue(IntValueProperty, normalizedInt);
            }
        }
        finally
        {
            _syncDepth--;
        }

        // Any pending text counts as consumed once a value is applied, so the buffer is redrawn
        // from the normalized Value.
        _pending = false;
        RefreshText();

        // previous is the value before the change. A binding write that normalization turns into
        // another number therefore still raises one event, from the old value to the final Value.
        if (!Same(previous, Value))
        {
            ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>(previous, Value));
        }
    }

    private void RefreshText()
    {
        // Keeps typed but uncommitted text from being replaced by a formatted value.
        if (_pending)
        {
            return;
        }

        SetDisplay(DoubleEdit.Format(Value, DecimalPlaces), pending: false);
    }

    private void SetDisplay(string text, bool pending)
    {
        // The pending flag is updated even when the text is unchanged. Null becomes an empty
        // buffer.
        _pending = pending;
        var buffer = text ?? string.Empty;
        if (_inner.Text == buffer)
        {
            return;
        }

        _syncingText = true;
        _inner.Text = buffer;
        _syncingText = false;
    }

    private void OnInnerKeyDown(object sender, KeyEventArgs e)
    {
        // With any modifier held, these keys keep their normal text-box behavior; Shift+Up, for
        // example, still extends a selection.
        if (!IsEnabled || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                Increase();
                e.Handled = true;
                break;
            case Key.Down:
                Decrease();
                e.Handled = true;
                break;
            case Key.Enter:
                Commit();
                _inner.SelectAll();
                e.Handled = true;
                break;
            // Escape drops the typed buffer and shows the committed value again, without applying
            // anything.
            case Key.Escape:
                _pending = false;
                RefreshText();
                _inner.SelectAll();
                e.Handled = true;
                break;
        }
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Only a focused editor reacts to the wheel, so scrolling over an unfocused one still
        // reaches its scrolling parent.
        if (!IsEnabled || !IsKeyboardFocusWithin || e.Delta == 0)
        {
            return;
        }

        if (Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        // Only the sign of Delta counts: each wheel event gives exactly one step, whatever its
        // size.
        if (e.Delta > 0)
        {
            Increase();
        }
        else
        {
            Decrease();
        }

        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // The base runs first, so a press already handled by it, or arriving while a gesture
        // exists, starts nothing.
        base.OnPreviewMouseLeftButtonDown(e);

        if (e.Handled || !IsEnabled || _dragArm != DragArm.Idle)
        {
            return;
        }

        DependencyObject source = e.OriginalSource as DependencyObject;
        // The spin column is tested first; presses outside both the spin column and the text box
        // are ignored.
        bool onSpin = IsInside(_spin, source);
        bool onInner = !onSpin && IsInside(_inner, source);
        if (!onSpin && !onInner)
        {
            return;
        }

        _dragArm = DragArm.Pending;
        _dragFromSpin = onSpin;
        _dragOrigin = e.GetPosition(this);
        _dragAppliedSteps = 0;
        _ignoreSpinClick = false;
        // Starts watching the window at the press, so a deactivation while the gesture is Pending
        // also cancels it.
        WatchDragCancel();
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        // With no button held, or while disabled, any traces of a gesture are torn down: a full
        // EndDrag when state or a cursor override remains, otherwise a plain cursor clear.
        if (e.LeftButton != MouseButtonState.Pressed || !IsEnabled)
        {
            if (_dragArm != DragArm.Idle || _cursorOverridden || Mouse.OverrideCursor == Cursors.SizeNS)
            {
                EndDrag();
            }
            else
            {
                ClearDragCursor(leftButtonDown: false);
            }
            base.OnPreviewMouseMove(e);
            return;
        }

        if (_dragArm == DragArm.Idle)
        {
            base.OnPreviewMouseMove(e);
            return;
        }

        Point current = e.GetPosition(this);
        double deltaX = current.X - _dragOrigin.X;
        double deltaY = current.Y - _dragOrigin.Y;

        if (_dragArm == DragArm.Pending)
        {
            if (_dragFromSpin)
            {
                if (!SpinDrag.IsSpinScrub(deltaY))
                {
                    base.OnPreviewMouseMove(e);
                    return;
                }

                // The origin moves to this point, so a spin scrub counts its steps from where it
                // was recognised.
                BeginScrub(current, resetOrigin: true);
            }
            else
            {
                // A move that SpinDrag classes as text selection abandons the gesture, so the text
                // box's own selection goes ahead.
                if (SpinDrag.IsTextSelection(deltaX, deltaY))
                {
                    EndDrag();
                    base.OnPreviewMouseMove(e);
                    return;
                }

                if (!SpinDrag.IsTextScrub(deltaX, deltaY))
                {
                    base.OnPreviewMouseMove(e);
                    return;
                }

                // The origin stays at the press point, so the distance already moved counts toward
                // the first steps.
                BeginScrub(current, resetOrigin: false);
            }
        }

        // Also reached on the same move that activated the scrub, so the first steps apply at
        // once.
        if (_dragArm == DragArm.Active)
        {
            ApplyScrub(current.Y - _dragOrigin.Y);
            e.Handled = true;
            return;
        }

        base.OnPreviewMouseMove(e);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Read before EndDrag resets the state. EndDrag also clears _ignoreSpinClick, so marking a
        // scrub release handled is what stops it from reaching the text box or spin button.
        bool scrub = _dragArm == DragArm.Active;
        if (_dragArm != DragArm.Idle || _cursorOverridden || Mouse.OverrideCursor == Cursors.SizeNS)
        {
            EndDrag();
        }

        if (scrub)
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewMouseLeftButtonUp(e);
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // controlLost is true when the event concerns this control itself rather than a child
        // losing capture. The cancel decision is left to SpinDrag.ShouldCancelDragOnLostCapture.
        bool controlLost = ReferenceEquals(e.OriginalSource, this) || ReferenceEquals(e.Source, this);
        if (SpinDrag.ShouldCancelDragOnLostCapture(_dragArm != DragArm.Idle, controlLost, IsMouseCaptured))
        {
            EndDrag();
        }
        else if (!IsMouseCaptured)
        {
            // Capture has moved elsewhere without a cancel, so only the cursor is checked, using
            // the current button state.
            ClearDragCursor(leftButtonDown: Mouse.LeftButton == MouseButtonState.Pressed);
        }

        base.OnLostMouseCapture(e);
    }

    private void BeginScrub(Point current, bool resetOrigin)
    {
        // Both the flag and the Active state are set before Commit. Commit can raise ValueChanged,
        // and external handlers may end the drag (by disabling the control, for example), so the
        // state is checked again afterwards.
        _ignoreSpinClick = true;
        if (resetOrigin)
        {
            _dragOrigin = current;
        }

        _dragArm = DragArm.Active;
        Commit();

        if (_dragArm != DragArm.Active)
        {
            return;
        }

        // Capturing can also raise mouse events that end the gesture, which is why the state is
        // checked a second time below.
        if (!IsMouseCaptured && !CaptureMouse())
        {
            EndDrag();
            return;
        }

        if (_dragArm != DragArm.Active)
        {
            return;
        }

        // The baseline is read after Commit, so typed text becomes the starting point of the
        // scrub.
        _dragBaseline = Value;
        _dragAppliedSteps = 0;
        if (!_cursorOverridden)
        {
            Cursor before = Mouse.OverrideCursor;
            // The cursor to restore later is saved, except when it is already the resize cursor;
            // restoring that would leave the resize cursor in place.
            _cursorBefore = ReferenceEquals(before, Cursors.SizeNS) ? null : before;
            _cursorOverridden = true;
            Mouse.OverrideCursor = Cursors.SizeNS;
        }

        WatchDragCancel();
        // The pressed spin fill is cleared because the button's own release handler may not run
        // once capture moves here.
        ClearSpinPressed();
        CaretToEnd();
    }

    private void ApplyScrub(double deltaY)
    {
        // SpinDrag.StepsForDeltaY turns the distance into a whole step count, measured against the
        // origin; unchanged counts are skipped. For example, counts of 1, 2 and then 1 apply the
        // baseline moved by 1, by 2 and by 1 step.
        int steps = SpinDrag.StepsForDeltaY(deltaY);
        if (steps == _dragAppliedSteps)
        {
            return;
        }

        _dragAppliedSteps = steps;
        double scrubbed;
        double[] rungs = _allowed;
        if (rungs is { Length: > 0 })
        {
            scrubbed = SpinLadder.Move(rungs, _dragBaseline, steps);
        }
        else
        {
            scrubbed = SpinDrag.ValueAfterSteps(
                _dragBaseline, steps, Increment, DecimalPlaces,
                UseMinLimit, MinLimit, UseMaxLimit, MaxLimit);
        }

        ApplyFromInput(scrubbed, Value);
        CaretToEnd();
    }

    private void EndDrag()
    {
        // Runs even when Idle, so a leftover resize cursor is still removed. The Idle path also
        // unhooks the window and re-enables spin clicks.
        ClearDragCursor(leftButtonDown: false);

        if (_dragArm == DragArm.Idle || _endingDrag)
        {
            _ignoreSpinClick = false;
            UnwatchDragCancel();
            return;
        }

        _endingDrag = true;
        try
        {
            // The state is reset before ReleaseMouseCapture, so the LostMouseCapture it raises
            // sees Idle and does not start another teardown.
            _dragArm = DragArm.Idle;
            _dragFromSpin = false;
            _ignoreSpinClick = false;
            _dragAppliedSteps = 0;
            UnwatchDragCancel();

            ClearSpinPressed();

            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }
        finally
        {
            _endingDrag = false;
            // This second clear runs after the state is back to Idle, so an Active state no longer
            // holds it back.
            ClearDragCursor(leftButtonDown: false);
        }
    }

    /// <summary>
    /// Revert the drag-resize cursor when the gesture is already delivered to us but our in-flight tracking has
    /// dropped off (button release, mouse-leave, lost window, content snatching capture). Safe to call often.
    /// </summary>
    private void ClearDragCursor(bool leftButtonDown)
    {
        if (_clearingCursor)
        {
            return;
        }

        bool draggingResize = _dragArm == DragArm.Active;
        // When SpinDrag.ShowsResizeCursor reports the gesture as still live, the cursor stays.
        if (SpinDrag.ShowsResizeCursor(draggingResize, leftButtonDown))
        {
            return;
        }

        bool controlOwned = _cursorOverridden;
        bool overrideIsResize = ReferenceEquals(Mouse.OverrideCursor, Cursors.SizeNS);
        bool localIsResize = ReferenceEquals(Cursor, Cursors.SizeNS);
        // The cursor is cleared if SpinDrag.ShouldClearResizeCursor asks for it, or if the
        // control's local Cursor is still the resize cursor.
        if (!SpinDrag.ShouldClearResizeCursor(draggingResize, leftButtonDown, controlOwned, overrideIsResize)
            && !localIsResize)
        {
            return;
        }

        // Only an override this control made is restored to the cursor saved before it. A resize
        // override set by someone else is reset to null.
        Cursor restore = controlOwned ? SpinDrag.RestoredOverrideCursor(_cursorBefore) : null;
        _cursorOverridden = false;
        _cursorBefore = null;

        _clearingCursor = true;
        try
        {
            if ((controlOwned || overrideIsResize) && !ReferenceEquals(Mouse.OverrideCursor, restore))
            {
                Mouse.OverrideCursor = restore;
            }

            if (ReferenceEquals(Cursor, Cursors.SizeNS))
            {
                // The local cursor returns to the text I-beam, or to an arrow while disabled.
                Cursor = IsEnabled ? Cursors.IBeam : Cursors.Arrow;
            }
        }
        finally
        {
            _clearingCursor = false;
        }
    }

    private void OnMouseMoveClearCursor(object sender, MouseEventArgs e)
    {
        // With the button held on an enabled control, the gesture may still be live, so nothing is
        // torn down here.
        if (e.LeftButton == MouseButtonState.Pressed && IsEnabled)
        {
            return;
        }

        if (_dragArm != DragArm.Idle
            || _cursorOverridden
            || Mouse.OverrideCursor == Cursors.SizeNS
            || Cursor == Cursors.SizeNS)
        {
            EndDrag();
        }
    }

    private void OnMouseUpClearCursor(object sender, MouseButtonEventArgs e)
    {
        // Runs for releases already marked handled by content and tears down any gesture state or
        // resize cursor still in effect.
        if (_dragArm != DragArm.Idle
            || _cursorOverridden
            || Mouse.OverrideCursor == Cursors.SizeNS
            || Cursor == Cursors.SizeNS)
        {
            EndDrag();
        }
    }

    private void OnKeyDownCancelDrag(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape with no gesture and no resize cursor is left alone. Even when it ends a gesture,
        // it is not marked handled, so the text box's own Escape handling still runs.
        if (_dragArm == DragArm.Idle && !_cursorOverridden && Mouse.OverrideCursor != Cursors.SizeNS)
        {
            return;
        }

        EndDrag();
    }

    private void OnDragQueryCursor(object sender, QueryCursorEventArgs e)
    {
        // Only show the resize cursor while a drag-resize gesture is in flight (scrubbing, with the button held).
        bool leftButtonDown = Mouse.LeftButton == MouseButtonState.Pressed;
        // This is the only place that shows the resize cursor. Any other cursor query also checks
        // for a leftover resize cursor to clear.
        if (SpinDrag.ShowsResizeCursor(_dragArm == DragArm.Active, leftButtonDown))
        {
            e.Cursor = Cursors.SizeNS;
            e.Handled = true;
            return;
        }

        ClearDragCursor(leftButtonDown);
    }

    /// <summary>
    /// Losing window activation cancels the gesture, since the release may never arrive here.
    /// </summary>
    private void OnWindowDeactivated(object sender, EventArgs e) => EndDrag();

    /// <summary>
    /// A move anywhere in the window with the button up shows that the release happened outside
    /// this control's reach, so the gesture is torn down.
    /// </summary>
    private void OnWindowPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            return;
        }

        if (_dragArm != DragArm.Idle || _cursorOverridden || Mouse.OverrideCursor == Cursors.SizeNS)
        {
            EndDrag();
        }
    }

    private void WatchDragCancel()
    {
        // Calling it again for the same window does nothing, so the calls at the press and at
        // scrub start subscribe only once. A control with no host Window is not watched.
        Window window = Window.GetWindow(this);
        if (ReferenceEquals(window, _dragWindow))
        {
            return;
        }

        UnwatchDragCancel();
        if (window is null)
        {
            return;
        }

        _dragWindow = window;
        _windowMouseMove ??= OnWindowPreviewMouseMove;
        window.Deactivated += OnWindowDeactivated;
        window.AddHandler(PreviewMouseMoveEvent, _windowMouseMove, handledEventsToo: true);
    }

    /// <summary>
    /// Detaches from the watched window; with no window watched it does nothing.
    /// </summary>
    private void UnwatchDragCancel()
    {
        if (_dragWindow is null)
        {
            return;
        }

        _dragWindow.Deactivated -= OnWindowDeactivated;
        if (_windowMouseMove is not null)
        {
            _dragWindow.RemoveHandler(PreviewMouseMoveEvent, _windowMouseMove);
        }

        _dragWindow = null;
    }

    private void ClearSpinPressed()
    {
        // Each button falls back to its hover fill, or to no fill, depending on where the mouse
        // is.
        SetSpinFill(_up, _up.IsMouseOver, pressed: false);
        SetSpinFill(_down, _down.IsMouseOver, pressed: false);
    }

    private static bool IsInside(DependencyObject ancestor, DependencyObject node)
    {
        while (node is not null)
        {
            if (ReferenceEquals(node, ancestor))
            {
                return true;
            }

            // Sources that are not Visuals have no visual parent, so the walk climbs the logical
            // tree for them instead.
            node = node is Visual
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return false;
    }

    private void HookSpin(RepeatButton button)
    {
        // Entering a button with the left button still held shows the pressed fill straight away.
        button.MouseEnter += (_, _) => SetSpinFill(button, hover: true, pressed: Mouse.LeftButton == MouseButtonState.Pressed);
        button.MouseLeave += (_, _) => SetSpinFill(button, hover: false, pressed: false);
        button.PreviewMouseLeftButtonDown += (_, _) => SetSpinFill(button, hover: true, pressed: true);
        button.PreviewMouseLeftButtonUp += (_, _) => SetSpinFill(button, hover: button.IsMouseOver, pressed: false);
    }

    private void SetSpinFill(RepeatButton button, bool hover, bool pressed)
    {
        // A disabled control, or a button neither hovered nor pressed, gets a transparent fill.
        if (!IsEnabled || (!hover && !pressed))
        {
            button.Background = Brushes.Transparent;
            return;
        }

        button.Background = pressed ? _pressedBrush : _hoverBrush;
    }

    private static (RepeatButton Button, Path Glyph) CreateSpinButton(bool up)
    {
        Path glyph = CreateChevron(up);

        // The buttons take no focus, so clicks leave the caret in the text box. Repeating starts
        // after 400 ms and continues every 60 ms.
        var button = new RepeatButton
        {
            Template = SpinTemplate, // parsed once for both buttons — see below
            Content = glyph,
            Focusable = false,
            IsTabStop = false,
            FocusVisualStyle = null,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Delay = 400,
            Interval = 60,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, up ? "Increase" : "Decrease");

        return (button, glyph);
    }

    private static Path CreateChevron(bool up)
    {
        // A filled triangle on points spanning 0.5 to 6.5 across and 0.6 to 4.2 down. Stretch.Fill
        // scales it to the 7 by 5 glyph size. The geometry is frozen because it never changes.
        var figure = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (StreamGeometryContext context = figure.Open())
        {
            if (up)
            {
                context.BeginFigure(new Point(0.5, 4.2), isFilled: true, isClosed: true);
                context.LineTo(new Point(3.5, 0.6), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(6.5, 4.2), isStroked: true, isSmoothJoin: false);
            }
            else
            {
                context.BeginFigure(new Point(0.5, 0.6), isFilled: true, isClosed: true);
                context.LineTo(new Point(3.5, 4.2), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(6.5, 0.6), isStroked: true, isSmoothJoin: false);
            }
        }

        figure.Freeze();

        var glyph = new Path
        {
            Data = figure,
            Width = 7,
            Height = 5,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };

        return glyph;
    }

    // One parsed template shared by both buttons and every instance.
    private static readonly ControlTemplate SpinTemplate = CreateSpinTemplate();

    /// <summary>
    /// The template draws only a Border bound to the button's Background, so the fills from
    /// SetSpinFill are the only hover and pressed feedback.
    /// </summary>
    private static ControlTemplate CreateSpinTemplate() => (ControlTemplate)XamlReader.Parse(
        """
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                         TargetType="{x:Type RepeatButton}">
          <Border Background="{TemplateBinding Background}" SnapsToDevicePixels="True">
            <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" Focusable="False"/>
          </Border>
        </ControlTemplate>
        """);

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Writes made by ApplyFromInput itself are ignored; outside writes are normalized, with
        // the old value as previous.
        if (d is not DoubleEditor control || control._syncDepth > 0)
        {
            return;
        }

        control.ApplyFromInput((double)e.NewValue, (double)e.OldValue);
    }

    private static void OnIntValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DoubleEditor control || control._syncDepth > 0)
        {
            return;
        }

        // The integer becomes the candidate value, and the event reports the change in the double:
        // with Value 2.75, setting IntValue to 4 calls ApplyFromInput(4.0, 2.75).
        control.ApplyFromInput((int)e.NewValue, control.Value);
    }

    private static void OnDecimalPlacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DoubleEditor control)
        {
            return;
        }

        // An out-of-range count is replaced by the clamped one. That write re-enters this callback
        // with a valid count, which does the re-normalization, so this call returns.
        int clamped = DoubleEdit.ClampPlaces((int)e.NewValue);
        if (clamped != (int)e.NewValue)
        {
            control.DecimalPlaces = clamped;
            return;
        }

        if (control._syncDepth > 0 || !control._ready)
        {
            return;
        }

        // previous equals the current Value, so an event is raised only if normalization to the
        // new count changes the value.
        control.ApplyFromInput(control.Value, control.Value);
    }

    private static void OnConstraintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The pattern requires a ready control that is not inside a sync.
        if (d is not DoubleEditor { _syncDepth: 0, _ready: true } control)
        {
            return;
        }

        control.ApplyFromInput(control.Value, control.Value);
    }

    private static void OnChromePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DoubleEditor { _ready: true } control)
        {
            control.ApplyChrome();
        }
    }

    /// <summary>
    /// double.Equals treats NaN as equal to NaN, unlike ==, so a NaN value does not count as a
    /// change on every pass.
    /// </summary>
    private static bool Same(double a, double b) => a.Equals(b);
}
