/*
 * Covers settings-backed stores. IdentityColorDisplay keeps its two modes under keys in
 * IAppSettings, and SettingsQuickAccessStore saves the pinned and recent folder lists.
 * QuickAccessFolders pins folders through that store and lists the ones under a root.
 */
using Fast;

namespace LibraryEditor2.Tests.FastCore;

public class SettingsStoresTests
{
    [Fact]
    public void Identity_colour_modes_are_saved_and_read_back()
    {
        var settings = new MemorySettings();
        var display = new IdentityColorDisplay();
        display.AttachSettings(settings);
        var changes = 0;
        display.Changed += () => changes++;

        display.Set(IdentityColorMode.Background);
        display.Set(IdentityColorMode.Background);
        display.SetCheckbox(CheckboxIdentityMode.Halo);
        // Setting the same mode again raises no Changed, so three calls give two events.
        Assert.Equal(2, changes);

        var reread = new IdentityColorDisplay();
        reread.AttachSettings(settings);
        // A new instance reads both modes back when settings are attached.
        Assert.Equal(IdentityColorMode.Background, reread.Mode);
        Assert.Equal(CheckboxIdentityMode.Halo, reread.CheckboxMode);

        settings.SetString("Fast.Grid.IdentityColorMode", "bogus");
        reread.AttachSettings(settings);
        // Attaching again re-reads the settings, and stored text that is not a known mode falls
        // back to Swatch.
        Assert.Equal(IdentityColorMode.Swatch, reread.Mode);
    }

    [Fact]
    public void Quick_access_lists_round_trip_through_settings()
    {
        var settings = new MemorySettings();
        var store = new SettingsQuickAccessStore(settings);
        // The empty path is not kept.
        store.Save(["/data/a", ""], ["/data/b"]);

        var (pinned, recent) = new SettingsQuickAccessStore(settings).Load();
        Assert.Equal(["/data/a"], pinned);
        Assert.Equal(["/data/b"], recent);

        settings.SetString("Fast.QuickAccess.Pinned", "[1,");
        // A malformed stored list loads as empty.
        Assert.Empty(store.Load().Pinned);
    }

    [Fact]
    public void Quick_access_folders_pin_and_list_only_under_the_root()
    {
        var store = new SettingsQuickAccessStore(new MemorySettings());
        var folders = new QuickAccessFolders(store);
        // "/libs/A" differs from "/libs/a" only in case and is not added again, and the trailing
        // slash on "/libs/b/" is kept.
        folders.PinMany(["/libs/a", "/libs/A", "/other/c", "/libs/b/"]);

        // Only paths under "/libs" are listed, in pin order.
        Assert.Equal([new Fast.Model.FileName("/libs/a", true), new Fast.Model.FileName("/libs/b/", true)], folders.GetEntries("/libs").Select(e => e.File));
        Assert.Empty(folders.GetEntries(null));
        // A prefix match has to end at a separator.
        Assert.False(QuickAccessFolders.IsAtOrUnder("/libsX/a", "/libs"));
        Assert.True(QuickAccessFolders.IsAtOrUnder("/libs/a", "/"));

        // Unpinning without the trailing slash still removes "/libs/b/".
        folders.Unpin("/libs/b");
        Assert.Equal(["/libs/a", "/other/c"], store.Load().Pinned);
    }
}
