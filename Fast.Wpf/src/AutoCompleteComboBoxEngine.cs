using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Fast.Wpf;

/// <summary>
/// An editable <see cref="ComboBox"/> that filters its items to the text typed into it.
/// </summary>
internal sealed class AutoCompleteComboBoxEngine : System.Windows.Controls.ComboBox
{
    /// <summary>
    /// Owns the typed-versus-full-list state; every filter build reads it through BuildItemsFilter.
    /// </summary>
    private readonly AutoCompleteFilterSession _session = new();

    private AutoCompleteComboBoxSetting _setting = new WildcardAutoCompleteComboBoxSetting();
    private DispatcherTimer? _debounce;

    /// <summary>
    /// The filter of the bound collection view, composed with the typed filter; <c>null</c> when the
    /// view has none.
    /// </summary>
    private Predicate<object>? _defaultItemsFilter;

    /// <summary>
    /// Set by key, text-input, paste and command previews just before the text changes, so only
    /// user edits reach the filter; programmatic text writes leave it false.
    /// </summary>
    private bool _characterEdit;
    private bool _hasEditedQuery;
    private string _editedQuery = "";
    /// <summary>
    /// Coalesces zero-delay flushes: many text changes before the dispatcher runs queue a single
    /// FlushEditedQuery.
    /// </summary>
    private bool _sendFlushQueued;
    /// <summary>
    /// Guards against re-entry: text changes raised by the engine's own writes to Text,
    /// SelectedItem or the filter must not be taken as user edits.
    /// </summary>
    private bool _applyingFilter;

    /// <summary>
    /// An arrow key moved the highlight in the dropdown. <see cref="TryCommitEnterSelection"/> reads it to
    /// recover the highlighted row when no item container reports a highlight.
    /// </summary>
    private bool _arrowHighlighted;

    /// <summary>
    /// The dropdown is being opened by the engine's own filter write (<c>ApplyTypedFilter</c>), not by a user
    /// gesture. <see cref="OnDropDownOpened"/> must not reset the typed query to the full list in that case.
    /// </summary>
    private bool _openingFromFilter;

    /// <summary>Initializes a new <see cref="AutoCompleteComboBoxEngine"/>.</summary>
    public AutoCompleteComboBoxEngine()
    {
        IsEditable = true;
        StaysOpenOnEdit = true;
        // Stop base ComboBox from running its own text search.
        IsTextSearchEnabled = false;

        // Added through AddHandler because the editable TextBox lives in the template; its
        // TextChanged bubbles up to the combo.
        AddHandler(System.Windows.Controls.TextBox.TextChangedEvent, new TextChangedEventHandler(OnEditableTextChanged));

        // handledEventsToo is needed because the base ComboBox and its TextBox mark many keys
        // handled before these handlers would run.
        AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), handledEventsToo: true);
        AddHandler(PreviewKeyUpEvent, new KeyEventHandler(OnPreviewKeyUp), handledEventsToo: true);
        AddHandler(TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewTextInput), handledEventsToo: true);

        DataObject.AddPastingHandler(this, OnClipboardEdit);
        CommandManager.AddPreviewExecutedHandler(this, OnPreviewExecuted);

        // A timer left running after unload would tick against a detached control, so the debounce
        // is dropped here.
        Unloaded += (_, _) => StopDebounce();
    }

    /// <summary>Gets or sets the autocompletion behavior. Defaults to the wildcard/prefix setting.</summary>
    public AutoCompleteComboBoxSetting Setting
    {
        get => _setting;
        // Null is refused so Setting.Delay and Setting.MaxSuggestionCount can be read without
        // checks.
        set => _setting = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <inheritdoc />
    protected override void OnItemsSourceChanged(System.Collections.IEnumerable? oldValue, System.Collections.IEnumerable? newValue)
    {
        base.OnItemsSourceChanged(oldValue, newValue);
        // Only a source that is itself an ICollectionView has its existing filter kept; it is
        // captured before the engine replaces Items.Filter so it can be composed later.
        _defaultItemsFilter = newValue is ICollectionView view ? view.Filter : null;
        // A new source invalidates any typed query; pending edits and timers for the old items are
        // dropped too.
        _session.Reset();
        _hasEditedQuery = false;
        _characterEdit = false;
        StopDebounce();
    }

    /// <summary>
    /// Drops any pending edit and, when the user opened the dropdown, shows the full list.
    /// </summary>
    protected override void OnDropDownOpened(EventArgs e)
    {
        // An edit still waiting to flush would otherwise refilter the list the user just opened.
        StopDebounce();
        _hasEditedQuery = false;
        _characterEdit = false;
        _arrowHighlighted = false;
        // Only a user-gesture dropdown open resets the typed query to the full list.
        // ApplyTypedFilter's own open must skip this so the typed filter stays in place.
        if (!_openingFromFilter) ShowAllItems();
        base.OnDropDownOpened(e);
        // Opening can leave the whole box text selected; collapsing it keeps the next keystroke
        // from replacing the text.
        CollapseSelectionToCaret();
    }

    /// <summary>Tracks arrow-key highlighting and commits the highlighted dropdown row on Enter.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt+Down is
        // seen as Down.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var action = AutoCompleteFilterInteraction.ClassifyKey(key, modifiers);
        // A closed dropdown opened by Up or Down shows the full list, and the arrow marks a list
        // choice for the free-text guard.
        if (AutoCompleteFilterInteraction.ArrowKeyOpensFullList(IsDropDownOpen, key, modifiers))
        {
            IsDropDownOpen = true;
            _arrowHighlighted = true;
            AutoCompleteFreeTextGuard.NoteListChoice(this);
        }
        else if (action == AutoCompleteInteraction.ListNavigation && IsDropDownOpen)
        {
            _arrowHighlighted = true;
            AutoCompleteFreeTextGuard.NoteListChoice(this);
        }
        else if (action == AutoCompleteInteraction.CharacterEdit)
        {
            _arrowHighlighted = false;
        }
        // Enter is checked after the highlight flags are updated and, when it commits, is handled
        // so the base ComboBox does not act on it again.
        if (key == Key.Enter && TryCommitEnterSelection())
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Enter chooses what is on screen: a dropdown narrowed to one row, or the row the highlight is on.
    /// </summary>
    internal bool TryCommitEnterSelection()
    {
        if (!IsDropDownOpen) return false;
        // Items.Count is the filtered view's count, so a filter that leaves one row lets Enter
        // commit it without any highlight.
        int? index = AutoCompleteEnterCommit.IndexToCommit(Items.Count, HighlightedVisibleIndex());
        if (index is not int i) return false;
        var item = Items[i];
        if (item is null) return false;
        CommitItemToFace(item);
        return true;
    }

    /// <summary>
    /// The highlighted visible row's index, whether the highlight is WPF's own container state or the
    /// one the arrow keys left behind.
    /// </summary>
    private int? HighlightedVisibleIndex()
    {
        int count = Items.Count;
        for (int i = 0; i < count; i++)
        {
            // Only realized containers can report IsHighlighted; unrealized rows return null and
            // are skipped.
            if (ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem item && item.IsHighlighted) return i;
        }
        // Arrow path: fall back to the selected item.
        if (_arrowHighlighted && SelectedItem is not null)
        {
            int index = Items.IndexOf(SelectedItem);
            if (index >= 0) return index;
        }
        return null;
    }

    /// <summary>
    /// Chooses <paramref name="item"/> and shows its text, with the caret at the end and nothing selected,
    /// then closes the dropdown.
    /// </summary>
    private void CommitItemToFace(object item)
    {
        string text = GetItemText(item);
        AutoCompleteFreeTextGuard.NoteEnterCommit(this);
        StopDebounce();
        _hasEditedQuery = false;
        _characterEdit = false;
        _arrowHighlighted = false;
        // Setting SelectedItem and Text raises TextChanged; the flag keeps those changes from
        // being recorded as a typed query.
        _applyingFilter = true;
        try
        {
            SelectedItem = item;
            Text = text;
            var box = AutoCompleteCaretGuard.FindEditableTextBox(this);
            if (box is not null)
            {
                // Text on the combo and the template TextBox may differ at this moment, so the box
                // is written directly before the caret is placed.
                if (box.Text != text) box.Text = text;
                box.Select(text.Length, 0);
            }
            IsDropDownOpen = false;
        }
        finally
        {
            _applyingFilter = false;
        }
    }

    /// <summary>
    /// Records whether the key is a character edit, so that the following text change applies the typed
    /// filter. Ctrl+Space opens the dropdown without treating the key as an edit.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var interaction = AutoCompleteFilterInteraction.ClassifyKey(key, modifiers);
        if (interaction == AutoCompleteInteraction.DropDownOpen && key == Key.Space && (modifiers & ModifierKeys.Control) != 0)
        {
            // Ctrl+Space opens the dropdown over the whole list instead of typing a space.
            e.Handled = true;
            _characterEdit = false;
            IsDropDownOpen = true;
            return;
        }
        // Every other key clears the flag, so a navigation key cannot leave a stale edit marker
        // for the next text change.
        _characterEdit = AutoCompleteFilterInteraction.Decide(interaction) == AutoCompleteFilterDecision.ApplyTypedFilter;
    }

    /// <summary>A released key ends the character edit it may have started.</summary>
    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Text produced after the key is up, such as by a programmatic write, is then not treated
        // as typing.
        _characterEdit = false;
    }

    /// <summary>
    /// Flags the pending edit as character-producing so <see cref="OnEditableTextChanged"/> applies the
    /// typed filter.
    /// </summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Covers IME and dead-key input whose key-down alone does not classify as a character
        // edit.
        if (AutoCompleteFilterInteraction.IsCharacterTextInput(e.Text)) _characterEdit = true;
    }

    /// <summary>A paste replaces text the user never typed one key at a time.</summary>
    private void OnClipboardEdit(object sender, DataObjectPastingEventArgs e) => _characterEdit = true;

    private void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // These commands change text without a printable key, for example from a context menu, so
        // they count as edits.
        if (e.Command == ApplicationCommands.Paste ||
            e.Command == ApplicationCommands.Cut ||
            e.Command == ApplicationCommands.Delete ||
            e.Command == ApplicationCommands.Undo ||
            e.Command == ApplicationCommands.Redo)
        {
            _characterEdit = true;
        }
    }

    /// <summary>Records the edited text after a character edit and schedules the filter update.</summary>
    private void OnEditableTextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores the engine's own writes and any text change not preceded by a classified edit.
        if (_applyingFilter || !_characterEdit) return;

        // Only the latest text is kept; earlier keystrokes in a burst are overwritten before the
        // flush.
        _editedQuery = FaceText();
        _hasEditedQuery = true;
        ScheduleFlush();
    }

    /// <summary>
    /// Schedules the flush of the latest edit: after the setting's delay, or at once at
    /// <see cref="DispatcherPriority.Send"/> priority when the delay is zero.
    /// </summary>
    private void ScheduleFlush()
    {
        var delay = Setting.Delay;
        if (delay > TimeSpan.Zero)
        {
            // Each edit restarts the timer from scratch, so the filter runs only after a quiet
            // period of the full delay.
            StopDebounce();
            _debounce = new DispatcherTimer { Interval = delay };
            _debounce.Tick += OnDebounceTick;
            _debounce.Start();
            return;
        }

        if (_sendFlushQueued) return;
        _sendFlushQueued = true;
        // Send is the highest dispatcher priority, so the flush runs before rendering and input
        // queued behind it.
        Dispatcher.BeginInvoke(new Action(FlushEditedQuery), DispatcherPriority.Send);
    }

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        // The timer is single-shot in effect: it is stopped and discarded before the flush can
        // schedule another.
        StopDebounce();
        FlushEditedQuery();
    }

    private void StopDebounce()
    {
        if (_debounce is null) return;
        _debounce.Stop();
        _debounce.Tick -= OnDebounceTick;
        _debounce = null;
    }

    /// <summary>
    /// Turns the edit that accumulated across the debounce delay into one <see cref="ApplyTypedFilter"/>,
    /// so a burst of keystrokes is one filter pass.
    /// </summary>
    private void FlushEditedQuery()
    {
        // Cleared first so an edit made during the flush can queue a new one.
        _sendFlushQueued = false;
        if (!_hasEditedQuery) return;
        var query = _editedQuery;
        // The pending state is consumed before applying, so a re-entrant flush finds nothing to
        // do.
        _hasEditedQuery = false;
        _characterEdit = false;
        ApplyTypedFilter(query);
    }

    /// <summary>
    /// Applies a typed filter for <paramref name="query"/>, clears the selection, and opens the dropdown
    /// when the matches fit the setting's suggestion limit. An empty query closes an open dropdown.
    /// </summary>
    private void ApplyTypedFilter(string query)
    {
        // The same typed query is already applied.
        if (_session.UsesTypedFilter && _session.Query == query) return;

        // False when the box no longer shows the query, such as after a later programmatic write;
        // then the dropdown is neither opened nor closed here.
        var boxShowsQuery = FaceText() == query;
        _applyingFilter = true;
        try
        {
            // An empty query is recorded too; UsesTypedFilter is then false and the filter falls
            // back to the view's own.
            _session.Note(AutoCompleteInteraction.CharacterEdit, query);
            var filter = BuildItemsFilter();
            // Clear the selection before the dropdown is shown, keeping the box text and caret as they are.
            using (new TextBoxState(this))
            {
                // Clearing the selection makes ComboBox rewrite the box text; TextBoxState
                // restores text and selection on dispose.
                if (SelectedItem is not null) SelectedItem = null;

                // Nothing left to complete: close the dropdown already on screen.
                if (query.Length == 0 && boxShowsQuery && IsDropDownOpen)
                {
                    // Backspacing to empty closes the list rather than leaving it open on every
                    // item.
                    IsDropDownOpen = false;
                }

                // Filter write under one refresh.
                using (((CollectionView)Items).DeferRefresh())
                {
                    ((CollectionView)Items).Filter = filter;
                }
            }

            CollapseSelectionToCaret();

            // Open only for a nonempty query shown in the box of a focused, closed control, and only when
            // the number of matches is within the setting's limit.
            if (!boxShowsQuery || query.Length == 0 || IsDropDownOpen || !IsKeyboardFocusWithin)
            {
                return;
            }

            int maxSuggestionCount = Setting.MaxSuggestionCount;
            // Counting stops one past the limit, so a large source is not scanned fully. With a
            // limit of 5, a sixth match returns 6 and the list stays closed.
            int matchCount = CountMatching(filter, maxSuggestionCount);
            if (matchCount <= 0 || matchCount > maxSuggestionCount)
            {
                return;
            }

            // Without this flag OnDropDownOpened would call ShowAllItems and undo the filter just
            // applied.
            _openingFromFilter = true;
            try { IsDropDownOpen = true; }    // OnDropDownOpened sees _openingFromFilter and keeps the typed filter
            finally { _openingFromFilter = false; }
        }
        finally
        {
            _applyingFilter = false;
        }
    }

    private void ShowAllItems()
    {
        _applyingFilter = true;
        try
        {
            var face = FaceText();
            // The selection survives the reset only when the box still shows that item's text;
            // otherwise it is stale typing and is cleared.
            bool matchesCommittedSelection = SelectedItem is not null && GetItemText(SelectedItem) == face;
            _session.Note(AutoCompleteInteraction.DropDownOpen);
            InstallFilter(!matchesCommittedSelection);
        }
        finally
        {
            _applyingFilter = false;
        }
    }

    private Predicate<object>? InstallFilter(bool clearSelection)
    {
        Predicate<object>? filter = BuildItemsFilter();
        using (new TextBoxState(this))
        {
            if (clearSelection && SelectedItem is not null) SelectedItem = null;

            using (((CollectionView)Items).DeferRefresh())
            {
                ((CollectionView)Items).Filter = filter;
            }
        }

        CollapseSelectionToCaret();
        return filter;
    }

    // Compose the typed query predicate with the collection view's own filter (captured in
    // OnItemsSourceChanged); without a typed query only that filter applies.
    private Predicate<object>? BuildItemsFilter()
    {
        // With no typed filter the view's original filter, possibly null, is restored as is.
        if (!_session.UsesTypedFilter) return _defaultItemsFilter;

        Predicate<object> typedFilter = _session.CreatePredicate(Setting, GetItemText);
        Predicate<object>? baseline = _defaultItemsFilter;
        return baseline is null
            ? typedFilter
            : item => baseline(item) && typedFilter(item);
    }

    private string GetItemText(object? item) => ComboDropDownSizer.GetDisplayText(this, item);

    private string FaceText()
    {
        var box = AutoCompleteCaretGuard.FindEditableTextBox(this);
        // The template TextBox can be absent before the template is applied; Text is used then,
        // and null becomes empty.
        return box is not null ? box.Text ?? "" : Text ?? "";
    }

    /// <summary>
    /// How many items of the source a filter would leave visible. Stops counting once the count passes
    /// <paramref name="cutoff"/>.
    /// </summary>
    private int CountMatching(Predicate<object>? filter, int cutoff)
    {
        if (ItemsSource is null) return 0;
        int count = 0;
        foreach (var item in ItemsSource)
        {
            // Null items are not counted, matching TryCommitEnterSelection, which never commits a
            // null item.
            if (item is null) continue;
            if (filter is null || filter(item))
            {
                // Returns as soon as the count exceeds the cutoff; callers only need to know it is
                // over.
                if (++count > cutoff) return count;
            }
        }
        return count;
    }

    private void CollapseSelectionToCaret()
    {
        // An explicit user selection is left alone.
        if (AutoCompleteCaretGuard.IsUserSelectionPreserved(this)) return;
        var box = AutoCompleteCaretGuard.FindEditableTextBox(this);
        if (box is null) return;

        if (AutoCompleteCaretGuard.ShouldPreserveSelectAll(
                AutoCompleteCaretGuard.IsKeepCaretAtEnd(this),
                box.Text,
                box.SelectionStart,
                box.SelectionLength))
        {
            return;
        }

        // The caret goes to the end of the current selection, so typing continues after the
        // selected text instead of replacing it.
        var caret = box.SelectionStart + box.SelectionLength;
        box.Select(caret, 0);
    }

    /// <summary>
    /// Snapshot taken on construction and restored on Dispose, undoing text and selection changes
    /// made by SelectedItem writes in between.
    /// </summary>
    private readonly struct TextBoxState : IDisposable
    {
        private readonly System.Windows.Controls.TextBox? _textBox;
        private readonly int _selectionStart;
        private readonly int _selectionLength;
        private readonly string _text;

        public TextBoxState(System.Windows.Controls.ComboBox combo)
        {
            _textBox = AutoCompleteCaretGuard.FindEditableTextBox(combo);
            _selectionStart = _textBox?.SelectionStart ?? 0;
            _selectionLength = _textBox?.SelectionLength ?? 0;
            _text = _textBox?.Text ?? combo.Text ?? "";
        }

        public void Dispose()
        {
            if (_textBox is null) return;
            if (_textBox.Text != _text) _textBox.Text = _text;

            var length = _textBox.Text.Length;
            // The restored text may differ in length from the snapshot's selection, so both ends
            // are clamped. With text length 3, start 5 becomes 3 and length becomes 0.
            var start = Math.Clamp(_selectionStart, 0, length);
            var selectionLength = Math.Clamp(_selectionLength, 0, length - start);
            _textBox.Select(start, selectionLength);
        }
    }
}
