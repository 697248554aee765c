/*
 * Keeps one SelectedColor in step across a preview panel, a named-color list, a color wheel, an
 * ARGB editor and an optional list of grid colors, with OK and Cancel below them. Each change from
 * a child is written to SelectedColor and then pushed into the other editors. The _suppressSync
 * flag drops the change events that those pushes raise back. Initialize sets the color, reloads
 * both lists and adds or removes the Grid tab. Accept and Cancel only raise events and leave
 * closing to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fast.ColorPicker;
using Fast.Grid.Editors;
using Fast.Wpf;

namespace Fast.Grid.ColorPicker;

/// <summary>
/// Combined color picker surface: a live preview panel plus Known / Wheel / ARGB
/// tabs and, when the grid supplies colors, a tab with the grid's own colors.
/// All tabs sync against the same <see cref="SelectedColor"/>.
/// </summary>
public sealed class ColorSelectionPanel : UserControl
{
    private readonly Border _footerBar;
    private readonly ButtonBar _buttons;
    private readonly ColorPreviewPanel _previewPanel;
    private readonly Wpf.TabControl _tabs;
    private readonly KnownColorListView _knownColorGrid;
    private readonly Fast.ColorPicker.ColorWheelControl _wheelControl;
    private readonly Fast.ColorPicker.ColorArgbEditor _argbEditor;
    private readonly KnownColorListView _gridColorGrid;
    private readonly Wpf.TabItem _standardTab;
    private readonly Wpf.TabItem _wheelTab;
    private readonly Wpf.TabItem _argbTab;
    private readonly Wpf.TabItem _gridTab;
    /// <summary>
    /// True only while the panel writes into its child editors. Change events raised in that window
    /// are ignored, which stops echo loops between the wheel, the ARGB editor and the preview.
    /// </summary>
    private bool _suppressSync;
    /// <summary>
    /// Snapshot of the grid colors from the last Initialize call, or null when none were passed.
    /// </summary>
    private IReadOnlyList<Color> _gridColors;

    public ColorSelectionPanel()
    {
        _previewPanel = new ColorPreviewPanel { Margin = new Thickness(8, 8, 8, 6) };
        _knownColorGrid = new KnownColorListView { Height = 260 };
        _gridColorGrid = new KnownColorListView { Height = 260 };
        _wheelControl = new Fast.ColorPicker.ColorWheelControl();
        _argbEditor = new Fast.ColorPicker.ColorArgbEditor();
        _standardTab = new Wpf.TabItem { Header = "Standard", HeaderKey = "Color.Tab.Standard", Content = WrapTabBody(_knownColorGrid) };
        _wheelTab = new Wpf.TabItem { Header = "Wheel", HeaderKey = "Color.Tab.Wheel", Content = WrapTabBody(_wheelControl) };
        _argbTab = new Wpf.TabItem { Header = "ARGB", HeaderKey = "Color.Tab.Argb", Content = WrapTabBody(_argbEditor) };
        // The grid tab joins the others only when Initialize is given grid colours.
        _gridTab = new Wpf.TabItem { Header = "Grid", HeaderKey = "Color.Tab.Grid", Content = WrapTabBody(_gridColorGrid) };
        // Only three tabs at first; Initialize adds the Grid tab when it has colors to show.
        _tabs = new Wpf.TabControl { Items = { _standardTab, _wheelTab, _argbTab } };
        _buttons = new ButtonBar();
        // OK is flagged as accent and default. Both buttons call methods that only raise events.
        _buttons.Add("OK", Accept, "Dialog.OK", isAccent: true, isDefault: true);
        _buttons.Add("Cancel", CancelSelection, "Dialog.Cancel");
        _footerBar = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = _buttons };

        // The preview is docked at the top and the footer at the bottom. The tabs are added last,
        // so they take the remaining space in the fixed 300-wide layout.
        var root = new DockPanel { Width = 300 };
        DockPanel.SetDock(_previewPanel, Dock.Top);
        DockPanel.SetDock(_footerBar, Dock.Bottom);
        root.Children.Add(_previewPanel);
        root.Children.Add(_footerBar);
        root.Children.Add(_tabs);
        Content = root;
        WireEvents();
    }

    public Color SelectedColor { get; private set; }
    public string SelectedColorText => ColorFormatting.Format(SelectedColor);
    public event EventHandler Accepted;
    public event EventHandler Cancelled;

    public void Initialize(Color initialColor, IEnumerable<Color> gridColors = null)
    {
        // Copied once, so every later LoadColors call, including the reload on tab switch, sees
        // the same sequence.
        _gridColors = gridColors != null ? gridColors.ToList() : null;

        SelectedColor = initialColor;
        _knownColorGrid.LoadColors();
        // The grid list shows every named color too, with the grid colors inserted ahead of them.
        _gridColorGrid.LoadColors(_gridColors);

        // Null and empty both fall to the else branch and remove the tab.
        if (_gridColors is { Count: > 0 })
        {
            if (!_tabs.Items.Contains(_gridTab))
                _tabs.Items.Add(_gridTab);
        }
        else
        {
            // The selection moves to Standard before the tab is removed, so the control is never
            // left with a removed item selected.
            if (_tabs.SelectedItem == _gridTab)
                _tabs.SelectedItem = _standardTab;
            _tabs.Items.Remove(_gridTab);
        }

        // Pushes the new color into the preview, the wheel and the ARGB editor. The selection in
        // the two lists is left as it is.
        SyncAllFromSelectedColor();
    }

    public void ApplyTheme(ThemePalette palette)
    {
        Background = palette.Brush("Background");
        Foreground = palette.Brush("Foreground");
        PopupThemeStyling.ApplyToolbar(_footerBar, palette);
        _buttons.ApplyChrome();
        _tabs.ApplyChrome();
        _previewPanel.ApplyTheme(palette);
        _knownColorGrid.ApplyTheme(palette);
        _gridColorGrid.ApplyTheme(palette);
        _wheelControl.ApplyTheme(palette);
        _argbEditor.ApplyTheme(palette);
    }

    private static FrameworkElement WrapTabBody(UIElement content)
    {
        return new Border
        {
            Padding = new Thickness(6),
            Child = content
        };
    }

    private void WireEvents()
    {
        _previewPanel.HexCommitted += hexColor => SetSelectedColor(hexColor);
        _knownColorGrid.ColorSelected += color => SetSelectedColor(color);
        // A double-click or other accept in a list first commits the color and then raises
        // Accepted.
        _knownColorGrid.ColorAccepted += color => { SetSelectedColor(color); Accept(); };
        _gridColorGrid.ColorSelected += color => SetSelectedColor(color);
        _gridColorGrid.ColorAccepted += color => { SetSelectedColor(color); Accept(); };
        // The wheel and the ARGB editor are read through the Pull methods, which update the other
        // views but do not write back into the control that raised the change.
        _wheelControl.SelectedColorChanged += (_, _) => PullFromWheel();
        _wheelControl.ColorAccepted += (_, _) => { PullFromWheel(); Accept(); };
        _argbEditor.SelectedColorChanged += (_, _) => PullFromArgb();

        // The Grid list is reloaded from the snapshot each time its tab becomes selected.
        _tabs.SelectionChanged += (_, _) =>
        {
            if (_tabs.SelectedItem == _gridTab)
                _gridColorGrid.LoadColors(_gridColors);
        };
    }


    private void SetSelectedColor(Color color)
    {
        // Skipped during a sync, so an echo from the preview cannot overwrite the color being
        // pushed.
        if (_suppressSync) return;
        SelectedColor = color;
        SyncAllFromSelectedColor();
    }

    /// <summary>
    /// The finally block clears the flag even if a setter throws; otherwise every later change
    /// would be ignored.
    /// </summary>
    private void SyncAllFromSelectedColor()
    {
        _suppressSync = true;
        try
        {
            _previewPanel.SelectedColor = SelectedColor;
            _wheelControl.SelectedColor = SelectedColor;
            _argbEditor.SelectedColor = SelectedColor;
        }
        finally
        {
            _suppressSync = false;
        }
    }

    /// <summary>
    /// For example, dragging the wheel to red writes red into the preview and the ARGB editor. The
    /// ARGB editor's change event then returns early because the flag is set.
    /// </summary>
    private void PullFromWheel()
    {
        if (_suppressSync) return;
        SelectedColor = _wheelControl.SelectedColor;
        _suppressSync = true;
        try
        {
            _previewPanel.SelectedColor = SelectedColor;
            _argbEditor.SelectedColor = SelectedColor;
        }
        finally
        {
            _suppressSync = false;
        }
    }

    /// <summary>
    /// Mirrors PullFromWheel with the ARGB editor as the source: only the preview and the wheel are
    /// updated.
    /// </summary>
    private void PullFromArgb()
    {
        if (_suppressSync) return;
        SelectedColor = _argbEditor.SelectedColor;
        _suppressSync = true;
        try
        {
            _previewPanel.SelectedColor = SelectedColor;
            _wheelControl.SelectedColor = SelectedColor;
        }
        finally
        {
            _suppressSync = false;
        }
    }

    /// <summary>
    /// Raises the event only; the host reads SelectedColor and closes.
    /// </summary>
    private void Accept()
    {
        Accepted?.Invoke(this, EventArgs.Empty);
    }

    private void CancelSelection()
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }
}
