/*
 * Wraps an inner editable engine combo in a chrome host, delegating items, selection, text and
 * drop-down state to it and re-raising its selection and text-change events as this control's own.
 * The constructor attaches the caret guard, free-text guard, highlight item template and drop-down
 * sizer to the inner combo, then makes it the Content and applies the chrome. Palette brushes
 * reach the inner combo through the OnApplyChrome override. The template's editable text box is
 * restyled by ApplyEditableFace whenever the inner combo loads, opens its drop-down or gains
 * focus, and whenever that text box gains focus or changes visibility. Focus and SelectAll go
 * straight to that text box when the template provides one.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// Editable combo that offers autocomplete suggestions while preserving the user's current text.
/// Callers: attach services, bind ItemsSource or use Text/Items; autocomplete is built in.
/// </summary>
public sealed class AutoCompleteComboBox : ChromeControl {
    private readonly AutoCompleteComboBoxEngine _inner = new AutoCompleteComboBoxEngine {
        BorderThickness = new Thickness(1),
        Padding = new Thickness(6, 2, 18, 2),
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Template = ChromeComboBox.EditableTemplate()
    };

    private System.Windows.Controls.TextBox _hookedTextBox;
    private string _displayMemberPath;

    public AutoCompleteComboBox() {
        Focusable = true;
        // The setting gets a delegate rather than the current list, so it reads ItemsSource each
        // time it is used, and a later ItemsSource assignment is seen without replacing the
        // setting.
        _inner.Setting = new FormAutoCompleteComboBoxSetting(() => _inner.ItemsSource);
        // Suggestions are uncapped (see MaxSuggestionCount below), so a virtualizing panel keeps
        // long lists from creating a container for every item.
        _inner.ItemsPanel = CreateVirtualizingPanel();
        AutoCompleteCaretGuard.Attach(_inner);
        AutoCompleteFreeTextGuard.Attach(_inner);
        ApplyHighlightTemplate();
        ComboDropDownSizer.Attach(_inner);

        _inner.SelectionChanged += (_, e) => SelectionChanged?.Invoke(this, e);
        // Text changes are raised by the template's text box and bubble up to the inner combo.
        // Because handledEventsToo is not set here, a change that another handler marks as handled
        // does not reach TextChanged.
        _inner.AddHandler(
            System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler((_, _) => TextChanged?.Invoke(this, EventArgs.Empty)));
        // The editable text box comes from the template and may not exist before load, so the face
        // is reapplied at each point where it may have just appeared or been restyled.
        _inner.Loaded += (_, _) => ApplyEditableFace();
        _inner.DropDownOpened += (_, _) => ApplyEditableFace();
        _inner.GotKeyboardFocus += (_, _) => ApplyEditableFace();
        Content = _inner;
        ApplyChrome();
    }

    public IEnumerable ItemsSource {
        get => _inner.ItemsSource;
        set => _inner.ItemsSource = value;
    }

    public ItemCollection Items => _inner.Items;

    public object SelectedItem {
        get => _inner.SelectedItem;
        set => _inner.SelectedItem = value;
    }

    public int SelectedIndex {
        get => _inner.SelectedIndex;
        set => _inner.SelectedIndex = value;
    }

    public string Text {
        // Never returns null, and a null assignment is stored as "", so callers can compare or
        // measure Text without a null check.
        get => _inner.Text ?? "";
        set => _inner.Text = value ?? "";
    }

    /// <summary> Binding path for item templates and text lookup. </summary>
    public string DisplayMemberPath {
        get => _displayMemberPath;
        set {
            // An empty path becomes null, so the item template and TextSearch receive a single "no
            // path" value.
            _displayMemberPath = string.IsNullOrEmpty(value) ? null : value;
            ApplyHighlightTemplate();
        }
    }

    public bool IsDropDownOpen {
        get => _inner.IsDropDownOpen;
        set => _inner.IsDropDownOpen = value;
    }

    public event SelectionChangedEventHandler SelectionChanged;
    public event EventHandler TextChanged;

    public AutoCompleteComboBox Attach(FastServices services) {
        base.Attach(services);
        return this;
    }

    /// <summary>
    /// This hides the base Focus, so a call through a base-typed reference skips this routing. The
    /// template is applied first so the editable text box can be found.
    /// </summary>
    public new bool Focus() {
        _inner.ApplyTemplate();
        var editable = AutoCompleteCaretGuard.FindEditableTextBox(_inner);
        return editable != null ? editable.Focus() : _inner.Focus();
    }

    /// <summary> Selects the whole edit text and lets it stay selected until the next edit. </summary>
    public void SelectAll() {
        _inner.ApplyTemplate();
        // This clears KeepCaretAtEnd before selecting, so the guard's selection handler returns
        // early instead of collapsing the full selection to the end. Typed text or a non-neutral
        // key release sets the flag again. If the order were reversed, the SelectAll below could
        // be collapsed at once.
        AutoCompleteCaretGuard.AllowSelectAll(_inner);
        var editable = AutoCompleteCaretGuard.FindEditableTextBox(_inner);
        editable?.SelectAll();
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) {
        base.OnGotKeyboardFocus(e);
        ApplyEditableFace();
        // Only focus that lands on the host itself is redirected. Moving focus to the text box
        // raises this again with NewFocus set to the text box, and this check stops that second
        // pass from redirecting again.
        if (!ReferenceEquals(e.NewFocus, this)) return;
        // Route focus straight to the editable part.
        var editable = AutoCompleteCaretGuard.FindEditableTextBox(_inner);
        if (editable != null) editable.Focus();
        else _inner.Focus();
    }

    protected override void OnApplyChrome() {
        var (background, foreground) = InputChrome.Brushes(Palette);
        var selection = Palette.Brush("SelectionColor");
        var selectionText = ChromeSystemColors.ContrastOf(Palette, "SelectionColor");
        var border = InputChrome.BorderBrush(Palette);
        var dropBackground = Palette.Brush("Background");
        var dropForeground = ChromeSystemColors.ContrastOf(Palette, "Background");

        // The template is reassigned only when the current one is a different instance, so an
        // unchanged template is not re-applied.
        if (!ReferenceEquals(_inner.Template, ChromeComboBox.EditableTemplate()))
            _inner.Template = ChromeComboBox.EditableTemplate();
        Background = background;
        Foreground = foreground;
        _inner.Background = background;
        _inner.Foreground = foreground;
        _inner.BorderBrush = border;
        _inner.FontSize = Palette.FontSize;
        // Grow a touch with the font size so descenders fit without clipping.
        _inner.MinHeight = Math.Clamp(Palette.FontSize + 10, 22, 34);

        ChromeSystemColors.ApplyWindowChrome(_inner.Resources, dropBackground, dropForeground, border, selection, selectionText);

        _inner.ItemContainerStyle = ChromeSystemColors.CreateComboBoxItemStyle(
            dropBackground,
            dropForeground,
            selection,
            selectionText);

        ApplyHighlightTemplate();
        ComboDropDownSizer.ApplyDropDownSurface(_inner, dropBackground, dropForeground);
        ApplyEditableFace();
    }

    private void ApplyHighlightTemplate() {
        AutoCompleteHighlight.ApplyItemTemplate(_inner, _displayMemberPath);
        TextSearch.SetTextPath(_inner, _displayMemberPath);
    }

    private void ApplyEditableFace() {
        _inner.ApplyTemplate();
        var (background, foreground) = InputChrome.Brushes(Palette);
        var selection = Palette.Brush("SelectionColor");
        var selectionText = ChromeSystemColors.ContrastOf(Palette, "SelectionColor");
        var border = InputChrome.BorderBrush(Palette);

        Background = background;
        Foreground = foreground;
        _inner.Background = background;
        _inner.Foreground = foreground;
        _inner.BorderBrush = border;
        TextElement.SetForeground(_inner, foreground);

        var editable = AutoCompleteCaretGuard.FindEditableTextBox(_inner);
        if (editable == null) return;

        HookTextBox(editable);
        // A transparent text box lets the inner combo's background show through, and the zero
        // border avoids drawing a second frame inside the combo's own.
        editable.Background = Brushes.Transparent;
        editable.Foreground = foreground;
        TextElement.SetForeground(editable, foreground);
        editable.CaretBrush = foreground;
        editable.SelectionBrush = selection;
        editable.SelectionTextBrush = selectionText;
        editable.BorderThickness = new Thickness(0);
        editable.FontSize = Palette.FontSize;
        ChromeSystemColors.ApplyWindowChrome(editable.Resources, background, foreground, border, selection, selectionText);
    }

    private void HookTextBox(System.Windows.Controls.TextBox textBox) {
        // Returning early when the same text box is passed again keeps its handlers from being
        // added twice. A replaced text box is unhooked first, so it stops restyling this control.
        if (ReferenceEquals(_hookedTextBox, textBox)) return;
        if (_hookedTextBox != null) {
            _hookedTextBox.GotKeyboardFocus -= OnTextBoxNeedsFace;
            _hookedTextBox.IsVisibleChanged -= OnTextBoxNeedsFace;
        }
        _hookedTextBox = textBox;
        textBox.GotKeyboardFocus += OnTextBoxNeedsFace;
        textBox.IsVisibleChanged += OnTextBoxNeedsFace;
    }

    /// <summary>
    /// There are two overloads because GotKeyboardFocus passes routed-event args, while
    /// IsVisibleChanged passes DependencyPropertyChangedEventArgs.
    /// </summary>
    private void OnTextBoxNeedsFace(object sender, RoutedEventArgs e) => ApplyEditableFace();

    private void OnTextBoxNeedsFace(object sender, DependencyPropertyChangedEventArgs e) => ApplyEditableFace();

    private static ItemsPanelTemplate CreateVirtualizingPanel() {
        return new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
    }
}

internal sealed class FormAutoCompleteComboBoxSetting : WildcardAutoCompleteComboBoxSetting {
    public FormAutoCompleteComboBoxSetting(Func<IEnumerable> items) : base(items) { }

    public override TimeSpan Delay => TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// int.MaxValue places no practical limit on the number of suggestions offered.
    /// </summary>
    public override int MaxSuggestionCount => int.MaxValue;
}
