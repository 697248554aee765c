namespace Fast.Config;

/// <summary>
/// Writes the bundled sample <c>default-ui.json</c> / <c>.xlsx</c> files and the matching
/// <c>FastDefaults.cs</c> baked-in fallback. Run once by a maintainer after changing the layout
/// keys or the built-in defaults.
/// </summary>
public static partial class SampleConfigGenerator
{
    private readonly partial record struct ExtraPack(string De, string Fr, string Es, string It, string ZhHans, string ZhHant);
}
