namespace Fast;

/// <summary>Named layout profiles (sizes, paddings) with one selected at a time.</summary>
public interface ILayoutProvider
{
    event Action? LayoutChanged;

    string CurrentLayout { get; }

    void SetLayout(string name);

    double GetDouble(string key, double fallback);

    string? GetString(string key);
}
