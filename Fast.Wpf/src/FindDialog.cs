/*
 * Shows a non-modal-style find window whose search state lives in an IFindDialogSession: the
 * session supplies history, the suggested query, option flags, language, palette and the owner
 * control. Each search goes through RunFind, which hands the query and options to the session's
 * ApplyFind, then reads the session's match index and count back for the status line. Text comes
 * from LanguageText with English fallbacks and is refreshed on load. The dialog closes itself when
 * the owner control unloads and then detaches that handler and returns focus to the owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>Find dialog driven by an <see cref="IFindDialogSession"/>.</summary>
public class FindDialog : Window
{
    /// <summary>
    /// Holds all search state; the dialog keeps only what the controls show and asks the session
    /// for match index, count and language each time it refreshes.
    /// </summary>
    private readonly IFindDialogSession _session;
    /// <summary>
    /// Private palette that ApplyThemeAndZoom fills from the session palette, so theme changes made
    /// here do not touch the session's copy.
    /// </summary>
    private readonly ThemePalette _palette = new();
    /// <summary>
    /// Access keys are recognised so that the prompt, whose Target is set to the query box in the
    /// constructor, can move focus to it.
    /// </summary>
    private readonly Label _prompt = new() { AllowUiZoom = false, RecognizeAccessKey = true };
    private readonly AutoCompleteComboBox _query = new() { AllowUiZoom = false };
    private readonly CheckBox _matchCase = new() { AllowUiZoom = false, Caption = "Match case", TextKey = "Dialog.MatchCase" };
    private readonly CheckBox _wholeWord = new() { AllowUiZoom = false, Caption = "Whole word", TextKey = "Dialog.WholeWord" };
    private readonly Label _status = new()
    {
        AllowUiZoom = false, IsMuted = true, RecognizeAccessKey = false, Margin = new Thickness(0, 10, 0, 0),
    };
    /// <summary>
    /// IsDefault makes Enter activate this button; Enter is also handled in OnPreviewKeyDown, which
    /// marks it handled there.
    /// </summary>
    private readonly Button _findNext = new()
    {
        AllowUiZoom = false, IsAccent = true, IsDefault = true, MinWidth = 152, Margin = new Thickness(0, 0, 8, 0),
    };
    private readonly Button _close = new() { AllowUiZoom = false, TextKey = "Dialog.Close", Content = "Close", MinWidth = 80 };
    private readonly TextBlock _findIcon = new()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        Text = "\uE721",
        FontSize = 18,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 10, 0),
    };

    /// <summary>
    /// Control order matters: the history list is assigned before the suggested text, the same
    /// order ReloadHistory keeps, so the list assignment cannot overwrite the query.
    /// </summary>
    public FindDialog(IFindDialogSession session)
    {
        _session = session;
        Width = 420;
        MinWidth = 360;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The owner is the window that contains the session's control; if it is in no window, the
        // dialog has no owner and CenterOwner has nothing to centre on.
        if (Window.GetWindow(session.Owner) is { } top)
        {
            Owner = top;
        }

        _query.ItemsSource = session.LoadHistory();
        _query.Text = session.SuggestQuery();
        _matchCase.IsChecked = session.MatchCase;
        _wholeWord.IsChecked = session.WholeWord;
        _prompt.TextKey = "Dialog.FindWhat";
        _prompt.Text = "Find what";
        _prompt.Target = _query;
        _prompt.VerticalAlignment = VerticalAlignment.Center;

        // Clicking runs a forward search; only Shift+F3 searches backwards.
        _findNext.Click += (_, _) => RunFind(reverse: false);
        _close.Click += (_, _) => Close();

        var options = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        _matchCase.Margin = new Thickness(0, 0, 16, 0);
        options.Children.Add(_matchCase);
        options.Children.Add(_wholeWord);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        actions.Children.Add(_findNext);
        actions.Children.Add(_close);

        var promptRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        promptRow.Children.Add(_findIcon);
        promptRow.Children.Add(_prompt);

        // Five auto-height rows: prompt, query, options, status, buttons; with
        // SizeToContent.Height the window height follows their total.
        var content = new Grid { Margin = new Thickness(16) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(promptRow, 0);
        Grid.SetRow(_query, 1);
        Grid.SetRow(options, 2);
        Grid.SetRow(_status, 3);
        Grid.SetRow(actions, 4);
        content.Children.Add(promptRow);
        content.Children.Add(_query);
        content.Children.Add(options);
        content.Children.Add(_status);
        content.Children.Add(actions);
        Content = content;

        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += OnLoaded;
        // This subscription is removed in OnClosed, so a closed dialog is not closed again when
        // the owner unloads later.
        session.Owner.Unloaded += OnOwnerUnloaded;

        // Theme runs first so that the texts set afterwards render with the palette font size and
        // brushes.
        ApplyThemeAndZoom(content);
        RefreshChromeText();
        RefreshStatus();
    }

    /// <summary>
    /// Never null: a null combo text becomes an empty string.
    /// </summary>
    public string QueryText => _query.Text ?? "";
    protected bool MatchCaseChecked => _matchCase.IsChecked;
    protected bool WholeWordChecked => _wholeWord.IsChecked;

    /// <summary>
    /// Focus is queued twice: once at Input priority and again at ContextIdle, after pending layout
    /// and input work, so the query is focused and selected even if that work moved focus in
    /// between.
    /// </summary>
    public void FocusQuery()
    {
        void FocusAndSelect()
        {
            _query.Focus();
            _query.SelectAll();
        }

        Dispatcher.BeginInvoke(FocusAndSelect, System.Windows.Threading.DispatcherPriority.Input);
        Dispatcher.BeginInvoke(FocusAndSelect, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Reads the session's current index and count, so call it after any ApplyFind to keep the line
    /// in step.
    /// </summary>
    public void RefreshStatus()
    {
        _status.Text = FindText.FormatStatus(_session.Language, _session.MatchIndex, _session.MatchCount);
    }

    /// <summary>
    /// The typed text is saved and put back, so swapping the history list leaves the user's query
    /// unchanged.
    /// </summary>
    public void ReloadHistory(System.Collections.Generic.IReadOnlyList<string> history)
    {
        var current = _query.Text;
        _query.ItemsSource = history;
        _query.Text = current;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Title = LanguageText.OrFallback(_session.Language, "Dialog.Find", "Find");
        RefreshChromeText();
        FocusQuery();
    }

    private void OnOwnerUnloaded(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each of the three handled keys is marked handled whether or not a search runs, so it goes no
    /// further down the route.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F3)
        {
            // A search only runs when FindText.ShouldOpenDialog returns false for the current
            // query.
            if (!FindText.ShouldOpenDialog(QueryText))
            {
                // Shift held with F3 searches backwards; F3 alone searches forwards.
                RunFind(((Keyboard.Modifiers & ModifierKeys.Shift) != 0));
            }

            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            if (!FindText.ShouldOpenDialog(QueryText))
            {
                RunFind(reverse: false);
            }

            e.Handled = true;
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Detach first so the owner's Unloaded event no longer reaches this closed window.
        _session.Owner.Unloaded -= OnOwnerUnloaded;
        base.OnClosed(e);
        // Focus goes back to the owner only while it is still loaded; if its unloading caused the
        // close, nothing is focused.
        if (_session.Owner.IsLoaded)
        {
            _session.Owner.Focus();
        }
    }

    private void RunFind(bool reverse)
    {
        // Whether a match is current (session index zero or more, for example 0 but not -1) is
        // passed to FindText.ShouldFindNext, and its result becomes the find-next flag for
        // ApplyFind.
        _session.ApplyFind(_query.Text, MatchCaseChecked, WholeWordChecked, FindText.ShouldFindNext(_session.MatchIndex >= 0), reverse);
        RefreshStatus();
        FocusQuery();
    }

    /// <summary>
    /// Rereads every localised caption with its English fallback, then the status line, so a
    /// language change shows after one call.
    /// </summary>
    private void RefreshChromeText()
    {
        Title = LanguageText.OrFallback(_session.Language, "Dialog.Find", "Find");
        _prompt.Text = LanguageText.OrFallback(_session.Language, "Dialog.FindWhat", "Find what");
        _findNext.Content = BuildFindNextContent(LanguageText.OrFallback(_session.Language, "Dialog.FindNext", "Find Next"));
        _close.Content = LanguageText.OrFallback(_session.Language, "Dialog.Close", "Close");
        RefreshStatus();
    }

    /// <summary>
    /// The F3 hint is docked right and added before the caption, so with LastChildFill the caption
    /// takes the remaining width to its left.
    /// </summary>
    private UIElement BuildFindNextContent(string caption)
    {
        // The hint uses the palette's header foreground colour at 70% opacity, so it looks fainter
        // than the caption.
        var faint = _palette.GridColorOf("HeaderForeground");
        var panel = new DockPanel { LastChildFill = true };
        var shortcut = new TextBlock
        {
            Text = "F3",
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            Foreground = _palette.BrushOf(faint),
            Opacity = 0.7,
        };
        DockPanel.SetDock(shortcut, Dock.Right);
        panel.Children.Add(shortcut);
        panel.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Theme and layout are copied only when the session has them; otherwise the private palette
    /// keeps its own values. Invalidate runs after those copies and before any brush or font size
    /// is read.
    /// </summary>
    private void ApplyThemeAndZoom(FrameworkElement content)
    {
        var theme = _session.Palette.Theme;
        if (theme is not null)
        {
            _palette.Theme = theme;
        }

        var layout = _session.Palette.Layout;
        if (layout is not null)
        {
            _palette.Layout = layout;
        }

        _palette.Invalidate();
        Background = _palette.Brush("Background");
        Foreground = _palette.Brush("Foreground");
        _findIcon.Foreground = _palette.Brush("SelectionColor");
        FontSize = _palette.FontSize;

        // The controls are created with AllowUiZoom false, and the snapped zoom is applied once
        // here as a layout transform on the whole grid, so the window size follows the scaled
        // content.
        var zoom = UiZoom.Snap(UiZoom.Current.Value);
        content.LayoutTransform = new System.Windows.Media.ScaleTransform(zoom, zoom);
    }
}
