namespace LibraryEditor2.Core.Licensing;

/// <summary>
/// Evaluation policy of the activation: which behavior corresponds to which license state.
/// Pure logic, no UI.
/// </summary>
public static class LicensePolicy
{
    /// <summary>Grace period of the evaluation, in days, from the installation date.</summary>
    public const int GraceDays = 30;
    /// <summary>Unlicensed save limit: without a license a library with more records can not be written.</summary>
    public const int FreeLimit = 50;

    /// <summary>Grace days still remaining out of <see cref="GraceDays"/> at the given date.</summary>
    public static int DaysLeft(DateTime installDate, DateTime today)
        => Math.Clamp(GraceDays - (int)(today.Date - installDate.Date).TotalDays, 0, GraceDays);

    /// <summary>Editing: license or running evaluation.</summary>
    public static bool CanEdit(bool licensed, int daysLeft) => licensed || daysLeft > 0;

    /// <summary>Writing: license, or running evaluation and at most <see cref="FreeLimit"/> records.</summary>
    public static bool CanWrite(bool licensed, int daysLeft, int count)
        => licensed || (daysLeft > 0 && count <= FreeLimit);

    /// <summary>Status bar text.</summary>
    public static string Status(LicenseFile? license, int daysLeft) =>
        license == null
            ? (daysLeft <= 0 ? "Unlicensed - grace period expired" : $"Unlicensed - {daysLeft} day{(daysLeft == 1 ? "" : "s")} left")
            : license.TitleText;
}
