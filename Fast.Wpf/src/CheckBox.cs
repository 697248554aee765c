/*
 * A focusable checkbox control that wraps a LabeledBoolCheck and keeps its checked state in step
 * with a two-way-bindable IsChecked property. Changes to Caption or TextKey rerun the chrome pass,
 * which pushes text, checked state and palette into the inner check and rebinds the caption's
 * access key. The key is released again on unload. While enabled, Space, Enter and the access key
 * toggle the value.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Fast.Config;
namespace Fast.Wpf;

/// <summary>
/// A checkbox with a text caption or a caption object. The mark and
/// caption are one <see cref="LabeledBoolCheck"/>; this wrapper adds the
/// value.
/// </summary>
public sealed class CheckBox : ChromeControl
{
  public static readonly DependencyProperty CaptionProperty =
      DependencyProperty.Register(nameof(Caption), typeof(object), typeof(CheckBox),
          new PropertyMetadata(null, (d, _) =>
          {
            if (d is CheckBox c) c.ApplyChrome();
          }));

  public static readonly DependencyProperty TextKeyProperty =
      DependencyProperty.Register(nameof(TextKey), typeof(string), typeof(CheckBox),
          new PropertyMetadata(null, (d, _) =>
          {
            if (d is CheckBox c) c.ApplyChrome();
          }));

  public static readonly DependencyProperty IsCheckedProperty =
      DependencyProperty.Register(
          nameof(IsChecked),
          typeof(bool),
          typeof(CheckBox),
          new FrameworkPropertyMetadata(
              false,
              FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
              (d, e) =>
              {
                // The inequality test ends the round trip: the inner check's change handler writes
                // IsChecked back, and with equal values nothing is set again.
                if (d is CheckBox c
                    && c._check.IsChecked != (bool)e.NewValue)
                  c._check.IsChecked = (bool)e.NewValue;
              }));

  private readonly LabeledBoolCheck _check = new()
  {
    AllowUiZoom = false,
    Margin      = new Thickness(0),
  };

  private string? _accessKey;

  public CheckBox()
  {
    Focusable = true;
    // Toggles made on the inner check update IsChecked first, so bindings already hold the new
    // value when IsCheckedChanged subscribers run.
    _check.IsCheckedChanged += (_, _) =>
    {
      IsChecked = _check.IsChecked;
      IsCheckedChanged?.Invoke(this, EventArgs.Empty);
    };
    Content = _check;
    ApplyChrome();
    ApplyDisabledLook();
    Unloaded += (_, _) => CaptionMnemonic.Unbind(this, ref _accessKey);
  }

  public event EventHandler? IsCheckedChanged;

  public object? Caption
  {
    get => GetValue(CaptionProperty);
    set => SetValue(CaptionProperty, value);
  }

  public string? TextKey
  {
    get => (string?)GetValue(TextKeyProperty);
    set => SetValue(TextKeyProperty, value);
  }

  public bool IsChecked
  {
    get => (bool)GetValue(IsCheckedProperty);
    set => SetValue(IsCheckedProperty, value);
  }

  public CheckBox Attach(FastServices services)
  {
    base.Attach(services);
    return this;
  }

  protected override void OnApplyChrome()
  {
    // Caption wins over TextKey, and with neither set the text is empty; for example, a Caption of
    // 42 shows "42".
    string text = Caption?.ToString() ?? TextKey ?? "";

    _check.TextKey = TextKey;
    _check.Text = text;
    _check.IsChecked = IsChecked;
    _check.ApplyTheme(Palette);
    // _accessKey goes by ref so each rebind and the Unloaded handler work on the same stored key.
    CaptionMnemonic.Bind(this, _check.MnemonicCaption, ref _accessKey);
  }

  protected override void OnAccessKey(AccessKeyEventArgs e)
  {
    if (!IsEnabled)
      return;
    // A disabled control ignores its access key; otherwise the value flips and keyboard focus
    // moves here.
    IsChecked = !IsChecked;
    Focus();
  }

  protected override void ApplyDisabledLook()
      => DimWhenDisabled();

  protected override void OnKeyDown(KeyEventArgs e)
  {
    if (!IsEnabled)
    {
      // While disabled, Space and Enter fall through to the base handling, so they do not toggle.
      base.OnKeyDown(e);
      return;
    }
    switch (e.Key)
    {
      case Key.Space:
      case Key.Enter:
        IsChecked = !IsChecked;
        // Marking the key handled stops Space or Enter from also reaching other handlers.
        e.Handled = true;
        break;
      default:
        base.OnKeyDown(e);
        break;
    }
  }
}
