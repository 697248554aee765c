namespace Fast;

/// <summary>
/// Rounded or square corners on windows, dialogs, panes and tabs, kept in the settings under
/// "Fast.ChromeCorners" ("Rounded", the default, or "Square").
/// </summary>
public sealed class ChromeCorners
{
    private const double WindowRadius = 8;
    private const double TabRadius = 6;

    public static ChromeCorners Current { get; } = new();

    public bool Rounded { get; private set; } = true;

    public double Window => Rounded ? WindowRadius : 0;

    public double Tab => Rounded ? TabRadius : 0;

    public event Action? Changed;

    public void AttachSettings(IAppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var rounded = !string.Equals(settings.GetString("Fast.ChromeCorners"), "Square", StringComparison.OrdinalIgnoreCase);
        if (rounded == Rounded)
        {
            return;
        }

        Rounded = rounded;
        Changed?.Invoke();
    }
}

/// <summary>
/// Rounded or square corners on buttons, checkboxes, text boxes, menus and other controls, kept
/// in the settings under "Fast.ControlCorners" ("Rounded", the default, or "Square").
/// </summary>
public sealed class ControlCorners
{
    public static ControlCorners Current { get; } = new();

    public bool Rounded { get; private set; } = true;

    public event Action? Changed;

    /// <summary>The radius to draw for a corner designed with <paramref name="designed"/>.</summary>
    public double Of(double designed) => Rounded ? designed : 0;

    public void AttachSettings(IAppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var rounded = !string.Equals(settings.GetString("Fast.ControlCorners"), "Square", StringComparison.OrdinalIgnoreCase);
        if (rounded == Rounded)
        {
            return;
        }

        Rounded = rounded;
        Changed?.Invoke();
    }
}
