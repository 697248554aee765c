/*
 * A horizontal panel that shows a check glyph inside a halo border, a colour swatch and a caption,
 * and acts as one clickable, focusable check control. Theme brushes, language text and zoom come
 * through a ChromeProviderSupport that is handed ApplyChrome as its callback, so ApplyChrome is
 * the single place where palette, caption and scale are pushed into the children. An optional
 * identity colour is drawn as a halo, a swatch or a full background, depending on the global
 * IdentityColorDisplay mode. Mouse presses, Enter/Space and access keys all toggle the inner
 * glyph, and a second press on an already armed control raises SelfDoubleClick instead.
 */
using System;
using Fast.Config;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fast.Wpf
{
    public sealed class LabeledBoolCheck : StackPanel, IThemeableCheck, IFastAttachable<LabeledBoolCheck>
    {
        /// <summary>
        /// Default halo padding, restored whenever ApplyChrome runs with zoom allowed.
        /// </summary>
        const double DefaultHaloPad = 2.0;
        /// <summary>
        /// The three background paddings are used only in Background identity mode, so the filled
        /// area reaches past the glyph on the left and past the caption on the right.
        /// </summary>
        const double BackgroundPadRight = 10.0;
        const double BackgroundPadY = 2.0;
        const double BackgroundPadLeft = 4.0;

        readonly ChromeProviderSupport _hooks;
        readonly ThemePalette _palette = new();
        readonly ScaleTransform _zoomTransform = new(1.0, 1.0);
        /// <summary>
        /// Set by a first press and cleared when keyboard focus leaves. A double-click raises
        /// SelfDoubleClick only if an earlier press on this control armed it.
        /// </summary>
        bool _armedForSelfDoubleClick;
        double _haloPad = DefaultHaloPad;
        Color? _checkHaloColor;
        string _textFallback = "";
        string? _accessKey;
        /// <summary>
        /// Once a caller passes a foreground to ApplyTheme, ApplyChrome and RestoreThemeForeground
        /// use it instead of the palette's Foreground brush.
        /// </summary>
        Brush? _hostLabelForeground;

        public LabeledBoolCheck()
        {
            Orientation = Orientation.Horizontal;
            VerticalAlignment = VerticalAlignment.Center;
            Cursor = Cursors.Hand;
            Margin = new Thickness(4, 2, 12, 2);
            // A LayoutTransform rather than a RenderTransform, so measured size grows with zoom
            // and neighbours make room for it.
            LayoutTransform = _zoomTransform;
            // A transparent background, unlike a null one, makes the gaps between children
            // hit-testable, so clicks there still reach the panel.
            Background = Brushes.Transparent;

            Check = new BoolCheckElement
            {
                Width = 16,
                Height = 16,
                HAlign = HAlign.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Zoom = 1.0,
            };

            var halo = new Border
            {
                Child = Check,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0),
            };
            CheckHalo = halo;

            IdentitySwatch = new ColorSwatch();

            Label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
            };

            Children.Add(CheckHalo);
            Children.Add(IdentitySwatch);
            Children.Add(Label);

            // The panel takes focus instead of the glyph, so keyboard handling lives in OnKeyDown
            // here.
            Check.Focusable = false;
            Focusable = true;

            Check.IsCheckedChanged += (_, _) => IsCheckedChanged?.Invoke(this, EventArgs.Empty);
            // Passing true as the last argument still delivers presses that a child has already
            // marked handled.
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnPreviewClick), true);
            LostKeyboardFocus += (_, _) => _armedForSelfDoubleClick = false;

            _hooks = new ChromeProviderSupport(Dispatcher, ApplyChrome);
            Loaded += (_, _) =>
            {
                // Unsubscribing first keeps repeated Loaded events from stacking duplicate
                // handlers.
                IdentityColorDisplay.Current.Changed -= OnIdentityDisplayChanged;
                IdentityColorDisplay.Current.Changed += OnIdentityDisplayChanged;
                _hooks.Attach();
                ApplyChrome();
            };
            Unloaded += (_, _) =>
            {
                IdentityColorDisplay.Current.Changed -= OnIdentityDisplayChanged;
                // Releases the registered access key so an unloaded control no longer answers
                // mnemonics.
                CaptionMnemonic.Unbind(this, ref _accessKey);
                _hooks.Detach();
            };
            AccessKeyManager.AddAccessKeyPressedHandler(this, OnAccessKeyPressed);
            IsEnabledChanged += (_, _) => ApplyDisabledLook();
            ApplyDisabledLook();

            // If providers were already bound globally, styles apply at once. Otherwise Loaded
            // applies them.
            if (ChromeProviders.Themes is not null)
                ApplyChrome();
        }

        public BoolCheckElement Check { get; }
        public Border CheckHalo { get; }
        public ColorSwatch IdentitySwatch { get; }
        public TextBlock Label { get; }
        public Color? CheckHaloColor
        {
            get => _checkHaloColor;
            set
            {
                if (_checkHaloColor == value) return;
                _checkHaloColor = value;
                ApplyIdentityColor();
            }
        }

        public static readonly DependencyProperty AllowUiZoomProperty =
            DependencyProperty.Register(nameof(AllowUiZoom), typeof(bool), typeof(LabeledBoolCheck),
                new PropertyMetadata(true, (d, _) =>
                {
                    if (d is LabeledBoolCheck c)
                        c.ApplyChrome();
                }));

        public bool AllowUiZoom
        {
            get => (bool)GetValue(AllowUiZoomProperty);
            set => SetValue(AllowUiZoomProperty, value);
        }

        public static readonly DependencyProperty TextKeyProperty =
            DependencyProperty.Register(nameof(TextKey), typeof(string), typeof(LabeledBoolCheck),
                new PropertyMetadata(null, (d, _) =>
                {
                    if (d is LabeledBoolCheck c)
                        c.ApplyChrome();
                }));

        public string? TextKey
        {
            get => (string?)GetValue(TextKeyProperty);
            set => SetValue(TextKeyProperty, value);
        }

        public string Text
        {
            get => Label.Text;
            set
            {
                // A null value is stored as empty. The getter returns Label.Text, which holds the
                // translated, mnemonic-processed caption and not this raw fallback.
                _textFallback = value ?? "";
                RefreshCaption();
            }
        }

        /// <summary>
        /// The caption before mnemonic processing. The key is used when set, otherwise the
        /// fallback.
        /// </summary>
        internal string MnemonicCaption => Translate(TextKey, _textFallback);

        // ---- Check state passthrough ----

        public bool IsChecked
        {
            get => Check.IsChecked;
            set => Check.IsChecked = value;
        }
        public bool IsIndeterminate
        {
            get => Check.IsIndeterminate;
            set => Check.IsIndeterminate = value;
        }
        public bool IsRadio
        {
            get => Check.IsRadio;
            set => Check.IsRadio = value;
        }

        public event EventHandler? IsCheckedChanged;
        public event EventHandler? SelfDoubleClick;

        public LabeledBoolCheck Attach(FastServices services)
        {
            ArgumentNullException.ThrowIfNull(services);
            _hooks.Set(services);
            ApplyChrome();
            return this;
        }

        public void ApplyTheme(Brush foreground, Brush checkBorder) =>
            ApplyTheme(foreground, checkBorder, fontSize: null);

        public void ApplyTheme(ThemePalette palette,
                               Brush? foreground = null,
                               double? fontSize = null)
        {
            ArgumentNullException.ThrowIfNull(palette);

            // Runs the three-argument overload first, then overwrites the glyph colours from the
            // input background, so the glyph foreground ends up as that background's contrast
            // colour.
            var (background, _) = InputChrome.Brushes(palette);
            var check = palette.Brush("CheckBoxBorderColor");
            var fg = foreground ?? palette.Brush("Foreground");
            ApplyTheme(fg, check, fontSize ?? palette.FontSize);
            Check.CheckBackground = background;
            Check.CheckForeground = ChromeSystemColors.ContrastOf(background);
            Check.CheckBorderBrush = check;
            Check.InvalidateVisual();
        }

        public void ApplyTheme(Brush? foreground, Brush? checkBorder, double? fontSize)
        {
            if (foreground is not null)
            {
                _hostLabelForeground = foreground;
                Label.Foreground = foreground;
            }
            if (checkBorder is not null)
                Check.CheckBorderBrush = checkBorder;
            if (fontSize is { } size)
                Label.FontSize = size;

            // A known glyph background takes priority. Its contrast colour is used, and the label
            // foreground is used only when no background is set yet.
            if (Check.CheckBackground is { } bg)
                Check.CheckForeground = ChromeSystemColors.ContrastOf(bg);
            else if (foreground is not null)
                Check.CheckForeground = foreground;

            ApplyIdentityColor();
        }

        void ApplyChrome()
        {
            // Fills _palette from the bound theme provider before any palette brush is read below.
            _hooks.ApplyPalette(_palette);
            var themes = _hooks.Themes;
            var zoom = _hooks.Zoom;
            if (themes is not null)
            {
                var (background, _) = InputChrome.Brushes(_palette);
                var check = _palette.Brush("CheckBoxBorderColor");
                var fg = _hostLabelForeground ?? _palette.Brush("Foreground");
                // The palette font size is applied only when zoom is allowed. Otherwise the label
                // keeps its current size.
                if (_hostLabelForeground is null)
                    ApplyTheme(fg, check, AllowUiZoom ? _palette.FontSize : (double?)null);
                else if (AllowUiZoom)
                    Label.FontSize = _palette.FontSize;
                Check.CheckBackground = background;
                Check.CheckForeground = ChromeSystemColors.ContrastOf(background);
                Check.CheckBorderBrush = check;
                if (_hostLabelForeground is not null)
                    Label.Foreground = _hostLabelForeground;
            }

            RefreshCaption();

            // Without zoom the scale is 1.0, so the control renders at nominal size whatever the
            // global zoom is.
            var scale = AllowUiZoom ? UiZoom.Snap(zoom.Value) : 1.0;
            _zoomTransform.ScaleX = scale;
            _zoomTransform.ScaleY = scale;
            // With zoom allowed, the transform scales everything, so the glyph goes back to 16×16
            // and the halo pad to its default. This also discards any value from SetHaloPad.
            if (AllowUiZoom)
            {
                Check.Zoom = 1.0;
                Check.Width = 16;
                Check.Height = 16;
                _haloPad = DefaultHaloPad;
                CheckHalo.Margin = new Thickness(0, 0, 6, 0);
            }
            ApplyIdentityColor();
            Check.InvalidateVisual();
        }

        public void SetHaloPad(double pad)
        {
            // Negative pads clamp to zero, e.g. -3 becomes 0.
            _haloPad = Math.Max(0.0, pad);
            ApplyIdentityColor();
        }

        void OnIdentityDisplayChanged()
        {
            // Changed may be raised off the UI thread, so the update is posted to this control's
            // dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplyIdentityColor));
                return;
            }
            ApplyIdentityColor();
        }

        void ApplyIdentityColor()
        {
            // A null or fully transparent colour (alpha 0) counts as no identity colour and forces
            // mode None.
            Color? normalized = _checkHaloColor is { A: > 0 } color ? color : null;
            var mode = normalized is null ? CheckboxIdentityMode.None : IdentityColorDisplay.Current.CheckboxMode;
            // The halo gets the colour only in Halo mode. Passing null in other modes clears any
            // earlier halo.
            Fast.Wpf.CheckHalo.Apply(CheckHalo, mode == CheckboxIdentityMode.Halo ? normalized : null, _haloPad);

            IdentitySwatch.Swatch = mode == CheckboxIdentityMode.Swatch ? normalized : null;

            // Background mode fills the whole panel with a frozen brush and gives text and glyph a
            // contrasting foreground. Padding of 4 left, 2 top and bottom, and 10 right keeps the
            // content off the fill's edges.
            if (mode == CheckboxIdentityMode.Background && normalized is { } containerBack)
            {
                var containerBackBrush = new SolidColorBrush(containerBack);
                if (containerBackBrush.CanFreeze) containerBackBrush.Freeze();
                Background = containerBackBrush;

                var containerBackFg = ColorContrast.ForegroundBrush(containerBack);
                Label.Foreground = containerBackFg;
                Check.CheckForeground = containerBackFg;

                CheckHalo.Padding = new Thickness(BackgroundPadLeft, BackgroundPadY, 0, BackgroundPadY);
                Label.Padding = new Thickness(0, BackgroundPadY, BackgroundPadRight, BackgroundPadY);
            }
            else
            {
                // Every other mode removes the fill and padding and hands colours back to the
                // theme.
                Background = Brushes.Transparent;
                CheckHalo.Padding = new Thickness(0);
                Label.Padding = new Thickness(0);
                RestoreThemeForeground();
            }

            InvalidateMeasure();
            InvalidateArrange();
        }

        void RestoreThemeForeground()
        {
            // With no theme provider, the current colours are left as they are.
            if (_hooks.Themes is null) return;
            Label.Foreground = _hostLabelForeground ?? _palette.Brush("Foreground");
            var (bg, _) = InputChrome.Brushes(_palette);
            Check.CheckForeground = ChromeSystemColors.ContrastOf(bg);
            Check.CheckBackground = bg;
        }

        void RefreshCaption()
        {
            var caption = Translate(TextKey, _textFallback);
            CaptionMnemonic.Apply(Label, caption);

            // Inside a CheckBox or RadioButton, the host does the toggling and access-key
            // handling, so this panel stops being focusable and drops its own key.
            bool autoToggle = LogicalTreeHelper.GetParent(this) is CheckBox or RadioButton;
            Focusable = !autoToggle;
            if (autoToggle)
            {
                CaptionMnemonic.Unbind(this, ref _accessKey);
                return;
            }

            // This element is not a check control, so the host must provide the
            // mnemonic if one is appropriate. It resolves the key and activates
            // this whole control, while toggling only the check glyph.
            CaptionMnemonic.Bind(this, caption, ref _accessKey);
        }

        void OnAccessKeyPressed(object? sender, AccessKeyPressedEventArgs e)
        {
            if (!IsEnabled) return;
            // An access key toggles the glyph just like a click, and does nothing while disabled.
            Check.Toggle();
            e.Handled = true;
        }

        string Translate(string? key, string fallback)
        {
            // A null or empty key skips the language lookup and returns the fallback unchanged.
            if (string.IsNullOrEmpty(key)) return fallback;
            return LanguageText.OrFallback(_hooks.Languages, key, fallback);
        }

        void OnPreviewClick(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled) return;

            // The first press has already toggled and armed the control, so the second press of a
            // double-click raises SelfDoubleClick without toggling back.
            if (e.ClickCount >= 2 && _armedForSelfDoubleClick)
            {
                SelfDoubleClick?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }
            _armedForSelfDoubleClick = true;
            Check.Toggle();
            e.Handled = true;

            ScheduleFocusAfterPress();
        }

        void ScheduleFocusAfterPress()
        {
            // Nothing is scheduled if focus is already inside or the dispatcher is shutting down.
            if (IsKeyboardFocusWithin || Dispatcher.HasShutdownStarted) return;
            // Background priority lets the current press finish routing before focus moves.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FocusHost));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space toggle only while enabled. Other keys go to the base handler.
            if (IsEnabled && e.Key is Key.Enter or Key.Space)
            {
                Check.Toggle();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        void FocusHost()
        {
            if (IsKeyboardFocusWithin) return;
            // A focusable logical parent, such as a hosting check control, gets focus in place of
            // this panel.
            if (LogicalTreeHelper.GetParent(this) is UIElement { Focusable: true } parent)
                parent.Focus();
            else
                Focus();
        }

        void ApplyDisabledLook()
        {
            bool suppress = LogicalTreeHelper.GetParent(this) is CheckBox or RadioButton;
            // Dimmed to 0.45 only when disabled and not hosted in a CheckBox or RadioButton, which
            // apply their own disabled look.
            Opacity = !IsEnabled && !suppress ? 0.45 : 1.0;
            var cursor = IsEnabled ? Cursors.Hand : Cursors.Arrow;
            Cursor = cursor;
            CheckHalo.Cursor = cursor;
            Label.Cursor = cursor;
        }
    }
}
