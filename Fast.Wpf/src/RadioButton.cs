using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// Themed single-choice radio — a <see cref="LabeledBoolCheck"/> drawn in its radio look, part of a
/// <see cref="GroupName"/>; checking one unchecks its siblings, Up/Down (and Left/Right) move within the group.
/// </summary>
public sealed class RadioButton : ChromeControl
{
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(object), typeof(RadioButton),
            new PropertyMetadata(null, (d, _) => ((RadioButton)d).ApplyChrome()));

    /// <summary>Resource key for auto-updating text — drives the inner <see cref="LabeledBoolCheck"/>'s <c>TextKey</c>.</summary>
    public static readonly DependencyProperty TextKeyProperty =
        DependencyProperty.Register(nameof(TextKey), typeof(string), typeof(RadioButton),
            new PropertyMetadata(null, (d, _) => ((RadioButton)d).ApplyChrome()));

    public static readonly DependencyProperty GroupNameProperty =
        DependencyProperty.Register(nameof(GroupName), typeof(string), typeof(RadioButton),
            new PropertyMetadata((PropertyChangedCallback?)null));

    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(RadioButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) =>
            {
                if (d is not RadioButton rb) return;
                var v = (bool)e.NewValue;
                // Compared first so the inner check raises no change event when it already holds
                // the value, which stops a loop with the handler in the constructor.
                if (rb._check.IsChecked != v) rb._check.IsChecked = v;
                // Only a true value clears siblings; setting false leaves the rest of the group
                // alone, so a group can end up with nothing checked.
                if (v) rb.UncheckGroupSiblings();
                rb.IsCheckedChanged?.Invoke(rb, EventArgs.Empty);
            }));

    public object? Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

    /// <summary>Resource key for auto-updating text — drives the inner <see cref="LabeledBoolCheck"/>'s <c>TextKey</c>.</summary>
    public string? TextKey { get => (string?)GetValue(TextKeyProperty); set => SetValue(TextKeyProperty, value); }
    public string? GroupName { get => (string?)GetValue(GroupNameProperty); set => SetValue(GroupNameProperty, value); }
    public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

    public event EventHandler? IsCheckedChanged;

    private bool _syncing;
    private string? _accessKey;
    private readonly LabeledBoolCheck _check = new() { AllowUiZoom = false, Margin = new Thickness(0), IsRadio = true };

    public RadioButton Attach(FastServices? services) { base.Attach(services); return this; }

    public RadioButton()
    {
        Focusable = true;
        _check.IsCheckedChanged += (_, _) =>
        {
            if (_syncing) return;
            // Unless syncing, a click on the inner check goes through the property so sibling
            // clearing and IsCheckedChanged run.
            IsChecked = _check.IsChecked;   // writes the DP; the callback then pushes back into _check
        };
        Content = _check;
        ApplyChrome();
        ApplyDisabledLook();
        // Releases the access key bound in OnApplyChrome when the control leaves the tree.
        Unloaded += (_, _) => CaptionMnemonic.Unbind(this, ref _accessKey);
    }

    protected override void OnApplyChrome()
    {
        _check.TextKey = TextKey;
        // Explicit fallback text when neither Caption nor TextKey is set.
        _check.Text = Caption?.ToString() ?? TextKey ?? "";
        // Suppresses the inner check's change handler while pushing the value down, so this sync
        // does not write IsChecked back and re-run the callback.
        _syncing = true;
        _check.IsChecked = IsChecked;
        _syncing = false;
        _check.IsRadio = true;                                  // force the radio look
        _check.ApplyTheme(Palette, null);
        CaptionMnemonic.Bind(this, _check.MnemonicCaption, ref _accessKey);
    }

    protected override void OnAccessKey(AccessKeyEventArgs e)
    {
        if (!IsEnabled) return;
        IsChecked = true;
        Focus();
    }

    protected override void ApplyDisabledLook() => DimWhenDisabled(0.45, null);

    /// <summary>
    /// Keyboard activation for a radio: Space/Enter set it checked (a radio only ever checks, it never
    /// toggles off), and the arrow keys move within its group — Down/Right forward, Up/Left backward.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A disabled radio leaves every key to the base handler and never checks itself.
        if (!IsEnabled) { base.OnKeyDown(e); return; }
        switch (e.Key)
        {
            case Key.Space or Key.Enter:
                IsChecked = true;       // always "on" — unlike CheckBox's toggle-off-when-already-on
                e.Handled = true;
                break;
            case Key.Up or Key.Left or Key.Down or Key.Right:
                if (MoveGroup(e.Key is Key.Down or Key.Right)) e.Handled = true;
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    /// <summary>Moves to and checks the next (forward) / the previous of the enabled siblings in this
    /// <see cref="GroupName"/> (wraps at both ends) and focuses it. Returns false when the group has fewer than
    /// two enabled members or this radio is not among them.</summary>
    private bool MoveGroup(bool forward)
    {
        // Disabled radios are skipped so arrow navigation never lands on one, but
        // UncheckGroupSiblings still clears them.
        var group = CollectGroup().Where(r => r.IsEnabled).ToList();
        if (group.Count < 2) return false;
        int i = group.IndexOf(this);
        // This radio may be missing from the list when it is outside the searched tree; the key is
        // then left unhandled.
        if (i < 0) return false;
        // Modular step: backward adds Count-1 instead of subtracting 1 so the index never goes
        // negative. With 4 enabled members, backward from 0 gives (0+3)%4 = 3 and forward from 3
        // gives (3+1)%4 = 0.
        var next = group[(i + (forward ? 1 : group.Count - 1)) % group.Count];
        next.IsChecked = true;
        next.Focus();
        return true;
    }

    private void UncheckGroupSiblings()
    {
        foreach (var r in CollectGroup())
            if (!ReferenceEquals(r, this) && r.IsChecked) r.IsChecked = false;
    }

    private List<RadioButton> CollectGroup()
    {
        var g = GroupName;
        var list = new List<RadioButton>();
        // Null or empty GroupName yields an empty list, so checking never clears anything and
        // arrow keys return false and fall through unhandled.
        if (string.IsNullOrEmpty(g)) return list;                    // ungrouped radio = single choice alone
        // Searches the whole window when there is one, so grouped radios in different panels still
        // see each other; with no window only this radio's own subtree is searched.
        var scope = Window.GetWindow(this) as DependencyObject ?? this;
        CollectGroup(scope, g, list);
        return list;
    }

    private static void CollectGroup(DependencyObject root, string group, List<RadioButton> list)
    {
        foreach (var rb in VisualTree.Descendants<RadioButton>(root))
            if (string.Equals(rb.GroupName, group, StringComparison.Ordinal)) list.Add(rb);
    }
}
