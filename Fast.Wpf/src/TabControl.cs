using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>
/// Tabs over a rounded body: a strip of headers on top and the selected <see cref="TabItem"/>'s
/// content below. The body's top stroke opens a gap under the selected header, so header and
/// body read as one outline.
/// </summary>
public sealed class TabControl : ChromeControl
{
    private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 0) };
    private readonly ContinuousRoundedBorder _body = new() { TopCornerRadius = 0 };
    private readonly ContentPresenter _content = new() { Margin = new Thickness(4) };
    private readonly Dictionary<TabItem, Border> _headers = new();
    private TabItem? _selected;

    public TabControl()
    {
        _body.Child = _content;
        var root = new DockPanel();
        DockPanel.SetDock(_strip, Dock.Top);
        root.Children.Add(_strip);
        root.Children.Add(_body);
        Content = root;
        Items.CollectionChanged += OnItemsChanged;
        // The gap follows the selected header wherever layout puts it.
        _strip.LayoutUpdated += (_, _) => UpdateGap();
        ApplyChrome();
    }

    /// <summary>The tabs, in strip order.</summary>
    public ObservableCollection<TabItem> Items { get; } = new();

    /// <summary>The selected tab; the first added tab is selected until another is chosen.</summary>
    public object? SelectedItem
    {
        get => _selected;
        // Any value that is not a TabItem becomes null here, which clears the selection.
        set => Select(value as TabItem);
    }

    public event EventHandler? SelectionChanged;

    protected override void OnApplyChrome()
    {
        var corners = ChromeCornersView.Current;
        _body.Background = Palette.Brush("Background");
        _body.BorderBrush = Palette.Brush("BorderColor");
        _body.CornerRadius = corners.TabRadius;
        foreach (var (item, header) in _headers)
        {
            // Headers are matched to the selection by identity, so two equal-looking tabs are
            // still styled apart.
            bool selected = ReferenceEquals(item, _selected);
            header.CornerRadius = corners.TabTopCorners;
            header.Background = selected ? Palette.Brush("Background") : Palette.Brush("HeaderBackground");
            header.BorderBrush = selected ? Palette.Brush("BorderColor") : Brushes.Transparent;
            if (header.Child is TextBlock text)
            {
                text.Text = HeaderText(item);
                text.FontSize = Palette.FontSize;
                text.Foreground = Palette.Brush(selected ? "Foreground" : "HeaderForeground");
            }
            else if (header.Child is ContentPresenter presenter)
            {
                presenter.Content = item.Header;
            }
        }
        UpdateGap();
    }

    private void Select(TabItem? item)
    {
        // A tab not in Items is ignored, so selection always points at a listed tab or at nothing.
        if (item is not null && !Items.Contains(item))
            return;
        // Reselecting the current tab does nothing, so SelectionChanged fires only on a real
        // change.
        if (ReferenceEquals(item, _selected))
            return;
        _selected = item;
        _content.Content = item?.Content;
        ApplyChrome();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Every change rebuilds the strip. Old handlers come off first so that removed tabs stop
        // calling back and kept tabs are not subscribed twice.
        foreach (var (item, _) in _headers)
        {
            item.HeaderChanged -= OnHeaderChanged;
            item.ContentChanged -= OnContentChanged;
        }
        _headers.Clear();
        _strip.Children.Clear();
        foreach (var item in Items)
        {
            item.HeaderChanged += OnHeaderChanged;
            item.ContentChanged += OnContentChanged;
            // The child type is fixed at build time: a null or string header gets a TextBlock,
            // anything else a ContentPresenter. A header change rebuilds the strip, so the choice
            // is made again.
            var header = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 0),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 2, 0),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true,
                Child = item.Header is null or string ? new TextBlock() : new ContentPresenter(),
            };
            // Marking the click handled keeps it from bubbling to parents once the tab is
            // selected.
            header.MouseLeftButtonDown += (_, args) => { Select(item); args.Handled = true; };
            _headers[item] = header;
            _strip.Children.Add(header);
        }

        // A removed selection moves to the first tab, and a first tab is selected when it arrives.
        if (_selected is null || !Items.Contains(_selected))
        {
            _selected = null;
            Select(Items.FirstOrDefault());
        }
        // The new headers need styling even when Select returned early and skipped ApplyChrome.
        ApplyChrome();
    }

    /// <summary>
    /// A header change is handled as a Reset, rebuilding every header.
    /// </summary>
    private void OnHeaderChanged(object? sender, EventArgs e) => OnItemsChanged(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

    private void OnContentChanged(object? sender, EventArgs e)
    {
        // Only the shown tab's content change is applied; other tabs pick up theirs when selected.
        if (ReferenceEquals(sender, _selected))
            _content.Content = _selected?.Content;
    }

    /// <summary>
    /// With a HeaderKey, the string header is the translation fallback, and the key itself when
    /// there is none.
    /// </summary>
    private string HeaderText(TabItem item) =>
        string.IsNullOrEmpty(item.HeaderKey)
            ? item.Header as string ?? ""
            : Translate(item.HeaderKey, item.Header as string ?? item.HeaderKey);

    /// <summary>Opens the body's top stroke under the selected header, inside its side strokes.</summary>
    private void UpdateGap()
    {
        // A missing or hidden header or body has no usable position, so the stroke is drawn whole.
        if (_selected is null || !_headers.TryGetValue(_selected, out var header) || !header.IsVisible || !_body.IsVisible)
        {
            _body.ClearGap();
            return;
        }
        // A header at X 20 with 1-wide strokes and width 80 opens a gap from 21, 78 wide, leaving
        // its side strokes joined to the body.
        double start = header.TranslatePoint(default, _body).X;
        double thickness = header.BorderThickness.Left;
        _body.SetTopGap(start + thickness, Math.Max(0, header.ActualWidth - 2 * thickness));
    }
}
