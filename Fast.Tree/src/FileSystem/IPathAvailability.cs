namespace Fast.Tree.FileSystem;

/// <summary>
/// Lets the explorer keep a slow network path available while this source asks to reveal
/// and select it, without the generic tree knowing about UNC availability at all.
/// </summary>
public interface IPathAvailability
{
    /// <summary>
    /// Called before a newly chosen path is stored and revealed.
    /// </summary>
    void EnsureAvailable(string path);
    /// <summary>
    /// Called before the roots are rebuilt, with the current root and the selection, which may be
    /// null.
    /// </summary>
    void WakeForTree(string rootPath, string? selectedPath);
}
