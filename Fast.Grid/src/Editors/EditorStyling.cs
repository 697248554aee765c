/*
 * Makes an editor control sit flush inside its cell. It removes the border and margin and adds a
 * small horizontal inset. It takes the cell's background with a contrasting foreground from
 * PopupThemeStyling and uses the cell's font. It centers content vertically, hides the focus
 * rectangle and maps the cell's horizontal alignment.
 */
using System.Windows;
using System.Windows.Controls;
using Fast.Grid;

namespace Fast.Grid.Editors
{
    internal static class EditorStyling
    {
        /// <summary>
        /// Left and right padding, in device-independent units, that keeps text off the cell edges;
        /// top and bottom padding stay 0.
        /// </summary>
        public const double CellInset = 2;

        public static void MakeBorderless(Control control, CellEditContext ctx)
        {
            control.BorderThickness = new Thickness(0);
            control.Padding = new Thickness(CellInset, 0, CellInset, 0);
            control.Margin = new Thickness(0);
            control.Background = PopupThemeStyling.CellBackground(ctx);
            control.Foreground = PopupThemeStyling.CellForeground(ctx);
            control.FontFamily = ctx.Typeface.FontFamily;
            control.FontSize = ctx.FontSize;
            control.FontWeight = ctx.Typeface.Weight;
            control.FontStyle = ctx.Typeface.Style;
            control.VerticalContentAlignment = VerticalAlignment.Center;
            // With a null focus visual style, WPF draws no dashed focus rectangle around the
            // editor.
            control.FocusVisualStyle = null;
            ApplyHorizontalAlignment(control, ctx.HAlign);
        }

        public static void ApplyHorizontalAlignment(Control control, HAlign hAlign)
        {
            // A TextBox aligns its text through TextAlignment as well, so both properties are set;
            // other controls only get content alignment.
            if (control is TextBox tb)
            {
                tb.TextAlignment = ToTextAlignment(hAlign);
                tb.HorizontalContentAlignment = ToHorizontalAlignment(hAlign);
            }
            else
            {
                control.HorizontalContentAlignment = ToHorizontalAlignment(hAlign);
            }
        }

        /// <summary>
        /// Center and Right map straight across; Left and any other value become Left.
        /// </summary>
        private static TextAlignment ToTextAlignment(HAlign hAlign) => hAlign switch
        {
            HAlign.Center => TextAlignment.Center,
            HAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left
        };

        private static HorizontalAlignment ToHorizontalAlignment(HAlign hAlign) => hAlign switch
        {
            HAlign.Center => HorizontalAlignment.Center,
            HAlign.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };
    }
}
