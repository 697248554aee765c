using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Fast.Wpf;

public enum MenuEntryKind
{
    Item,
    Separator,
}

/// <summary>One menu command (or separator), with optional sub-entries; <see cref="PopupMenu"/> and <see cref="MenuBar"/> show it.</summary>
public sealed class MenuEntry
{
    public static MenuEntry Separator() => new() { Kind = MenuEntryKind.Separator };

    public MenuEntryKind Kind { get; init; } = MenuEntryKind.Item;

    /// <summary>The caption, and the fallback when <see cref="TextKey"/> has no translation.</summary>
    public string Text { get; set; } = "";

    public string? TextKey { get; set; }

    public bool IsBold { get; set; }

    /// <summary>An icon character of the Segoe Fluent Icons font.</summary>
    public string? Glyph { get; set; }

    public Color? GlyphColor { get; set; }

    /// <summary>The shortcut shown beside the caption, such as "Ctrl+C".</summary>
    public string? Shortcut { get; set; }

    /// <summary>Asked each time the menu opens; null means always enabled.</summary>
    public Func<bool>? EnabledWhen { get; set; }

    public bool IsEnabled => EnabledWhen?.Invoke() ?? true;

    public Action? Click { get; set; }

    public ObservableCollection<MenuEntry> Items { get; } = new();

    public string ResolveText(ILanguageProvider? languages) =>
        string.IsNullOrEmpty(TextKey) ? Text : LanguageText.OrFallback(languages, TextKey, Text);
}

/// <summary>
/// A palette-styled pop-up menu of <see cref="MenuEntry"/> items. Running an item closes the
/// menu and gives focus back to the element it was shown for before the item's action runs.
/// </summary>
public sealed class PopupMenu
{
    private ContextMenu? _menu;
    private FrameworkElement? _target;

    /// <summary>Whether the app's UI zoom scales the menu.</summary>
    public bool AllowUiZoom { get; set; } = true;

    public ObservableCollection<MenuEntry> Items { get; } = new();

    public bool IsOpen => _menu?.IsOpen == true;

    public event EventHandler? Closed;

    public static PopupMenu Build(Action<Builder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var menu = new PopupMenu();
        configure(new Builder(menu));
        return menu;
    }

    /// <summary>
    /// Opens the menu for <paramref name="target"/>: at <paramref name="position"/> (in the
    /// target's coordinates) when given, otherwise below the target.
    /// </summary>
    public void Show(FrameworkElement target, Point? position = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        Close();
        _target = target;

        var palette = new ThemePalette();
        ChromeProviders.ApplyTo(palette);
        var languages = ChromeProviders.Languages;
        var menu = new ContextMenu { PlacementTarget = target };
        if (position is { } at)
        {
            menu.Placement = PlacementMode.RelativePoint;
            menu.HorizontalOffset = at.X;
            menu.VerticalOffset = at.Y;
        }
        else
        {
            menu.Placement = PlacementMode.Bottom;
        }
        foreach (var entry in Items)
            menu.Items.Add(CreateItem(entry));

        MenuChrome.Apply(menu, palette, languages!);
        // The chrome binds each glyph to its item's foreground; a coloured glyph keeps its colour.
        RecolorGlyphs(menu.Items, Items);
        var zoom = ChromeProviders.ZoomFactor(AllowUiZoom);
        menu.LayoutTransform = new ScaleTransform(zoom, zoom);
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_menu, menu))
                _menu = null;
            Closed?.Invoke(this, EventArgs.Empty);
        };
        _menu = menu;
        menu.IsOpen = true;
    }

    public void Close()
    {
        if (_menu is { IsOpen: true } menu)
            menu.IsOpen = false;
    }

    private object CreateItem(MenuEntry entry)
    {
        if (entry.Kind == MenuEntryKind.Separator)
            return new Separator();
        var item = MenuChrome.CreateItem(entry.TextKey ?? "", entry.Text, glyph: entry.Glyph, gesture: entry.Shortcut);
        item.IsEnabled = entry.IsEnabled;
        if (entry.IsBold)
            item.FontWeight = FontWeights.SemiBold;
        foreach (var child in entry.Items)
            item.Items.Add(CreateItem(child));
        if (entry.Items.Count == 0)
            item.Click += (_, _) => Run(entry);
        return item;
    }

    private void Run(MenuEntry entry)
    {
        Close();
        _target?.Focus();
        entry.Click?.Invoke();
    }

    private static void RecolorGlyphs(ItemCollection items, IList<MenuEntry> entries)
    {
        for (int i = 0; i < items.Count && i < entries.Count; i++)
        {
            if (items[i] is not MenuItem item)
                continue;
            if (entries[i].GlyphColor is { } color && item.Icon is TextBlock glyph)
            {
                var brush = new SolidColorBrush(color);
                brush.Freeze();
                glyph.Foreground = brush;
            }
            RecolorGlyphs(item.Items, entries[i].Items);
        }
    }

    /// <summary>Adds entries to a <see cref="PopupMenu"/>.</summary>
    public sealed class Builder
    {
        private readonly PopupMenu _menu;

        public Builder(PopupMenu menu) => _menu = menu ?? throw new ArgumentNullException(nameof(menu));

        /// <summary>
        /// Adds a command. <paramref name="key"/> is the language key of its caption,
        /// <paramref name="icon"/> a glyph and <paramref name="shortcut"/> the shortcut shown.
        /// </summary>
        public MenuEntry Add(string text, Action action, string? key = null, string? icon = null, string? shortcut = null,
            Color? iconColor = null) =>
            Add(text, action, id: key, icon: icon, keyGesture: shortcut, iconColor: iconColor, isEnabled: null);

        /// <summary>
        /// Adds a command. <paramref name="id"/> is the language key of its caption and
        /// <paramref name="isEnabled"/>, when given, is asked each time the menu opens.
        /// </summary>
        public MenuEntry Add(string text, Action action, string? id = null, string? icon = null, string? keyGesture = null,
            Color? iconColor = null, Func<bool>? isEnabled = null)
        {
            ArgumentNullException.ThrowIfNull(action);
            var entry = new MenuEntry
            {
                Text = text,
                TextKey = id,
                Glyph = icon,
                GlyphColor = iconColor,
                Shortcut = keyGesture,
                EnabledWhen = isEnabled,
                Click = action,
            };
            _menu.Items.Add(entry);
            return entry;
        }

        public void AddSeparator() => _menu.Items.Add(MenuEntry.Separator());
    }
}

/// <summary>Turns markup menu items into <see cref="MenuEntry"/> items.</summary>
public static class MenuConverter
{
    /// <summary>
    /// The entry for a menu item whose header is text or which has a text key (see
    /// <see cref="MenuChrome.SetTextKey"/>); null for any other item. Clicking the entry raises
    /// the item's Click and runs its command.
    /// </summary>
    public static MenuEntry? FromMenuItem(MenuItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var text = item.Header as string;
        var key = MenuChrome.GetTextKey(item);
        if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(key))
            return null;

        var entry = new MenuEntry
        {
            Text = text ?? key!,
            TextKey = key,
            Glyph = item.Icon switch { string s => s, TextBlock t => t.Text, _ => null },
            Shortcut = string.IsNullOrEmpty(item.InputGestureText) ? null : item.InputGestureText,
            EnabledWhen = () => item.IsEnabled,
            Click = () =>
            {
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
                if (item.Command?.CanExecute(item.CommandParameter) == true)
                    item.Command.Execute(item.CommandParameter);
            },
        };
        foreach (var child in item.Items)
        {
            if (child is Separator)
                entry.Items.Add(MenuEntry.Separator());
            else if (child is MenuItem sub && FromMenuItem(sub) is { } subEntry)
                entry.Items.Add(subEntry);
        }
        return entry;
    }
}
