/*
 * A drop-down list that hosts a WPF ComboBox with a custom chrome template and passes items,
 * selection and its SelectionChanged event through to callers. The chrome pass colors the box, its
 * named template parts, its resources and its item containers from the palette, and sizes the box
 * from the palette font. DisplayMemberPath is kept here and not on the inner box. It drives both
 * the item highlight template and text search, and it is reapplied in the constructor, on every
 * set and in every chrome pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using Fast.Config;
namespace Fast.Wpf;

/// <summary>
/// A drop-down list over the palette's input chrome with a padded surface
/// so the control lines up with the other chrome controls.
/// </summary>
public sealed class ComboBox : ChromeControl
{
  private readonly System.Windows.Controls.ComboBox _inner;
  /// <summary>
  /// Null means no member path; the public getter turns it into "".
  /// </summary>
  private string? _displayMemberPath;

  public ComboBox()
  {
    _inner = new System.Windows.Controls.ComboBox
    {
      BorderThickness         = new Thickness(1),
      Padding                 = new Thickness(6, 2, 18, 2),
      VerticalContentAlignment   = VerticalAlignment.Center,
      HorizontalContentAlignment = HorizontalAlignment.Left,
      Template                = ChromeComboBox.Template(),
    };
    Focusable = true;
    ComboDropDownSizer.Attach(_inner);
    ApplyHighlightTemplate();
    // Raised again with this wrapper as sender and the inner event args unchanged.
    _inner.SelectionChanged += (_, e) => SelectionChanged?.Invoke(this, e);
    Content = _inner;
    ApplyChrome();
    ApplyDisabledLook();
  }

  public IEnumerable? ItemsSource
  {
    get => _inner.ItemsSource;
    set => _inner.ItemsSource = value;
  }

  public string DisplayMemberPath
  {
    get => _displayMemberPath ?? "";
    set
    {
      // Empty and null are both stored as null, so the template and text search see one "no path"
      // value.
      _displayMemberPath = string.IsNullOrEmpty(value) ? null : value;
      ApplyHighlightTemplate();
    }
  }

  public ItemCollection Items => _inner.Items;

  public object? SelectedItem
  {
    get => _inner.SelectedItem;
    set => _inner.SelectedItem = value;
  }

  public int SelectedIndex
  {
    get => _inner.SelectedIndex;
    set => _inner.SelectedIndex = value;
  }

  public event SelectionChangedEventHandler? SelectionChanged;

  public ComboBox Attach(FastServices services)
  {
    base.Attach(services);
    return this;
  }

  protected override void OnApplyChrome()
  {
    (var fill, var fore) = InputChrome.Brushes(Palette);
    var border = InputChrome.BorderBrush(Palette);
    var highlight = Palette.Brush("SelectionColor");
    var onHighlight = ChromeSystemColors.ContrastOf(Palette, "SelectionColor");
    var background = Palette.Brush("Background");
    var onBackground = ChromeSystemColors.ContrastOf(Palette, "Background");

    _inner.Background = fill;
    _inner.Foreground = fore;
    _inner.BorderBrush = border;
    _inner.FontSize = Palette.FontSize;
    // Height follows the font within 22 to 34: size 12 gives 22, size 8 gives 18 and is raised to
    // 22, and size 30 gives 40 and is cut to 34.
    _inner.MinHeight = Math.Clamp(Palette.FontSize + 10, 22, 34);
    // Install the chrome template before ApplyTemplate so the named
    // parts can be looked up.
    if (!ReferenceEquals(_inner.Template, ChromeComboBox.Template()))
      _inner.Template = ChromeComboBox.Template();
    // ApplyTemplate builds the template's visual tree now, so FindName below can find Face and
    // DropDownBorder.
    _inner.ApplyTemplate();
    // Body and drop-down surface share the same corner radius.
    var corners = ControlCornersView.Corners(3);
    // A missing or non-Border part fails the pattern match, and its corners stay as they are.
    if (_inner.Template?.FindName("Face", _inner) is Border face)
      face.CornerRadius = corners;
    if (_inner.Template?.FindName("DropDownBorder", _inner) is Border dropDown)
      dropDown.CornerRadius = corners;
    // The palette colors are written into the inner box's own resources, so they apply only within
    // this control.
    ChromeSystemColors.ApplyWindowChrome(
        _inner.Resources, background, onBackground, border, highlight,
        onHighlight);
    // Items take the surface and highlight colors of the palette.
    _inner.ItemContainerStyle = ChromeSystemColors.CreateComboBoxItemStyle(
        background, onBackground, highlight, onHighlight);
    // Runs on every chrome pass, so the item template keeps following the current member path.
    ApplyHighlightTemplate();
    ComboDropDownSizer.ApplyDropDownSurface(
        _inner, background, onBackground);
  }

  protected override void ApplyDisabledLook()
      => DimWhenDisabled();

  private void ApplyHighlightTemplate()
  {
    AutoCompleteHighlight.ApplyItemTemplate(_inner, _displayMemberPath);
    // Typed-text search matches on the same member path as the highlight template.
    TextSearch.SetTextPath(_inner, _displayMemberPath);
  }
}
