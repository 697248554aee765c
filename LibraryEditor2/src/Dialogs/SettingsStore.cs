/*
 * Adapts a Settings object to the quick-access store, copying its pinned and recent folder lists
 * on load and writing them back before persisting on save.
 */
using System.Collections.Generic;
using System.Linq;

namespace LibraryEditor2.Dialogs;

internal sealed class SettingsStore : Fast.IQuickAccessStore
{
    private Settings settings;

    public SettingsStore(Settings s)
    {
        settings = s;
    }
    public (List<string> Pinned, List<string> Recent) Load()
        => (settings.PinnedFolders.ToList(), settings.RecentFolders.ToList());

    public void Save(IReadOnlyList<string> pinned, IReadOnlyList<string> recent)
    {
        settings.PinnedFolders = pinned.ToList();
        // Keeps only the first 20 recent entries, so a list of 25 saves its first 20.
        settings.RecentFolders = recent.Take(20).ToList();
        settings.Save();
    }
}
