/*
 * Edits a comma-separated cell value through a text box paired with a popup of check boxes, one
 * check per distinct label. Begin builds the check list from the source list plus any tokens
 * already in the text, sorts it and then opens the popup. After that, the text and the checks
 * mirror each other through SyncChecksFromText and SyncTextFromChecks, and the shared _sync flag
 * stops each one from re-triggering the other. TryGetValue normalizes the text into a string or a
 * CsvText, and the factory offers this editor only for CsvText cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Fast.Grid;
using Fast.Model;
using Fast.Wpf;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace Fast.Grid.Editors
{
    public sealed class CsvCheckListEditor : ICellEditor
    {
        private readonly TextBox _box = new TextBox();
        private readonly Popup _popup;
        private readonly Border _popupChrome;
        private readonly Border _buttonBar;
        private readonly Button _allButton;
        private readonly Button _noneButton;
        private readonly StackPanel _list = new StackPanel();
        /// <summary>
        /// Holds the same check boxes as _list.Children, in the same order; each check's Tag is its
        /// label and is the key used to match text tokens.
        /// </summary>
        private readonly List<LabeledBoolCheck> _checks = new List<LabeledBoolCheck>();
        /// <summary>
        /// Set while one sync direction runs, so the TextChanged or IsCheckedChanged events that it
        /// causes return early instead of rewriting the other side.
        /// </summary>
        private bool _sync;
        /// <summary>
        /// Remembered from Begin so that TryGetValue can choose between returning a plain string
        /// and returning a CsvText.
        /// </summary>
        private Type? _targetType;

        public CsvCheckListEditor()
        {
            _allButton = new Button { Content = "Check all", MinWidth = 72, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
            _noneButton = new Button { Content = "Clear", MinWidth = 56, Padding = new Thickness(8, 2, 8, 2) };
            // Both buttons go through SetAll, which flips every check first and then writes the
            // text once.
            _allButton.Click += (_, _) => SetAll(true);
            _noneButton.Click += (_, _) => SetAll(false);
            _buttonBar = new Border
            {
                Padding = new Thickness(6, 5, 6, 5),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Children = { _allButton, _noneButton }
                }
            };

            DockPanel popupContent = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(_buttonBar, Dock.Bottom);
            popupContent.Children.Add(_buttonBar);
            popupContent.Children.Add(new ScrollViewer
            {
                Content = _list,
                MaxHeight = 240,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(6, 4, 6, 4)
            });

            _popupChrome = new Border
            {
                Child = popupContent,
                BorderThickness = new Thickness(1),
                CornerRadius = ControlCornersView.Corners(3),
                MinWidth = 180
            };
            _popup = new Popup
            {
                Child = _popupChrome,
                StaysOpen = true,
                AllowsTransparency = true,
                Placement = PlacementMode.Bottom,
                PlacementTarget = _box,
                VerticalOffset = 2
            };

            // Typing in the box updates the checks live; tokens that match no check stay in the
            // text as free text.
            _box.TextChanged += (_, _) => SyncChecksFromText();
        }

        public FrameworkElement Element => _box;

        public void Begin(CellEditContext ctx)
        {
            _targetType = ctx.TargetType;
            EditorStyling.MakeBorderless(_box, ctx);
            PopupThemeStyling.ApplyChrome(_popupChrome, ctx.Palette);
            _popupChrome.CornerRadius = ControlCornersView.Corners(3);
            PopupThemeStyling.ApplyToolbar(_buttonBar, ctx.Palette);
            PopupThemeStyling.ApplyButton(_allButton, ctx.Palette);
            PopupThemeStyling.ApplyButton(_noneButton, ctx.Palette);

            // Clearing here lets Begin run again on the same instance without stacking checks left
            // from an earlier cell.
            _list.Children.Clear();
            _checks.Clear();

            List<object> items = DistinctSourceItems(ctx.SourceList);
            // Text typed to start the edit wins over the cell's value; a CsvText value contributes
            // its Text, any other value its ToString, and null gives an empty string.
            string text = ctx.InitialText ?? (ctx.Value is CsvText csvText ? csvText.Text : ctx.Value?.ToString() ?? "");

            // Tokens already in the text but absent from the source list are added as extra items,
            // compared case-insensitively, so every existing entry gets a check. E.g. source [Red,
            // Blue] and text "blue, Green" give [Red, Blue, Green].
            foreach (string extra in ParseTokens(text))
                if (!items.Exists(s => string.Equals(DisplayOf(s), extra, StringComparison.CurrentCultureIgnoreCase)))
                    items.Add(extra);

            // Sorting by label, ignoring case, also fixes the order in which checked labels are
            // written back by SyncTextFromChecks.
            items.Sort((a, b) => string.Compare(DisplayOf(a), DisplayOf(b), StringComparison.CurrentCultureIgnoreCase));

            Brush fg = PopupThemeStyling.CellForeground(ctx);
            // A zero or negative zoom falls back to 1; at zoom 1.5 each check box is 24 by 24 with
            // a halo pad of 3.
            double zoom = ctx.Zoom > 0 ? ctx.Zoom : 1;
            foreach (object item in items)
            {
                string label = DisplayOf(item);
                if (label.Length == 0) continue;

                LabeledBoolCheck check = new LabeledBoolCheck
                {
                    Text = label,
                    AllowUiZoom = false,
                    Tag = label,
                    Margin = new Thickness(2 * zoom, 1 * zoom, 2 * zoom, 1 * zoom),
                };
                // Items that carry a color show it as the check's halo; all other items pass null
                // to CheckHalo.FromFast.
                check.CheckHaloColor = CheckHalo.FromFast(item is IColoredListItem colored ? colored.Background : null);
                check.ApplyTheme(ctx.Palette, fg, ctx.FontSize);
                check.Check.Zoom = zoom;
                check.Check.Width = 16 * zoom;
                check.Check.Height = 16 * zoom;
                check.SetHaloPad(2 * zoom);
                check.Label.FontFamily = ctx.Typeface.FontFamily;
                check.Label.FontWeight = ctx.Typeface.Weight;
                check.Label.FontStyle = ctx.Typeface.Style;
                check.IsCheckedChanged += (_, _) => SyncTextFromChecks();

                _checks.Add(check);
                _list.Children.Add(check);
            }

            _box.Text = text;
            // An edit started by typing puts the caret after the typed text; otherwise the whole
            // value is selected so that typing replaces it.
            if (ctx.InitialText != null)
                _box.CaretIndex = _box.Text.Length;
            else
                _box.SelectAll();

            // Assigning the same text as before raises no TextChanged, so the checks are synced
            // explicitly here.
            SyncChecksFromText();
            // Opening is queued at Loaded priority, so it happens after Begin returns rather than
            // during it. The cast gives BeginInvoke a concrete delegate type for the lambda, whose
            // assignment yields a bool.
            _box.Dispatcher.BeginInvoke((Func<bool>)(() => _popup.IsOpen = true), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones, so " a, ,b," gives [a, b];
        /// tokens keep their original case.
        /// </summary>
        private static List<string> ParseTokens(string text)
            => text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();

        /// <summary>
        /// Colored items show their DisplayText; other items show their ToString, and null gives an
        /// empty string.
        /// </summary>
        private static string DisplayOf(object item)
            => item is IColoredListItem colored ? colored.DisplayText : item?.ToString() ?? string.Empty;

        /// <summary>
        /// Keeps the first item for each display label, compared case-insensitively, and drops
        /// items whose label is empty; a null or empty source yields an empty list. E.g. ["Red",
        /// "red", ""] gives ["Red"].
        /// </summary>
        private static List<object> DistinctSourceItems(IReadOnlyList<object>? source)
        {
            List<object> result = new List<object>();
            HashSet<string> seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            if (source == null || source.Count == 0)
                return result;

            foreach (object item in source)
            {
                string label = DisplayOf(item);
                if (label.Length == 0 || !seen.Add(label))
                    continue;
                result.Add(item);
            }

            return result;
        }

        private void SyncChecksFromText()
        {
            if (_sync) return;
            _sync = true;
            try
            {
                // Each check is ticked exactly when its label appears among the text's tokens,
                // ignoring case; tokens that match no check are left alone.
                HashSet<string> wanted = new HashSet<string>(ParseTokens(_box.Text), StringComparer.CurrentCultureIgnoreCase);
                foreach (LabeledBoolCheck check in _checks)
                    check.IsChecked = wanted.Contains((string)check.Tag);
            }
            finally
            {
                _sync = false;
            }
        }

        private void SyncTextFromChecks()
        {
            if (_sync) return;
            _sync = true;
            try
            {
                // Rebuilds the text from the checked labels in list order, followed by typed
                // tokens that match no check, joined without spaces. E.g. checks Blue (ticked) and
                // Red (not) with text "red, Kiwi" give "Blue,Kiwi": the red token is dropped
                // because its check is off.
                List<string> checkedNow = _checks.Where(c => c.IsChecked).Select(c => (string)c.Tag).ToList();
                HashSet<string> known = new HashSet<string>(_checks.Select(c => (string)c.Tag), StringComparer.CurrentCultureIgnoreCase);
                IEnumerable<string> freeText = ParseTokens(_box.Text).Where(t => !known.Contains(t));
                _box.Text = string.Join(",", checkedNow.Concat(freeText));
            }
            finally
            {
                _sync = false;
            }
        }

        private void SetAll(bool isChecked)
        {
            // The flag is raised without testing it first, so every per-check event is ignored;
            // the text is then written once from the final state.
            _sync = true;
            try
            {
                foreach (LabeledBoolCheck check in _checks)
                    check.IsChecked = isChecked;
            }
            finally
            {
                _sync = false;
            }
            SyncTextFromChecks();
        }

        public bool TryGetValue(out object value)
        {
            // Normalizes before returning, so " a , b,," becomes "a,b"; this always succeeds, and
            // empty text yields an empty value.
            string joined = string.Join(",", ParseTokens(_box.Text));
            // A string target gets the joined text itself; every other target type gets it wrapped
            // in a CsvText.
            value = TypeUtil.Strip(_targetType) == typeof(string) ? joined : new CsvText(joined);
            return true;
        }

        public bool HandlesKey(Key key)
        {
            // Escape is consumed only when it closes an open popup, and Down only when it opens a
            // closed one; every other key, including these two in the other state, returns false
            // so the grid handles it.
            if (key == Key.Escape && _popup.IsOpen)
            {
                _popup.IsOpen = false;
                return true;
            }
            if (key == Key.Down && !_popup.IsOpen)
            {
                _popup.IsOpen = true;
                return true;
            }
            return false;
        }

        public void FocusEditor() => _box.Focus();

        /// <summary>
        /// Closing only hides the popup; the check list stays until the next Begin clears it.
        /// </summary>
        public void Close() => _popup.IsOpen = false;
    }

    public sealed class CsvCheckListEditorFactory : ICellEditorFactory
    {
        /// <summary>
        /// Offered when the value is a CsvText or the declared type, after TypeUtil.Strip, is
        /// CsvText; the source list plays no part in this choice, but Begin uses it to build the
        /// checks.
        /// </summary>
        public bool CanEdit(Type valueType, object? value, IReadOnlyList<object>? sourceList)
            => value is CsvText || TypeUtil.Strip(valueType) == typeof(CsvText);

        public ICellEditor Create() => new CsvCheckListEditor();
    }
}
