using Fast.Config;
using Fast.Wpf;

namespace LibraryEditor2;

/// <summary>
/// The process's one <see cref="FastServices"/> (themes, languages, layouts, zoom, settings), set by
/// <see cref="App"/> at start, and the calls that hand it to a control.
/// </summary>
public static class AppServices
{
    public static FastServices Services { get; set; } = null!;

    /// <summary>Attaches a host that attaches as its own type (grid, chart, splitter, lists).</summary>
    public static T Attach<T>(this T host) where T : class, IFastAttachable<T>
        => HostAttachment.Attach(host, Services);

    /// <summary>
    /// Attaches a chrome control. Those attach as <see cref="ChromeControl"/>, so this keeps the
    /// caller's own type.
    /// </summary>
    public static T AttachChrome<T>(this T control) where T : ChromeControl
    {
        control.Attach(Services);
        return control;
    }
}
