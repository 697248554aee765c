using Fast;

namespace LibraryEditor2;

/// <summary>
/// The program's own settings: the pinned and recent folders of its file dialog. They are kept in
/// the per-user settings file of <see cref="Fast.Config.FastServices"/>.
/// </summary>
public sealed class Settings
{
    private readonly SettingsQuickAccessStore _store;

    public Settings(IAppSettings store)
    {
        _store = new SettingsQuickAccessStore(store, "LibraryEditor2.Folders");
        (PinnedFolders, RecentFolders) = _store.Load();
    }

    public List<string> PinnedFolders { get; set; }
    public List<string> RecentFolders { get; set; }

    public void Save() => _store.Save(PinnedFolders, RecentFolders);
}
