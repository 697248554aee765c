/*
 * Derives input-field face, text and border colours from a ThemePalette, correcting them on dark
 * backgrounds where palette entries would blend into the window or menu colours. Resolve picks
 * face and foreground, and ResolveBorder judges the border against Resolve's face. Brushes and
 * BorderBrush turn the results into palette brushes. ApplyTextBox sets those brushes, the
 * selection brushes and the font size on a TextBox and its resources.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>Shared foreground/background for controls that still paint over menu chrome.</summary>
public static class InputChrome
{
    public static readonly FastColor DarkFace = FastColor.FromRgb(45, 45, 48);

    public static readonly FastColor DarkBorder = FastColor.FromRgb(106, 106, 112);

    public static (FastColor Background, FastColor Foreground) Resolve(ThemePalette palette)
    {
        ArgumentNullException.ThrowIfNull(palette);

        FastColor background = palette.GridColorOf("Background");
        FastColor menuBg = palette.GridColorOf("GridBackground");
        FastColor face = palette.GridColorOf("InputBackground");

        // Luminance below 0.45 counts as a dark background, and only then is the face corrected;
        // for example, an InputBackground within 8 per channel of Background or GridBackground
        // becomes DarkFace.
        if (background.Luminance < 0.45)
        {
            // Presets may favour light menus; dark hosts still get a dark input face.
            if (face.Luminance < 0.12 || Near(face, background) || Near(face, menuBg))
            {
                face = DarkFace;
            }
        }

        FastColor foreground = palette.GridColorOf("InputForeground");

        // The palette foreground is kept only when its luminance differs from the face by at least
        // 0.35; for example, 0.18 against 0.40 differs by 0.22, so ContrastForeground is used.
        if (!HasReadableContrast(face, foreground))
        {
            foreground = face.ContrastForeground();
        }

        return (face, foreground);
    }

    public static FastColor ResolveBorder(ThemePalette palette)
    {
        ArgumentNullException.ThrowIfNull(palette);

        FastColor face = Resolve(palette).Background;
        FastColor background = palette.GridColorOf("Background");
        FastColor border = palette.GridColorOf("BorderColor");

        // Light backgrounds use the palette border as is.
        if (background.Luminance >= 0.45)
        {
            return border;
        }

        // On dark backgrounds the border is replaced when it is dark, near the face or background
        // colour, or within 0.12 luminance of the face; for example, 0.30 luminance falls under
        // 0.32 and yields DarkBorder.
        if (border.Luminance < 0.32
            || Near(border, face)
            || Near(border, background)
            || Math.Abs(border.Luminance - face.Luminance) < 0.12)
        {
            return DarkBorder;
        }

        return border;
    }

    public static (SolidColorBrush Face, SolidColorBrush Text) Brushes(ThemePalette palette)
    {
        (FastColor background, FastColor foreground) = Resolve(palette);
        SolidColorBrush face = palette.BrushOf(background);
        SolidColorBrush text = palette.BrushOf(foreground);

        return (face, text);
    }

    public static SolidColorBrush BorderBrush(ThemePalette palette)
    {
        FastColor border = ResolveBorder(palette);

        return palette.BrushOf(border);
    }

    public static void ApplyTextBox(System.Windows.Controls.TextBox textBox, ThemePalette palette)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        ArgumentNullException.ThrowIfNull(palette);

        (SolidColorBrush face, SolidColorBrush text) = Brushes(palette);
        SolidColorBrush border = BorderBrush(palette);
        SolidColorBrush selection = palette.Brush("SelectionColor");
        Brush selectionText = ChromeSystemColors.ContrastOf(palette, "SelectionColor");

        textBox.Background = face;
        textBox.Foreground = text;
        // Sets the attached text foreground too, so text elements inside the box inherit the same
        // brush.
        TextElement.SetForeground(textBox, text);
        textBox.CaretBrush = text;
        textBox.SelectionBrush = selection;
        textBox.SelectionTextBrush = selectionText;
        textBox.BorderBrush = border;
        textBox.FontSize = palette.FontSize;
        ChromeSystemColors.ApplyWindowChrome(
            textBox.Resources,
            face,
            text,
            border,
            selection,
            selectionText);
    }

    private static bool HasReadableContrast(FastColor background, FastColor foreground)
    {
        return Math.Abs(background.Luminance - foreground.Luminance) >= 0.35;
    }

    /// <summary>
    /// Each RGB channel must be within 8; for example, (40,40,40) and (45,47,36) are near, and
    /// (40,40,40) and (50,40,40) are not.
    /// </summary>
    private static bool Near(FastColor a, FastColor b)
    {
        return Math.Abs(a.R - b.R) <= 8
               && Math.Abs(a.G - b.G) <= 8
               && Math.Abs(a.B - b.B) <= 8;
    }
}
