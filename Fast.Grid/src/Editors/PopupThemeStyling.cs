/*
 * Applies theme palette brushes to cell editors and their popups. Cell-level colors come from the
 * cell's own background when one is set and from the palette's Background otherwise. The cell
 * foreground is the contrast of that background. Popup chrome, toolbars, buttons and combo
 * drop-downs use palette brushes directly.
 */
using System.Windows.Controls;
using System.Windows.Media;
using Fast.Wpf;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;

namespace Fast.Grid.Editors
{
    internal static class PopupThemeStyling
    {
        /// <summary>
        /// A background from the edit context wins, and the palette's Background is the fallback.
        /// </summary>
        public static Brush CellBackground(CellEditContext ctx)
            => ctx.Background ?? ctx.Palette.Brush("Background");

        /// <summary>
        /// The foreground is derived from the background rather than read from the palette, so text
        /// stays readable on colored cells.
        /// </summary>
        public static Brush CellForeground(CellEditContext ctx)
            => ChromeSystemColors.ContrastOf(CellBackground(ctx));

        public static void ApplyChrome(Border border, ThemePalette palette)
        {
            border.Background = palette.Brush("Background");
            border.BorderBrush = palette.Brush("BorderColor");
        }

        public static void ApplyToolbar(Border border, ThemePalette palette)
        {
            border.Background = palette.Brush("HeaderBackground");
            border.BorderBrush = palette.Brush("BorderColor");
        }

        /// <summary>
        /// Selected items use the palette's SelectionColor with its contrast color as foreground;
        /// other items use the cell's colors.
        /// </summary>
        public static void ApplyListBox(ListBox list, CellEditContext ctx)
        {
            Brush background = CellBackground(ctx);
            Brush foreground = CellForeground(ctx);
            list.Background = background;
            list.Foreground = foreground;
            list.BorderBrush = ctx.Palette.Brush("BorderColor");
            list.ItemContainerStyle = ChromeSystemColors.CreateListBoxItemStyle(
                background,
                foreground,
                ctx.Palette.Brush("SelectionColor"),
                ChromeSystemColors.ContrastOf(ctx.Palette, "SelectionColor"));
        }

        /// <summary>
        /// Unlike the list box, the drop-down ignores the cell's own background and uses the
        /// palette's Background. The same colors go to the window chrome resources, the item style
        /// and the drop-down surface.
        /// </summary>
        public static void ApplyComboDropdown(ComboBox combo, CellEditContext ctx)
        {
            SolidColorBrush background = ctx.Palette.Brush("Background");
            Brush foreground = ChromeSystemColors.ContrastOf(ctx.Palette, "Background");
            SolidColorBrush selection = ctx.Palette.Brush("SelectionColor");
            Brush selectionFg = ChromeSystemColors.ContrastOf(ctx.Palette, "SelectionColor");

            ChromeSystemColors.ApplyWindowChrome(combo.Resources, background, foreground,
                ctx.Palette.Brush("BorderColor"), selection, selectionFg);
            combo.ItemContainerStyle = ChromeSystemColors.CreateComboBoxItemStyle(
                background, foreground, selection, selectionFg);
            ComboDropDownSizer.ApplyDropDownSurface(combo, background, foreground);
        }

        /// <summary>
        /// Buttons take the palette's Foreground directly instead of a contrast computed from their
        /// background.
        /// </summary>
        public static void ApplyButton(Button button, ThemePalette palette)
        {
            button.Background = palette.Brush("Background");
            button.Foreground = palette.Brush("Foreground");
            button.BorderBrush = palette.Brush("BorderColor");
        }
    }
}
